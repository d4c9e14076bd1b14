using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs the managed LAN gateway for the branch's terminals while its decision is operational, re-deciding on each cycle.
/// The cycle itself is handed in by the runtime's composition.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayHost : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<CancellationToken, Task<bool>> _runCycleAsync;

    internal HybridEdgeManagedLanGatewayHost(
        Func<CancellationToken, Task<bool>> runCycleAsync,
        ILogger<HybridEdgeManagedLanGatewayHost> logger)
        : base("managed LAN gateway", TimeSpan.FromSeconds(30), logger)
    {
        _runCycleAsync = runCycleAsync ?? throw new ArgumentNullException(nameof(runCycleAsync));
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken) => _runCycleAsync(cancellationToken);
}
