/*
 * Carries the outcome of an order table move as one immutable value: disposition, rejection
 * details, hashes, retry body, order versions, table transitions and resulting order.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares the ImmutableArray members by underlying array reference, not element
/// by element.
/// </summary>
public sealed record PosOrderTableMoveResult(
    PosOrderTableMoveDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    ImmutableArray<PosTableOccupancyTransition> TableTransitions,
    PosOpenOrderSnapshot ResultingOrder);
