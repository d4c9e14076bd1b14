/*
 * Immutable outcome of merging a source order into a target order: disposition, rejection details,
 * SHA-256 strings, a retry body, both orders' versions and states, and table transitions.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares the two ImmutableArray members by their underlying array reference, not
/// by their contents.
/// </summary>
public sealed record PosOrderMergeResult(
    PosOrderMergeDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string SourceOrderStableSyncId,
    long PreviousSourceOrderVersion,
    long ResultingSourceOrderVersion,
    string TargetOrderStableSyncId,
    long PreviousTargetOrderVersion,
    long ResultingTargetOrderVersion,
    ImmutableArray<PosTableOccupancyTransition> TableTransitions,
    PosOrderMergeOrderState ResultingSourceOrder,
    PosOrderMergeOrderState ResultingTargetOrder);
