/*
 * Describes one cash movement on a cash shift, carrying before and after values for the shift
 * version and the expected closing amount.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// RefundAmount is nullable, and the last two parameters are optional, defaulting to null and 0.
/// </summary>
internal sealed record HybridEdgeLocalCurrentCashMovementProjectionV1(
    int BusinessId,
    string NodeId,
    string CashShiftStableSyncId,
    string SourceOperationId,
    string PaymentStableSyncId,
    string OrderStableSyncId,
    string RegisterStableSyncId,
    long RegisterEpoch,
    long PreviousCashShiftVersion,
    long ResultingCashShiftVersion,
    decimal PreviousExpectedClosingAmount,
    decimal ResultingExpectedClosingAmount,
    decimal MovementAmount,
    decimal CapturedAmount,
    decimal? RefundAmount,
    string CurrencyCode,
    string Direction,
    string IdempotencyKey,
    string ResultSha256,
    string ReceiptId,
    long LocalSequence,
    string OccurredAtUtc, string? SourceKind = null, long SourceSessionId = 0);
