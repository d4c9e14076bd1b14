/*
 * Immutable payment-history records: a row that pairs a ledger payment fact with receipt, command,
 * hash and transport fields, plus an optional current-state snapshot.
 */
namespace DraviLin.Bridge.Services;

using DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The last three members default to null, so callers may leave them out.
/// </summary>
internal sealed record LocalCurrentPaymentHistoryRow(
    LocalCurrentOrderPaymentLedgerFact Payment,
    string ReceiptId,
    long LocalSequence,
    string CommandType,
    string CommandSha256,
    string PayloadSha256,
    string ResultSha256,
    string TransportState,
    long OriginalOrderVersion,
    string PaymentMethod,
    bool AffectsCashDrawer,
    int? CanonicalPaymentId,
    HybridEdgeLocalCurrentPaymentResultEvidenceV1? OriginalResult = null,
    string? CashShiftStableSyncId = null,
    LocalCurrentPaymentHistoryState? CurrentState = null);

/// <summary>
/// The record itself does not check how these amounts relate to each other.
/// </summary>
internal sealed record LocalCurrentPaymentHistoryState(
    decimal CapturedAmount,
    decimal RefundedAmount,
    decimal RemainingReturnCapacity,
    bool IsReversed,
    long PaymentRevision);
