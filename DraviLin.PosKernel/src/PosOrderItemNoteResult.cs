using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Order Item Note Append Transition sonucu.
/// </summary>
public sealed record PosOrderItemNoteResult(
    PosOrderItemNoteDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal TotalAmount,
    decimal DiscountAmount,
    decimal TaxAmount,
    decimal FinalAmount,
    decimal AmountPaid,
    decimal AmountDue,
    decimal ChangeAmount,
    string Status,
    ImmutableArray<PosOrderItemNoteLineResult> UpdatedLines,
    ImmutableArray<PosOrderItemNoteAuditIntent> AuditIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot ResultingOrder);
