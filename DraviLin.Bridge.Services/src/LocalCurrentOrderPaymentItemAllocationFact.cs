/*
 * Immutable record of part of a payment allocated to one order item; SourceKind defaults to
 * "local-operation" and the optional provenance fields default to null.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderPaymentItemAllocationFact(
    string AllocationStableSyncId,
    string PaymentStableSyncId,
    string OrderItemStableSyncId,
    decimal AllocatedAmount,
    decimal? AllocatedQuantity,
    DateTimeOffset OccurredAtUtc,
    string SourceKind = "local-operation",
    string? SourceOperationId = null,
    string? HistoricalIdentity = null,
    string? ResultSha256 = null);
