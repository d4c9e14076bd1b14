using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Feeds the local current order state from the complete history in batches, and again whenever
/// the cloud order-head poller asks for a refresh; each cycle then follows the cloud's payment
/// history one page further.
/// </summary>
internal sealed class HybridEdgeLocalCurrentStateBootstrapWorkerV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly HybridEdgeLocalCurrentStateBootstrapper _bootstrapper;
    private readonly HybridEdgePaymentHistoryCloudClientV1? _paymentHistory;

    internal HybridEdgeLocalCurrentStateBootstrapWorkerV1(
        HybridEdgeLocalCurrentStateBootstrapper bootstrapper,
        ILogger<HybridEdgeLocalCurrentStateBootstrapWorkerV1> logger,
        HybridEdgePaymentHistoryCloudClientV1? paymentHistory = null)
        : base("local current state bootstrap", TimeSpan.FromMinutes(1), logger)
    {
        _bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
        _paymentHistory = paymentHistory;
    }

    internal void RequestRefresh() => Wake();

    /// <summary>
    /// A batch that applied candidates, or a payment page that has more, may have left more; an
    /// empty, rejected or deferred one waits. The order history is asked before the payments that
    /// belong to its orders.
    /// </summary>
    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        var result = await _bootstrapper.RunOnceAsync(cancellationToken).ConfigureAwait(false);
        var morePayments = _paymentHistory is not null &&
            await _paymentHistory.FollowOnceAsync(cancellationToken).ConfigureAwait(false);
        return result.Kind == HybridEdgeLocalCurrentStateBootstrapResultKindV1.Applied || morePayments;
    }
}
