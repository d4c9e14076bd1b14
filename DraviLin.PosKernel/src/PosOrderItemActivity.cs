/*
 * Identifies cancelled order items that remain in an open order with zero quantity, zero paid
 * quantity and zero total, and strips them from an order snapshot. When anything is removed, a
 * fresh snapshot hash is computed for the filtered order.
 */
using System.Collections.Immutable;
using System.Linq;

namespace DraviLin.PosKernel;

/// <summary>
/// Shared read-model classification for order item activity.
/// </summary>
public static class PosOrderItemActivity
{
    /// <summary>
    /// All four conditions must hold; the status comparison ignores case.
    /// </summary>
    public static bool IsCancellationTombstone(
        decimal quantity,
        decimal quantityPaid,
        decimal totalPrice,
        string status) =>
        quantity == 0m &&
        quantityPaid == 0m &&
        totalPrice == 0m &&
        string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase);

    public static PosOpenOrderSnapshot WithoutCancellationTombstones(PosOpenOrderSnapshot order)
    {
        // Returns the same instance when there is nothing to drop, so the existing hash is kept
        // unchanged.
        if (order.Items.IsDefault ||
            !order.Items.Any(item => IsCancellationTombstone(
                item.Quantity, item.QuantityPaid, item.TotalPrice, item.Status)))
        {
            return order;
        }

        // The old hash is cleared before the filtered copy is hashed, so the stale value is not
        // part of the hashed record.
        var filtered = order with
        {
            SnapshotHash = string.Empty,
            Items = order.Items
                .Where(item => !IsCancellationTombstone(
                    item.Quantity, item.QuantityPaid, item.TotalPrice, item.Status))
                .ToImmutableArray(),
        };

        return filtered with
        {
            SnapshotHash = PosPaymentCreateKernel.ComputeNormalizedOrderSha256(filtered),
        };
    }
}
