using System.Collections.Immutable;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Atomic cancellation result for existing per-item funded immediately payable POS carts.</summary>
public sealed record PosOrderItemCancelResult(
    PosOrderItemCancelDisposition Disposition,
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
    ImmutableArray<PosOrderItemCancelledLineResult> CancelledLines,
    ImmutableArray<PosInventoryRestoreIntent> StockRestoreIntents,
    ImmutableArray<PosOrderItemCancellationAuditIntent> AuditIntents,
    ImmutableArray<PosKitchenCancellationIntent> KitchenCancellationIntents,
    ImmutableArray<PosTableReleaseIntent> TableReleaseIntents,
    PosOpenOrderSnapshot ResultingOrder);
