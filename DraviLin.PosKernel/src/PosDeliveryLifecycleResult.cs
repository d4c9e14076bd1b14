/*
 * Immutable outcome record bundling a disposition, rejection text, three hash strings, a retry
 * body as bytes, previous and resulting order versions, transitions, event intents and the
 * resulting order snapshot.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Record equality compares ImmutableArray members by their underlying array reference, so
/// separately built arrays with equal contents make results unequal.
/// </summary>
public sealed record PosDeliveryLifecycleResult(
    PosDeliveryLifecycleDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    ImmutableArray<byte> CanonicalRetryBodyUtf8,
    string OrderStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    PosDeliveryCourierTransition CourierTransition,
    PosDeliveryStatusTransition StatusTransition,
    ImmutableArray<PosDeliveryItemTransition> ItemTransitions,
    ImmutableArray<PosDeliveryEventIntent> EventIntents,
    PosDeliveryOrderSnapshot ResultingOrder);
