namespace DraviLin.PosKernel;

/// <summary>
/// One per-payment refund allocation: the part of a refund returned through one source payment.
/// </summary>
/// <param name="RefundSourceOperationId">The owning refund's operation id.</param>
/// <param name="PaymentSourceOperationId">The refunded source payment's id.</param>
/// <param name="PaymentTypeStableSyncId">The stable sync id of the payment type.</param>
/// <param name="Amount">The amount refunded through this payment.</param>
/// <param name="CurrencyCode">The currency of the amount.</param>
/// <param name="ResultingSourcePaymentStatus">The source payment's status after the refund.</param>
public sealed record PosOrderRefundPaymentAllocationIntent(
    string RefundSourceOperationId,
    string PaymentSourceOperationId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string ResultingSourcePaymentStatus);
