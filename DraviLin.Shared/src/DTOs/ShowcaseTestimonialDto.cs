/*
 * Carries the testimonial prompt state: whether to prompt, the consent version and text, and the
 * user's own testimonial, null when none exists.
 */
namespace DraviLin.Shared.DTOs;

public sealed record ShowcaseTestimonialStateDto(
    bool ShouldPrompt,
    string ConsentVersion,
    string ConsentText,
    ShowcaseOwnTestimonialDto? Testimonial);

public sealed record ShowcaseOwnTestimonialDto(
    Guid Id,
    string Status,
    string Quote,
    int? Rating,
    string PersonName,
    string PersonRole,
    DateTimeOffset CreatedAt,
    DateTimeOffset? DecidedAt);
