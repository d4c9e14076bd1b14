using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// An order-refund capability prefetch that names the order (<c>orderStableSyncId</c>,
    /// <c>expectedOrderVersion</c>) also asks whether the refund's cached signed inputs resolve to
    /// exactly that order: it is ready only when both are, and the input warmup the readiness asks
    /// for runs after the answer.
    /// </summary>
    private async Task HandleOrderRefundReadinessPrefetchAsync(
        Stream stream,
        byte[] body,
        LocalNodeDeviceLeaseValidationResult lease,
        IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosOrderRefundReadinessPrefetchServiceV1 is not { } readiness)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "capability_prefetch_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!HybridEdgePosOrderRefundReadinessRequestV1.TryParseExact(body, out var request) || request is null)
        {
            await WriteOrderRefundCapabilityPrefetchResponseAsync(
                    stream, 400, "Bad Request",
                    new HybridEdgePosOrderCreatePrefetchResultV2(false, "order_refund_readiness_request_invalid"),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var capability = await prefetch.PrefetchOrderRefundCapabilityAsync(lease, cancellationToken).ConfigureAwait(false);
        var data = await readiness.PrefetchAsync(request, lease, cancellationToken).ConfigureAwait(false);
        var result = data.DataReady && capability.Ready
            ? capability
            : new HybridEdgePosOrderCreatePrefetchResultV2(false, data.DataReady ? capability.Reason : data.Reason);
        await WriteOrderNoteResponseThenQueueWarmupAsync(
                token => WriteOrderRefundCapabilityPrefetchResponseAsync(stream, 200, "OK", result, token),
                () => readiness.QueueCurrentStatePairWarmupAfterResponse(data.WarmupIntent),
                cancellationToken)
            .ConfigureAwait(false);
    }
}
