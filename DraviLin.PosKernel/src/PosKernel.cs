/*
 * Immutable records hold a point-in-time view of a delivery order, with no logic of their own. A
 * lifecycle snapshot groups authority, order and courier snapshots under one hash. Record types
 * compare by value.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed record PosDeliveryLifecycleSnapshot(
    string SnapshotHash,
    PosDeliveryAuthoritySnapshot Authority,
    PosDeliveryOrderSnapshot Order,
    PosDeliveryCourierSnapshot Courier);

/// <summary>
/// Nests its line items in an immutable array and carries its own hash beside the lifecycle hash.
/// </summary>
public sealed record PosDeliveryOrderSnapshot(
    string SnapshotHash,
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
    string CourierStableSyncId,
    string CourierUserStableSyncId,
    string CourierName,
    ImmutableArray<PosDeliveryOrderItemSnapshot> Items);

/// <summary>
/// Quantity and QuantityPaid are decimals, so fractional amounts are allowed.
/// </summary>
public sealed record PosDeliveryOrderItemSnapshot(
    string OrderItemStableSyncId,
    long Version,
    decimal Quantity,
    decimal QuantityPaid,
    string Status,
    string PreparationStatus,
    bool IsPreparationWorkflowBypassed);
