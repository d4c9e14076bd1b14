using System;

namespace DraviLin.PosKernel
{
    /// <summary>Single line archived by the cancellation engine.</summary>
    public sealed record PosOrderItemCancelledLineResult
        (
            string OrderItemStableSyncId,
            decimal CancelledQuantity,
            decimal RemainingQuantity,
            decimal RemainingTotalPrice,
            string Status,
            string Reason,
            string Notes);

    /// <summary>Inventory restoration intent generated during cancellation.</summary>
    public sealed record PosInventoryRestoreIntent
        (
            string TargetKind,
            string TargetStableSyncId,
            string StockUnitStableSyncId,
            decimal Quantity,
            string SourceOrderItemStableSyncId);

    /// <summary>Cancellation audit row intent.</summary>
    public sealed record PosOrderItemCancellationAuditIntent
        (
            string OrderStableSyncId,
            string OrderItemStableSyncId,
            decimal CancelledQuantity,
            string Reason,
            string Notes,
            string UserId,
            DateTimeOffset OccurredAtUtc);

    /// <summary>Kitchen cancellation event intent payload.</summary>
    public sealed record PosKitchenCancellationIntent
        (
            string OrderStableSyncId,
            string OrderItemStableSyncId,
            decimal CancelledQuantity,
            string Reason);

    /// <summary>Table release intent generated when order/table state drains.</summary>
    public sealed record PosTableReleaseIntent
        (
            string TableStableSyncId,
            string OrderStableSyncId);
}
