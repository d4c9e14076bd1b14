/*
 * Declares two immutable positional records for inventory catalog components, both carrying a
 * ComponentKeySha256 string.
 */
namespace DraviLin.PosKernel.Inventory;

/// <summary>
/// Record equality compares all eighteen fields, so two revisions are equal only when every
/// identifier, revision, digest, quantity and flag matches.
/// </summary>
public sealed record PosInventoryCatalogComponentRevisionV2(
    string ComponentKeySha256,
    string ComponentStableSyncId,
    PosInventoryCatalogComponentSourceV2 Source,
    string SourceStableSyncId,
    string ApplicableProductStableSyncId,
    string VariantStableSyncId,
    string OptionStableSyncId,
    string RecipeStableSyncId,
    long SourceRevision,
    string SourceCanonicalDigestSha256,
    PosInventoryItemKind InventoryItemKind,
    string InventoryItemStableSyncId,
    string BaseUnitStableSyncId,
    decimal BaseQuantityPerOrderUnit,
    long UnitConversionRevision,
    string UnitConversionCanonicalDigestSha256,
    bool StockTrackingEnabled,
    bool IsExplicitlySoldOut
);

/// <summary>
/// Quantities are base-unit decimals with no range checks, so zero or negative values are stored as
/// given.
/// </summary>
public sealed record PosInventoryComponentAvailabilitySnapshotV2(
    string ComponentKeySha256,
    decimal OnHandBaseQuantity,
    decimal OtherReservedBaseQuantity,
    long LedgerRevision,
    string LedgerDigestSha256
);
