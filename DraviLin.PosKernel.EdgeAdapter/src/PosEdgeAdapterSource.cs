/*
 * Declares two immutable positional records that carry proof data for order operations. Each pairs
 * a previous and a resulting order version with digest strings.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Record equality compares ResultingItems as an ImmutableArray, which matches only when both wrap
/// the same underlying array, so two proofs with equal items in separate arrays are unequal.
/// </summary>
public sealed record PosOrderRefundRuntimeLocalPaymentTenderProof(
    string PaymentSourceOperationId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string ProtectedCommandSha256,
    string KernelResultSha256,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string PaymentTypeStableSyncId,
    string TenderCategory,
    string CollectionMode,
    bool AffectsCashDrawer,
    string CashShiftStableSyncId,
    bool HasExactCashShiftBinding,
    bool OrderRequiresCashLedger,
    decimal PaymentAmount,
    decimal CapturedAmount,
    long PaymentRevision,
    DateTimeOffset PaymentCreatedAtUtc,
    string OrderStatus,
    decimal OrderFinalAmount,
    decimal OrderAmountPaid,
    decimal OrderAmountDue,
    decimal OrderChangeAmount,
    decimal OrderLedgerCaptured,
    decimal OrderLedgerReturned,
    ImmutableArray<PosOrderRefundRuntimeLocalPaymentItemProof> ResultingItems);

/// <summary>
/// Holds only an operation id, the version pair and five digest strings, with no amounts or items.
/// </summary>
public sealed record PosOrderRefundRuntimeLocalOrderCreatedProof(
    string OperationId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    string PayloadSha256,
    string CommandSha256,
    string ResultSha256,
    string OrderSnapshotSha256);
