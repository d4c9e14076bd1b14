/*
 * Data annotations validate a profile update: name, city and consent version are required and
 * length-capped, and a website, if given, must be a URL.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public sealed record UpdateShowcaseProfileRequest(
    bool ShowAsReference,
    [Required][StringLength(160)] string DisplayName,
    [Required][StringLength(80)] string City,
    [Url][StringLength(300)] string? Website,
    [Required][StringLength(40)] string ConsentVersion);
