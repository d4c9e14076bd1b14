/*
 * Immutable record carrying six integer tallies that describe a platform menu.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformMenuCountsDto(
    int Total,
    int Unmatched,
    int Suggested,
    int Different,
    int Matched,
    int NotOnPlatform);
