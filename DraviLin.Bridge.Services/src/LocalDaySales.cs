/*
 * Holds a sales summary for one business, node and business date. It carries totals, the order
 * count and average, the orders themselves, the business-day UTC window and cutoff, discount and
 * complimentary figures, and a truncation flag.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalDaySales(
    int BusinessId,
    string NodeId,
    string BusinessDate,
    DateTimeOffset? CloudSyncedThroughUtc,
    decimal TotalSales,
    int OrderCount,
    decimal AverageOrderValue,
    int UnverifiedCount,
    IReadOnlyList<LocalDaySalesOrder> Orders)
{
    internal bool IsTruncated { get; init; }

    public int BusinessDayCutoffMinutes { get; init; }

    /// <summary>
    /// Tells whether BusinessDayCutoffMinutes holds a known cutoff.
    /// </summary>
    public bool BusinessDayCutoffKnown { get; init; }

    public DateTimeOffset BusinessDayStartUtc { get; init; }

    public DateTimeOffset BusinessDayEndUtc { get; init; }

    public decimal DiscountTotal { get; init; }

    public int ComplimentaryLineCount { get; init; }

    public decimal ComplimentaryQuantity { get; init; }

    public decimal ComplimentaryListValue { get; init; }
}
