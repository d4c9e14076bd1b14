/*
 * Positional records carrying a payment reversal's input snapshot and the resulting order figures,
 * each tagged with a SnapshotSha256 string.
 */
namespace DraviLin.PosKernel;

/// <summary>
/// LedgerEvidence defaults to null, so callers may leave it out.
/// </summary>
public sealed record PosPaymentReversalSnapshot(
    string SnapshotSha256,
    PosPaymentReversalOrderSnapshot Order,
    PosPaymentReversalPaymentTypeSnapshot PaymentType,
    PosPaymentReversalPaymentSnapshot Payment,
    PosPaymentAuthorizationLeaseSnapshot AuthorizationLease,
    PosPaymentReversalLedgerEvidenceSnapshot? LedgerEvidence = null);

public sealed record PosPaymentReversalOrderResult(
    string SnapshotSha256,
    string OrderStableSyncId,
    long Version,
    string Status,
    string CurrencyCode,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue);
