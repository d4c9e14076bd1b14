using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Moves verified overlay operations into the canonical read base, woken by the inclusion wake signal.
/// The cycle itself is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1 : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _runCycleAsync;

    internal HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1(
        Func<CancellationToken, Task<bool>> runCycleAsync,
        ILogger<HybridEdgeAggregateOverlayCanonicalInclusionWorkerV1> logger)
        : base("overlay canonical inclusion", TimeSpan.FromSeconds(5), logger)
    {
        _runCycleAsync = runCycleAsync ?? throw new ArgumentNullException(nameof(runCycleAsync));
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _runCycleAsync(cancellationToken);
}
