using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Keeps this node's offline user verifiers in step with the revision the cloud's heartbeat reports.
/// The cycle itself is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeOfflineUserNodeVerifierSyncWorker : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _runCycleAsync;

    internal HybridEdgeOfflineUserNodeVerifierSyncWorker(
        Func<CancellationToken, Task<bool>> runCycleAsync,
        ILogger<HybridEdgeOfflineUserNodeVerifierSyncWorker> logger)
        : base("offline user verifier sync", TimeSpan.FromMinutes(1), logger)
    {
        _runCycleAsync = runCycleAsync ?? throw new ArgumentNullException(nameof(runCycleAsync));
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _runCycleAsync(cancellationToken);
}
