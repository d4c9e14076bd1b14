using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Canonicalizes the discount overlays of orders whose discount commands the cloud has settled.
/// The cycle itself is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgePosOrderDiscountCanonicalizationWorkerV2 : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _runCycleAsync;

    internal HybridEdgePosOrderDiscountCanonicalizationWorkerV2(
        Func<CancellationToken, Task<bool>> runCycleAsync,
        ILogger<HybridEdgePosOrderDiscountCanonicalizationWorkerV2> logger)
        : base("order discount canonicalization", TimeSpan.FromSeconds(10), logger)
    {
        _runCycleAsync = runCycleAsync ?? throw new ArgumentNullException(nameof(runCycleAsync));
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _runCycleAsync(cancellationToken);
}
