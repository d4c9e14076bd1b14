/*
 * Positional records describing a current order's refund entries and stock-movement references,
 * each exposing an EntryId taken from its own identifier.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// PaymentAllocations and ItemReturns default to uninitialized ImmutableArray values, whose
/// IsDefault is true and which throw when enumerated, so readers must check IsDefault first.
/// </summary>
internal sealed record LocalCurrentOrderRefundLedgerFact(
    string RefundStableSyncId,
    string SourceOperationId,
    string PaymentSourceOperationId,
    decimal Amount,
    string CurrencyCode,
    string Status,
    DateTimeOffset OccurredAtUtc,
    string? Reason = null,
    string? IdempotencyKey = null,
    string? ResultSha256 = null,
    string SourceKind = "local-operation",
    string? HistoricalIdentity = null,
    string? PaymentHistoricalIdentity = null,
    LocalCurrentOrderRefundKind RefundKind = LocalCurrentOrderRefundKind.Unknown,
    ImmutableArray<LocalCurrentOrderRefundPaymentAllocationFact> PaymentAllocations = default,
    ImmutableArray<LocalCurrentOrderItemReturnFact> ItemReturns = default)
{
    /// <summary>
    /// Always null, whatever was constructed; the paying operation is reachable only through
    /// PaymentSourceOperationId and PaymentHistoricalIdentity.
    /// </summary>
    internal string? PaymentSourceStableSyncId => null;
    internal string? PaymentSourceHistoricalIdentity => PaymentHistoricalIdentity;
    internal string EntryId => RefundStableSyncId;
}

internal sealed record LocalCurrentOrderStockMovementReference(
    string ReferenceId,
    string SourceOperationId,
    string OrderItemStableSyncId,
    string MovementStableSyncId,
    decimal QuantityDelta,
    string Reason,
    DateTimeOffset OccurredAtUtc,
    string? ResultSha256 = null,
    string SourceKind = "local-operation",
    string? HistoricalIdentity = null)
{
    /// <summary>
    /// EntryId mirrors ReferenceId, just as the refund record's EntryId mirrors RefundStableSyncId.
    /// </summary>
    internal string EntryId => ReferenceId;
}
