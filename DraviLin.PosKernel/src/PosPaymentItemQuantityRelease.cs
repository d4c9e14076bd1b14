using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Item quantities are released on reversal as the sum of each line's allocations, and the line
/// returns to Pending while it is no longer fully paid.
/// </summary>
public static class PosPaymentItemQuantityRelease
{
    // The per-line release of a reversal, summed across the payment's rows.
    public static IReadOnlyDictionary<string, decimal> Quantities(
        IEnumerable<PosPaymentLocalCurrentPaymentItemAllocation> allocations)
        => allocations
            .Where(allocation => allocation.AllocatedQuantity.HasValue)
            .GroupBy(allocation => allocation.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Sum(allocation => allocation.AllocatedQuantity!.Value),
                StringComparer.Ordinal);

    // Release the collected share of those lines only. The shapes
    // differ, the rule is one: the payment held `allocated` of the captured
    // quantity and the reversal of it gives that share back.
    public static ImmutableArray<TItem> Apply<TItem>(
        ImmutableArray<TItem> items,
        IReadOnlyDictionary<string, decimal> released,
        Func<TItem, string> orderItemStableSyncId,
        Func<TItem, decimal, TItem> release)
        => items.Select(item => released.TryGetValue(orderItemStableSyncId(item), out var allocated)
            ? release(item, allocated)
            : item).ToImmutableArray();

    /// <summary>
    /// No floor at zero: releasing more than was paid yields a negative quantity paid, which
    /// StatusAfter then reports as Pending.
    /// </summary>
    public static decimal QuantityPaidAfter(decimal quantityPaid, decimal released)
        => quantityPaid - released;

    // Giving a share of the line back reopens it, so a line this payment had
    // settled outright is still an open charge afterwards.
    public static string StatusAfter(decimal quantity, decimal quantityPaidAfter, string status)
        => quantityPaidAfter < quantity ? "Pending" : status;
}
