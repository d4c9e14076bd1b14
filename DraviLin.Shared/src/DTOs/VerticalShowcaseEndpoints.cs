/*
 * Immutable records carrying showcase data: sector tallies, reference businesses, approved
 * testimonials, and one business's own showcase profile with its consent fields.
 */
namespace DraviLin.Shared.DTOs;

public sealed record PublicShowcaseSectorDto(string Sector, string Label, int Businesses);

public sealed record PublicShowcaseReferenceDto(
    string Name,
    string? Sector,
    string? SectorLabel,
    string? City,
    string? LogoUrl,
    string? Website);

/// <summary>
/// Rating is nullable, so a testimonial may carry no score, and the record enforces no range on it.
/// </summary>
public sealed record PublicShowcaseTestimonialDto(
    Guid Id,
    string Quote,
    int? Rating,
    string PersonName,
    string? PersonRole,
    string? BusinessName,
    string? Sector,
    string? SectorLabel,
    string? City,
    string? PhotoUrl,
    DateTimeOffset ApprovedAt);

/// <summary>
/// The three consent fields are each nullable and set independently, so nothing here requires them
/// to appear together.
/// </summary>
public sealed record ShowcaseProfileDto(
    bool ShowAsReference,
    string DisplayName,
    string? City,
    string? Website,
    string? LogoUrl,
    string? Sector,
    string? SectorLabel,
    DateTimeOffset? ConsentGivenAt,
    string? ConsentVersion,
    string? ConsentText,
    IReadOnlyList<string> Cities);
