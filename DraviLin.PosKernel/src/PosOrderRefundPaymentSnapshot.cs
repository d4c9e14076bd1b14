/*
 * Captures one payment's amount, tender classification, ledger and reversal flags, and refund
 * progress as an immutable value for refund decisions.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares all nineteen fields by value.
/// </summary>
public sealed record PosOrderRefundPaymentSnapshot(
    string SnapshotSha256,
    string PaymentSourceOperationId,
    long Version,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string Status,
    bool IsCollectingTender,
    bool IsActive,
    PosPaymentTenderCategory Category,
    PosPaymentCollectionMode CollectionMode,
    bool AffectsCashDrawer,
    bool RequiresCashLedger,
    bool RequiresGiftCardLedger,
    bool HasProviderLedger,
    bool HasCustomerAccountLedger,
    bool IsReversed,
    decimal RefundedAmount,
    decimal RemainingReturnCapacity);
