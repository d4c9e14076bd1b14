/*
 * Records for the outcome of a local refund preview, whose items carry optional return-to-stock
 * defaults, and of a local refund intent, each with a reason string.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderRefundLocalPreviewItemV1(
    string OrderItemStableSyncId,
    bool? ReturnToStockDefault);

internal sealed record HybridEdgePosOrderRefundLocalPreviewResultV1(
    bool IsAccepted,
    string Reason,
    ImmutableArray<HybridEdgePosOrderRefundLocalPreviewItemV1> Items);

internal sealed record HybridEdgePosOrderRefundLocalIntentResultV1(
    HybridEdgePosOrderRefundLocalIntentResultKindV1 Kind,
    string Reason,
    HybridEdgePosOrderRefundPayloadV1? RefundIntent)
{
    /// <summary>
    /// Requires both the Accepted kind and a non-null intent, so an Accepted result without a
    /// payload still reads as not accepted.
    /// </summary>
    internal bool IsAccepted => Kind == HybridEdgePosOrderRefundLocalIntentResultKindV1.Accepted && RefundIntent is not null;

    /// <summary>
    /// Builds a RequiresOnline result with no payload, so IsAccepted is false.
    /// </summary>
    internal static HybridEdgePosOrderRefundLocalIntentResultV1 Unavailable(string reason) =>
        new(HybridEdgePosOrderRefundLocalIntentResultKindV1.RequiresOnline, reason, null);
}
