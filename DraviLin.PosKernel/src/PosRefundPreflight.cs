/*
 * Declares positional records that hold a refund's input snapshot, built from order, payment,
 * ledger and authorization-lease parts, and the item, order and ledger figures returned afterward.
 */
using System.Collections.Immutable;
namespace DraviLin.PosKernel;
public sealed record PosOrderRefundLedgerSnapshot
(
    string SnapshotSha256,
    bool IsLedgerTruthVerified,
    bool HasAmbiguousCorrelation,
    bool HasMultipleCapturingPayments,
    bool HasCurrentCashShiftEvidence,
    decimal TotalCaptured,
    decimal TotalReturned,
    decimal NetCollected,
    decimal RemainingReturnCapacity
);
/// <summary>
/// Bundles the four part snapshots and carries its own SnapshotSha256 next to theirs.
/// </summary>
public sealed record PosOrderRefundSnapshot
(
    string SnapshotSha256,
    PosOrderRefundOrderSnapshot Order,
    PosOrderRefundPaymentSnapshot Payment,
    PosOrderRefundLedgerSnapshot Ledger,
    PosPaymentAuthorizationLeaseSnapshot AuthorizationLease
);
public sealed record PosOrderRefundItemResult
(
    string OrderItemStableSyncId,
    decimal Quantity,
    decimal ReturnedQuantity
);
/// <summary>
/// Items is an ImmutableArray, so callers cannot change the item list after construction.
/// </summary>
public sealed record PosOrderRefundOrderResult
(
    string SnapshotSha256,
    string OrderStableSyncId,
    long Version,
    string Status,
    string CurrencyCode,
    ImmutableArray<PosOrderRefundItemResult> Items
);
/// <summary>
/// Repeats the ledger snapshot's four totals without its flags or hash.
/// </summary>
public sealed record PosOrderRefundLedgerResult
(
    decimal TotalCaptured,
    decimal TotalReturned,
    decimal NetCollected,
    decimal RemainingReturnCapacity
);
