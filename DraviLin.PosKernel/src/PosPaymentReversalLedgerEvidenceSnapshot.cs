/*
 * Immutable positional record carrying ledger evidence for a payment reversal: a snapshot hash, a
 * verification flag and status, tender and ledger flags, and captured, returned and net totals.
 */
namespace DraviLin.PosKernel;

public sealed record PosPaymentReversalLedgerEvidenceSnapshot(
    string SnapshotSha256,
    bool IsLedgerTruthVerified,
    string PaymentStatus,
    bool IsCollectingTender,
    bool RequiresGiftCardLedger,
    bool RequiresCashLedger,
    bool HasCampaignDiscount,
    bool HasCustomerAccountLedger,
    bool HasProviderLedger,
    bool HasReversalHistory,
    bool HasRefundHistory,
    decimal TotalCaptured,
    decimal TotalReturned,
    decimal NetCollected);
