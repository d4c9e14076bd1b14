/*
 * Positional record for one stored asset; only BusinessId and UpdatedAt are nullable, and every
 * other field must be supplied.
 */
namespace DraviLin.Shared.DTOs;

public sealed record ImageLibraryAssetDto(
    int Id,
    int? BusinessId,
    string TargetType,
    string Name,
    string NormalizedName,
    string ImageUrl,
    string StorageKey,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> Tags,
    string Prompt,
    string Notes,
    bool IsActive,
    int SortOrder,
    DateTime CreatedAt,
    DateTime? UpdatedAt);
