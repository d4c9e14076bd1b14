/*
 * Holds one validated snapshot of an inventory catalog component. It records the source kind
 * (product, variant, recipe ingredient or option ingredient), the inventory item and base unit it
 * draws on, and how many base units one ordered unit consumes. It also carries stock and ledger
 * figures with their revisions and digests. The constructor first checks value sets, revision
 * ranges and decimal scales, then passes ids and digests through the catalog guard, and last
 * checks that the source kind agrees with which optional ids are present. Deserialization uses the
 * same constructor, so malformed JSON fails the same way, and unknown members are rejected.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryCatalogComponentRevisionPayloadV2
{
    public PosInventoryCatalogComponentRevisionPayloadV2(
        string componentKeySha256, string componentStableSyncId, string source, string sourceStableSyncId,
        string productStableSyncId, string? variantStableSyncId, string? optionStableSyncId, string? recipeStableSyncId,
        long sourceRevision, string sourceCanonicalDigestSha256, string inventoryItemKind,
        string inventoryItemStableSyncId, string baseUnitStableSyncId, decimal baseQuantityPerOrderUnit,
        long unitConversionRevision, string unitConversionCanonicalDigestSha256,
        bool stockTrackingEnabled, bool isExplicitlySoldOut, decimal onHandBaseQuantity,
        decimal otherReservedBaseQuantity, long ledgerRevision, string ledgerDigestSha256)
    {
        // Source and item kind must be in the catalog value sets. Source and unit conversion
        // revisions start at 1, while a ledger revision of 0 is allowed. The per-unit quantity
        // must be above zero and at most 999999.999999. It and both stock quantities carry at most
        // six decimal places, so 0.25 passes but 0.1234567 throws. Reserved quantity cannot be
        // negative, while on-hand quantity is only scale-checked.
        if (!PosInventoryOrderLifecycleCatalogValuesV2.ComponentSources.Contains(source) ||
            !PosInventoryOrderLifecycleCatalogValuesV2.ItemKinds.Contains(inventoryItemKind) ||
            sourceRevision <= 0 || unitConversionRevision <= 0 ||
            ledgerRevision < 0 || baseQuantityPerOrderUnit <= 0 ||
            baseQuantityPerOrderUnit > 999999.999999m ||
            otherReservedBaseQuantity < 0 ||
            DecimalScale(baseQuantityPerOrderUnit) > 6 || DecimalScale(onHandBaseQuantity) > 6 ||
            DecimalScale(otherReservedBaseQuantity) > 6)
        {
            throw new ArgumentException("Catalog component revision is invalid.");
        }

        ComponentKeySha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(componentKeySha256, "componentKeySha256");
        ComponentStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(componentStableSyncId, "componentStableSyncId");
        Source = source;
        SourceStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(sourceStableSyncId, "sourceStableSyncId");
        ProductStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(productStableSyncId, "productStableSyncId");
        VariantStableSyncId = variantStableSyncId is null
            ? null
            : PosInventoryOrderLifecycleCatalogGuardV2.StableId(variantStableSyncId, "variantStableSyncId");
        OptionStableSyncId = optionStableSyncId is null
            ? null
            : PosInventoryOrderLifecycleCatalogGuardV2.StableId(optionStableSyncId, "optionStableSyncId");
        RecipeStableSyncId = recipeStableSyncId is null
            ? null
            : PosInventoryOrderLifecycleCatalogGuardV2.StableId(recipeStableSyncId, "recipeStableSyncId");
        SourceRevision = sourceRevision;
        SourceCanonicalDigestSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(
            sourceCanonicalDigestSha256, "sourceCanonicalDigestSha256");
        InventoryItemKind = inventoryItemKind;
        InventoryItemStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(
            inventoryItemStableSyncId, "inventoryItemStableSyncId");
        BaseUnitStableSyncId = PosInventoryOrderLifecycleCatalogGuardV2.StableId(baseUnitStableSyncId, "baseUnitStableSyncId");
        BaseQuantityPerOrderUnit = baseQuantityPerOrderUnit;
        UnitConversionRevision = unitConversionRevision;
        UnitConversionCanonicalDigestSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(
            unitConversionCanonicalDigestSha256, "unitConversionCanonicalDigestSha256");
        StockTrackingEnabled = stockTrackingEnabled;
        IsExplicitlySoldOut = isExplicitlySoldOut;
        OnHandBaseQuantity = onHandBaseQuantity;
        OtherReservedBaseQuantity = otherReservedBaseQuantity;
        LedgerRevision = ledgerRevision;
        LedgerDigestSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(ledgerDigestSha256, "ledgerDigestSha256");
        // Runs last because it reads the stored properties, which are set only after every guard
        // above has returned.
        ValidateSourceBinding();
    }

    public string ComponentKeySha256 { get; }
    public string ComponentStableSyncId { get; }
    public string Source { get; }
    public string SourceStableSyncId { get; }
    public string ProductStableSyncId { get; }
    public string? VariantStableSyncId { get; }
    public string? OptionStableSyncId { get; }
    public string? RecipeStableSyncId { get; }
    public long SourceRevision { get; }
    public string SourceCanonicalDigestSha256 { get; }
    public string InventoryItemKind { get; }
    public string InventoryItemStableSyncId { get; }
    public string BaseUnitStableSyncId { get; }
    public decimal BaseQuantityPerOrderUnit { get; }
    public long UnitConversionRevision { get; }
    public string UnitConversionCanonicalDigestSha256 { get; }
    public bool StockTrackingEnabled { get; }
    public bool IsExplicitlySoldOut { get; }
    public decimal OnHandBaseQuantity { get; }
    public decimal OtherReservedBaseQuantity { get; }
    public long LedgerRevision { get; }
    public string LedgerDigestSha256 { get; }

    /// <summary>
    /// Checks that the source kind matches the optional ids, comparing with ordinal rules. Product
    /// allows no variant, option or recipe, and its source id must equal the product id.
    /// ProductVariant needs a variant but no option or recipe, and its source id must equal the
    /// variant id. RecipeIngredient needs a recipe and neither a variant nor an option.
    /// ProductOptionIngredient needs an option and no recipe, and the variant may be present or
    /// absent. The two ingredient cases do not compare the source id, and any other source
    /// evaluates to false.
    /// </summary>
    private void ValidateSourceBinding()
    {
        var valid = Source switch
        {
            "Product" => VariantStableSyncId is null && OptionStableSyncId is null &&
                         RecipeStableSyncId is null &&
                         string.Equals(
                             SourceStableSyncId, ProductStableSyncId, StringComparison.Ordinal),
            "ProductVariant" => VariantStableSyncId is not null && OptionStableSyncId is null &&
                                RecipeStableSyncId is null &&
                                string.Equals(
                                    SourceStableSyncId, VariantStableSyncId, StringComparison.Ordinal),
            "RecipeIngredient" => VariantStableSyncId is null && OptionStableSyncId is null &&
                                  RecipeStableSyncId is not null,
            "ProductOptionIngredient" => OptionStableSyncId is not null &&
                                         RecipeStableSyncId is null,
            _ => false
        };
        if (!valid) throw new ArgumentException("Catalog component source binding is invalid.");
    }

    /// <summary>
    /// Reads the scale from the fourth element of decimal.GetBits, whose bits 16 to 23 hold the
    /// power of ten. Trailing zeros count: 1.5m has scale 1, but 1.5000000m has scale 7 and would
    /// fail the six-place check.
    /// </summary>
    private static int DecimalScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7F;
}
