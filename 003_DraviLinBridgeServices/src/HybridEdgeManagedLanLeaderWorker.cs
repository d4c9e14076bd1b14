using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds the managed LAN leader lease of this node: renews it on its cycle and restores it from
/// its continuity record when the supervisor activates. The lease operations are handed in by the
/// runtime's composition.
/// </summary>
internal sealed class HybridEdgeManagedLanLeaderWorker : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _renewCycleAsync;
    private readonly Func<CancellationToken, Task> _restoreContinuityAsync;

    internal HybridEdgeManagedLanLeaderWorker(
        Func<CancellationToken, Task<bool>> renewCycleAsync,
        Func<CancellationToken, Task> restoreContinuityAsync,
        ILogger<HybridEdgeManagedLanLeaderWorker> logger)
        : base("managed LAN leader", TimeSpan.FromSeconds(30), logger)
    {
        _renewCycleAsync = renewCycleAsync ?? throw new ArgumentNullException(nameof(renewCycleAsync));
        _restoreContinuityAsync = restoreContinuityAsync ?? throw new ArgumentNullException(nameof(restoreContinuityAsync));
    }

    internal Task TryRestoreContinuityForSupervisorActivationAsync(CancellationToken cancellationToken) =>
        _restoreContinuityAsync(cancellationToken);

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _renewCycleAsync(cancellationToken);
}
