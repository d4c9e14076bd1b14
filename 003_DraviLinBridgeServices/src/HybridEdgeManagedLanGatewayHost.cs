using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs the managed LAN gateway for the branch's terminals while its decision is operational, re-deciding on each cycle.
/// The decision is handed in by the runtime's composition; each change of state or reason is logged. No LAN listener
/// is in this tree, so while the decision keeps the LAN closed the node serves on loopback only.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayHost : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<HybridEdgeManagedLanGatewayDecision> _decide;
    private readonly ILogger _logger;
    private HybridEdgeManagedLanGatewayDecision? _last;

    internal HybridEdgeManagedLanGatewayHost(
        Func<HybridEdgeManagedLanGatewayDecision> decide,
        ILogger<HybridEdgeManagedLanGatewayHost> logger)
        : base("managed LAN gateway", TimeSpan.FromSeconds(30), logger)
    {
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
        _logger = logger;
    }

    protected override Task<bool> RunCycleAsync(CancellationToken cancellationToken)
    {
        var decision = _decide();
        var last = Volatile.Read(ref _last);
        if (last is null || last.State != decision.State || last.Reason != decision.Reason)
        {
            _logger.LogInformation(
                "The managed LAN gateway is {State} ({Reason}); LAN access {Access}.",
                decision.State,
                decision.Reason,
                decision.LanAccessEnabled ? "on" : "off");
        }
        Volatile.Write(ref _last, decision);
        return Task.FromResult(false);
    }
}
