/*
 * Immutable records hold point-in-time views of a payment, its order and its payment type, each
 * tagged with a SnapshotSha256 string; as sealed records, two instances are equal when all
 * positional fields match.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// Carries the same OrderStableSyncId and PaymentTypeStableSyncId fields that the other two records
/// hold as their own identifiers.
/// </summary>
public sealed record PosPaymentReversalPaymentSnapshot(
    string SnapshotSha256,
    string PaymentSourceOperationId,
    string OrderStableSyncId,
    string PaymentTypeStableSyncId,
    decimal Amount,
    string CurrencyCode,
    bool IsReversed,
    decimal RefundedAmount);

public sealed record PosPaymentReversalOrderSnapshot(
    string SnapshotSha256,
    string OrderStableSyncId,
    long Version,
    string Status,
    string CurrencyCode,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue);

public sealed record PosPaymentReversalPaymentTypeSnapshot(
    string SnapshotSha256,
    string PaymentTypeStableSyncId,
    string PaymentTypeName,
    bool IsActive,
    PosPaymentTenderCategory Category,
    PosPaymentCollectionMode CollectionMode,
    bool AffectsCashDrawer);
