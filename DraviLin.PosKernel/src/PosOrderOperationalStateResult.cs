using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// Adisyon operasyonel durum sonucu.
public sealed record PosOrderOperationalStateResult(PosOrderOperationalStateDisposition Disposition,string? RejectionCode,string? RejectionMessage,string CommandSha256,string PreStateSha256,string? ResultSha256,string OrderStableSyncId,long PreviousOrderVersion,long ResultingOrderVersion,string PreviousOrderStatus,string? ResultingOrderStatus,bool CompletesOrder,bool ReleasesTable,ImmutableArray<PosOrderOperationalStateItemResult> ChangedItems,ImmutableArray<PosSideEffectIntent> SideEffectIntents,PosOpenOrderSnapshot? ResultingOrder);
