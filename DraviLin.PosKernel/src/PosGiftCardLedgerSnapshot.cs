using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Consistent replay read result for one card and its canonical transaction chain.
/// The storage snapshot/build hash is separate from the kernel card snapshot hash,
/// which intentionally does not contain a mutable storage build hash.
/// </summary>
public sealed record PosGiftCardLedgerSnapshot(
    string SnapshotSha256,
    long LedgerVersion,
    PosGiftCardSnapshot Card,
    string PriorTransactionDigestSha256,
    bool PriorTransactionDigestVerified,
    ImmutableArray<PosGiftCardLedgerEntrySnapshot> Transactions,
    ImmutableArray<PosGiftCardOperationReceiptSnapshot> OperationReceipts,
    PosPaymentAuthorizationLeaseSnapshot AuthorizationLease,
    PosGiftCardOfflineFenceSnapshot OfflineFence);
