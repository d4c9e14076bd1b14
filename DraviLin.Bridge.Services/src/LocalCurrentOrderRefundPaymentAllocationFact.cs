/*
 * Immutable record linking part of a refund to the payment it draws on, compared by value;
 * SourceKind and provenance fields default as for payment allocations.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderRefundPaymentAllocationFact(
    string AllocationStableSyncId,
    string RefundStableSyncId,
    string PaymentStableSyncId,
    decimal AllocatedAmount,
    DateTimeOffset OccurredAtUtc,
    string SourceKind = "local-operation",
    string? SourceOperationId = null,
    string? HistoricalIdentity = null,
    string? ResultSha256 = null);
