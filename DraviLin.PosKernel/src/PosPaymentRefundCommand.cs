namespace DraviLin.PosKernel;

/// <summary>
/// A cash-only partial refund of one captured payment. The expected versions, receipt id, result
/// hash and authorization proof bind it to the exact payment the caller saw. CashRegisterClaim is
/// set only for a tender that affects the drawer.
/// </summary>
public sealed record PosPaymentRefundCommand(
    string OperationId,
    string IdempotencyKey,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string PaymentSourceOperationId,
    long ExpectedPaymentRevision,
    string PaymentTypeStableSyncId,
    decimal RequestedAmount,
    string CurrencyCode,
    string Reason,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string AuthorizationProofSha256,
    DateTimeOffset OccurredAtUtc,
    PosCashRegisterClaim? CashRegisterClaim = null);
