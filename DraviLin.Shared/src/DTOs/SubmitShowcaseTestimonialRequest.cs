/*
 * Data annotations validate a submitted testimonial: a required quote of at most 700 characters
 * and a rating from 1 to 5 only when given.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public sealed record SubmitShowcaseTestimonialRequest(
    [Required][StringLength(700)] string Quote,
    [Range(1, 5)] int? Rating,
    [Required][StringLength(120)] string PersonName,
    [Required][StringLength(120)] string PersonRole,
    [Required][StringLength(40)] string ConsentVersion);
