/*
 * Asset input record where only TargetType, Name and ImageUrl are required; the rest default to
 * null, IsActive true and SortOrder zero.
 */
namespace DraviLin.Shared.DTOs;

public sealed record ImageLibraryAssetRequest(
    string TargetType,
    string Name,
    string ImageUrl,
    string? StorageKey = null,
    IReadOnlyList<string>? Aliases = null,
    IReadOnlyList<string>? Tags = null,
    string? Prompt = null,
    string? Notes = null,
    int? BusinessId = null,
    bool IsActive = true,
    int SortOrder = 0);
