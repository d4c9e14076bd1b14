/*
 * Holds a refund command's outcome as one immutable value: disposition, rejection details, digest
 * strings, order versions before and after, refund amount, intent arrays, and resulting order and
 * ledger.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares each property, but ImmutableArray fields compare by underlying array
/// reference, not by their elements.
/// </summary>
public sealed record PosOrderRefundResult(PosOrderRefundDisposition Disposition, string RejectionCode, string RejectionMessage, string CommandSha256, string PreStateSha256, string ResultSha256, long PreviousOrderVersion, long ResultingOrderVersion, decimal RefundAmount, bool IsFullRefund, ImmutableArray<PosOrderRefundPersistIntent> RefundIntents, ImmutableArray<PosOrderRefundPaymentAllocationIntent> PaymentAllocations, ImmutableArray<PosOrderRefundItemReturnIntent> ItemReturnIntents, ImmutableArray<PosOrderRefundedEventIntent> EventIntents, PosOrderRefundOrderResult ResultingOrder, PosOrderRefundLedgerResult ResultingLedger);
