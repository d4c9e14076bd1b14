/*
 * Holds one menu row that sets an item's platform-side values beside its POS values, with the
 * overrides, suggestion, target name and price, comparison state, differences and publish status.
 */
namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// As a positional record it is immutable and compares by value, but its list members compare by
/// reference, so equal contents in separate lists don't make two rows equal.
/// </summary>
public sealed record PlatformMenuItemDto(
    int? ItemId,
    string Key,
    string Source,
    string? ExternalProductId,
    string? GroupName,
    string? PlatformName,
    decimal? PlatformPrice,
    bool? PlatformAvailable,
    string? PlatformDescription,
    string? PlatformImageUrl,
    bool InPlatformMenu,
    int? MappingId,
    int? ProductId,
    int? VariantId,
    string? PosName,
    decimal? PosPrice,
    bool? PosOnSale,
    string? PosDescription,
    string? PosImageUrl,
    PlatformMenuSuggestionDto Suggestion,
    decimal? PriceOverride,
    string? NameOverride,
    string? DescriptionOverride,
    string? ImageUrlOverride,
    bool Listed,
    decimal? TargetPrice,
    string? TargetName,
    string State,
    IReadOnlyList<string> Differences,
    string PublishState,
    string PublishText,
    DateTime? PublishedAtUtc,
    IReadOnlyList<PlatformMenuOptionDto> Options,
    IReadOnlyList<PlatformMenuPosOptionDto> PosOptions);
