using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>Offline-safe product contract consumed by cashier, table, counter, and delivery surfaces.</summary>
public sealed record PosCatalogProductSnapshot(
    string StableSyncId,
    string Name,
    decimal UnitPrice,
    decimal TakeAwayPrice,
    decimal DeliveryPrice,
    bool TrackStock,
    decimal AvailableStock,
    ImmutableArray<PosCatalogVariantSnapshot> Variants,
    ImmutableArray<PosCatalogOptionGroupSnapshot> OptionGroups,
    string? CategoryStableSyncId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? TaxPercentage = null)
{
    /// <summary>
    /// Flattens the options of all option groups for callers that read options without their groups.
    /// </summary>
    public ImmutableArray<PosCatalogOptionSnapshot> Options => OptionGroups.IsDefault
        ? default
        : OptionGroups.SelectMany(static group => group.Options).ToImmutableArray();
}

/// <summary>
/// UnitPriceOverride is nullable, so a variant can carry no price of its own.
/// </summary>
public sealed record PosCatalogVariantSnapshot(
    string StableSyncId,
    string Name,
    decimal? UnitPriceOverride,
    decimal AvailableStock);

/// <summary>
/// The product's flat Options list only checks whether OptionGroups itself is default, not this
/// Options array, so keep it initialized here, even when empty.
/// </summary>
public sealed record PosCatalogOptionGroupSnapshot(
    string StableSyncId,
    string Name,
    int MinimumSelections,
    int MaximumSelections,
    ImmutableArray<PosCatalogOptionSnapshot> Options);

/// <summary>
/// The product's flat Options list repeats these in group order and keeps duplicates, so the same
/// StableSyncId reached through two groups appears twice.
/// </summary>
public sealed record PosCatalogOptionSnapshot(
    string StableSyncId,
    string Name,
    decimal PriceDelta);
