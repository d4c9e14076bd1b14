/*
 * Immutable record carrying one component's quantity deltas for an order item across desired,
 * reserved, consumed, released, waste and on-hand, tagged with its source operation and resulting
 * lifecycle version.
 */
namespace DraviLin.PosKernel.Inventory;

public sealed record PosInventoryReservationComponentDeltaIntentV2(
    string SourceOperationStableSyncId,
    string OrderStableSyncId,
    string OrderItemStableSyncId,
    string ComponentKeySha256,
    PosInventoryItemKind InventoryItemKind,
    string InventoryItemStableSyncId,
    string BaseUnitStableSyncId,
    decimal DesiredDelta,
    decimal ReservedDelta,
    decimal ConsumedDelta,
    decimal ReleasedDelta,
    decimal WasteDelta,
    decimal OnHandDelta,
    long ResultingLifecycleVersion);
