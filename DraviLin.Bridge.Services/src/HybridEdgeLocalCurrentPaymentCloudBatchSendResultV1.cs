/*
 * Records the outcome of sending a cloud batch as a kind, a reason and per-item results, built
 * through two factory methods.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1(
    HybridEdgeLocalCurrentPaymentCloudBatchSendKindV1 Kind,
    string Reason,
    ImmutableArray<HybridEdgeLocalCurrentPaymentCloudBatchItemSendResultV1> Items)
{
    /// <summary>
    /// Uses a fixed reason and copies the items into an immutable array.
    /// </summary>
    internal static HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1 Verified(
        IEnumerable<HybridEdgeLocalCurrentPaymentCloudBatchItemSendResultV1> items)
        => new(HybridEdgeLocalCurrentPaymentCloudBatchSendKindV1.Verified, "edge_local_current_cloud_batch_response_verified", [.. items]);

    /// <summary>
    /// Null items become an empty array, so Items is never a default array here.
    /// </summary>
    internal static HybridEdgeLocalCurrentPaymentCloudBatchSendResultV1 Uncertain(
        string reason,
        IEnumerable<HybridEdgeLocalCurrentPaymentCloudBatchItemSendResultV1>? items = null)
        => new(HybridEdgeLocalCurrentPaymentCloudBatchSendKindV1.Uncertain, reason, items is null ? [] : [.. items]);
}
