/*
 * Previews a menu push to one connection: change counts, each change as from/to text, optional
 * notes and an optional blocker.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformMenuPreviewChangeDto(
    string Key,
    string Name,
    string Kind,
    string From,
    string To);

public sealed record PlatformMenuPreviewResponse(
    int ConnectionId,
    string Summary,
    int PriceChanges,
    int AvailabilityChanges,
    int MenuChanges,
    bool WholeMenu,
    IReadOnlyList<PlatformMenuPreviewChangeDto> Changes,
    IReadOnlyList<string>? Notes,
    string? Blocker);
