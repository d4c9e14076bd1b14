/*
 * Immutable records carrying menu data: a scored product or variant suggestion, a POS option with
 * group and price, and a row pairing a platform option with its linked or suggested POS option.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformMenuSuggestionDto(
    int ProductId,
    int? VariantId,
    string Name,
    decimal Price,
    int Score);

public sealed record PlatformMenuPosOptionDto(
    int OptionId,
    string Name,
    string GroupName,
    decimal Price);

/// <summary>
/// The platform price and availability, the linked POS option, the suggestion and both prices are
/// nullable, so a row can exist without any match.
/// </summary>
public sealed record PlatformMenuOptionDto(
    int ItemId,
    string ExternalOptionId,
    string GroupName,
    string PlatformName,
    decimal? PlatformPrice,
    bool? PlatformAvailable,
    int? OptionId,
    string? OptionName,
    decimal? PosPrice,
    int? SuggestedOptionId,
    string? SuggestedOptionName,
    decimal? PriceOverride,
    decimal? TargetPrice,
    string State,
    IReadOnlyList<string> Differences);
