/*
 * Immutable records hold the current local state of a POS order's items, its payments, and the
 * allocations that tie refunds to payments. Only the item record computes anything: it derives
 * remaining and unpaid quantities from its stored fields.
 */
namespace DraviLin.PosKernel;

public sealed record PosPaymentLocalCurrentItemFact(
    string OrderItemStableSyncId,
    long Revision,
    decimal Quantity,
    decimal QuantityPaid,
    decimal? ReturnedQuantity)
{
    /// <summary>
    /// Null when no return quantity is recorded; for example, Quantity 5 with ReturnedQuantity 2
    /// gives 3.
    /// </summary>
    public decimal? GoodsRemainingQuantity => ReturnedQuantity is {} returned ? Quantity - returned : null;
    /// <summary>
    /// Not clamped at zero: Quantity 3 with QuantityPaid 4 gives -1.
    /// </summary>
    public decimal UnpaidQuantity => Quantity - QuantityPaid;
}

public sealed record PosPaymentLocalCurrentPaymentFact(
    string PaymentStableSyncId,
    string SourceOperationId,
    string PaymentTypeStableSyncId,
    decimal GrossAmount,
    string CurrencyCode,
    string Status,
    DateTimeOffset OccurredAtUtc,
    string? TenderCategory = null,
    string? CollectionMode = null,
    string? IdempotencyKey = null,
    string? ResultSha256 = null,
    PosPaymentLocalCurrentSourceKind? SourceKind = null,
    string? HistoricalIdentity = null,
    decimal? TenderedAmount = null,
    decimal? CapturedAmount = null,
    System.Collections.Immutable.ImmutableArray<PosPaymentLocalCurrentPaymentItemAllocation> ItemAllocations = default,
    LocalCurrentOrderPaymentLifecycle Lifecycle = LocalCurrentOrderPaymentLifecycle.Unknown);

/// <summary>
/// Records one amount of one refund allocated against one payment, both identified by their stable
/// sync ids.
/// </summary>
public sealed record PosPaymentLocalCurrentRefundPaymentAllocation(
    string AllocationStableSyncId,
    string RefundStableSyncId,
    string PaymentStableSyncId,
    decimal AllocatedAmount,
    DateTimeOffset OccurredAtUtc,
    string? SourceOperationId = null,
    string? HistoricalIdentity = null,
    PosPaymentLocalCurrentSourceKind? SourceKind = null);
