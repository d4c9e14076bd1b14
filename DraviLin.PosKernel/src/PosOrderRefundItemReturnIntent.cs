namespace DraviLin.PosKernel;

/// <summary>
/// One per-line return entry of a refund. No money on this row.
/// </summary>
/// <param name="OrderItemStableSyncId">The order line's stable sync id.</param>
/// <param name="ProductStableSyncId">The line product's stable sync id.</param>
/// <param name="Quantity">The quantity returned.</param>
/// <param name="ResultingReturnedQuantity">The cumulative returned quantity of the line after this refund.</param>
public sealed record PosOrderRefundItemReturnIntent(
    string OrderItemStableSyncId,
    string ProductStableSyncId,
    decimal Quantity,
    decimal ResultingReturnedQuantity);
