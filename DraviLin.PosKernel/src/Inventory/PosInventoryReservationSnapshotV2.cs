using System.Collections.Immutable;

namespace DraviLin.PosKernel.Inventory;

/// <summary>POS sales-side snapshot of a catalog reservation. No stock or B2B stock fields.</summary>
public sealed record PosInventoryReservationSnapshotV2(
    int BusinessId,
    string BranchId,
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    long LifecycleVersion,
    string CatalogRevisionSha256,
    decimal DesiredOrderItemQuantity,
    PosInventoryReservationStateV2 State,
    ImmutableArray<PosInventoryReservationComponentSnapshotV2> Components);
