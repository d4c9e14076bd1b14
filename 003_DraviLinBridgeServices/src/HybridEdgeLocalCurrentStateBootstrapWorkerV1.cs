using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Feeds the local current order state from the complete history in batches, and again whenever
/// the cloud order-head poller asks for a refresh.
/// </summary>
internal sealed class HybridEdgeLocalCurrentStateBootstrapWorkerV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly HybridEdgeLocalCurrentStateBootstrapper _bootstrapper;

    internal HybridEdgeLocalCurrentStateBootstrapWorkerV1(
        HybridEdgeLocalCurrentStateBootstrapper bootstrapper,
        ILogger<HybridEdgeLocalCurrentStateBootstrapWorkerV1> logger)
        : base("local current state bootstrap", TimeSpan.FromMinutes(1), logger)
    {
        _bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
    }

    internal void RequestRefresh() => Wake();

    /// <summary>A batch that applied candidates may have left more; an empty, rejected or deferred one waits.</summary>
    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        var result = await _bootstrapper.RunOnceAsync(cancellationToken).ConfigureAwait(false);
        return result.Kind == HybridEdgeLocalCurrentStateBootstrapResultKindV1.Applied;
    }
}
