/*
 * Holds the immutable result of amending an open order's menu lines: outcome and rejection
 * details, input and result hashes, versions before and after, removed and added lines,
 * side-effect intents and the resulting order snapshot.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;

/// <summary>
/// Record equality compares every member, and the ImmutableArray members compare by underlying
/// array reference, not by element contents.
/// </summary>
public sealed record PosOrderMenuAmendResult(
    PosOrderMenuAmendDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string KernelInputSha256,
    string ResultSha256,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    PosOrderMenuAmendKind Kind,
    ImmutableArray<PosOrderMenuAmendRemovedLineResult> RemovedLines,
    PosOrderMenuAmendHeaderLineResult AddedHeader,
    ImmutableArray<PosOrderMenuAmendAddedLineResult> AddedLines,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot ResultingOrder);
