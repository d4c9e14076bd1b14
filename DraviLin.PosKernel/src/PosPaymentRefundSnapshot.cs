namespace DraviLin.PosKernel;

/// <summary>
/// The payment a refund is judged against: its order and payment versions, tender policy, captured
/// and already returned amounts, the capacity left to return and, for a drawer tender, the open
/// cash shift.
/// </summary>
public sealed record PosPaymentRefundSnapshot(
    string OrderStableSyncId,
    long OrderVersion,
    string PaymentSourceOperationId,
    long PaymentRevision,
    string PaymentTypeStableSyncId,
    string CurrencyCode,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string AuthorizationProofSha256,
    PosPaymentCollectionMode CollectionMode,
    decimal CapturedAmount,
    decimal AlreadyReturnedAmount,
    decimal RemainingReturnCapacity,
    decimal ChangeAmount,
    bool AffectsCashDrawer,
    PosPaymentRefundCashStateSnapshot? CashState = null);
