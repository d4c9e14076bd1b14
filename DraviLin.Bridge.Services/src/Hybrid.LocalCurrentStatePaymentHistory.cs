/*
 * Immutable records that describe one payment history fact and the amounts it assigns to
 * individual order items.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Ties one ledger entry to one order item, with its quantity, unit price and total.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStateItemAllocationV1(
    string LedgerEntryPersistentId,
    string OrderItemStableSyncId,
    decimal Quantity,
    decimal UnitPrice,
    decimal TotalAmount);

/// <summary>
/// ItemAllocations defaults to an uninitialized ImmutableArray, not an empty one, so check
/// IsDefault before enumerating it.
/// </summary>
internal sealed record HybridEdgeLocalCurrentStatePaymentHistoryFactV1(
    string PersistentPaymentId,
    string PaymentStableSyncId,
    string SourceOperationId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string Status,
    DateTimeOffset OccurredAtUtc,
    string SourceKind,
    System.Collections.Immutable.ImmutableArray<HybridEdgeLocalCurrentStateItemAllocationV1> ItemAllocations = default,
    string? TenderCategory = null,
    string? CollectionMode = null,
    string? IdempotencyKey = null,
    string? ResultSha256 = null,
    decimal? CapturedAmount = null,
    string? CanonicalSourceOperationId = null);
