using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Immutable point-in-time contract that projects a POS order
/// and its items to the kitchen side.
/// </summary>
public sealed record PosKitchenOrderSnapshot(
    string? SnapshotHash,
    int BusinessId,
    string OrderStableSyncId,
    long Version,
    string TableStableSyncId,
    string OrderType,
    string Status,
    string CurrencyCode,
    bool IsFinanciallySettled,
    string DeliveryStatus,
    bool IsDeliveryWorkflowBypassed,
    bool IsActuallyDelivered,
    ImmutableArray<PosKitchenOrderItemSnapshot> Items);
