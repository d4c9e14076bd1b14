namespace DraviLin.PosKernel.Inventory;

/// <summary>One component row of a reservation. All quantities are base units. No stock fields.</summary>
public sealed record PosInventoryReservationComponentSnapshotV2(
    string ComponentKeySha256,
    string ComponentStableSyncId,
    PosInventoryCatalogComponentSourceV2 Source,
    string ApplicableProductStableSyncId,
    PosInventoryItemKind InventoryItemKind,
    string InventoryItemStableSyncId,
    string BaseUnitStableSyncId,
    decimal BaseQuantityPerOrderUnit,
    decimal DesiredBaseQuantity,
    decimal ReservedBaseQuantity,
    decimal ConsumedBaseQuantity,
    decimal ReleasedBaseQuantity,
    decimal WasteBaseQuantity,
    long SourceRevision,
    string SourceCanonicalDigestSha256,
    long UnitConversionRevision,
    string UnitConversionCanonicalDigestSha256);
