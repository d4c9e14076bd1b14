using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Runs the managed LAN gateway for the branch's terminals while its decision is operational, re-deciding on each cycle.
/// The decision and the LAN listener's apply step are handed in by the runtime's composition; each change of state or
/// reason is logged. While the decision keeps the LAN closed the listener stays closed and the node serves on loopback only.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayHost : HybridEdgeBackgroundCycleWorker
{
    private readonly Func<HybridEdgeManagedLanGatewayDecision> _decide;
    private readonly Func<HybridEdgeManagedLanGatewayDecision, CancellationToken, Task> _apply;
    private readonly ILogger _logger;
    private HybridEdgeManagedLanGatewayDecision? _last;

    internal HybridEdgeManagedLanGatewayHost(
        Func<HybridEdgeManagedLanGatewayDecision> decide,
        Func<HybridEdgeManagedLanGatewayDecision, CancellationToken, Task> apply,
        ILogger<HybridEdgeManagedLanGatewayHost> logger)
        : base("managed LAN gateway", TimeSpan.FromSeconds(30), logger)
    {
        _decide = decide ?? throw new ArgumentNullException(nameof(decide));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _logger = logger;
    }

    protected override async Task<bool> RunCycleAsync(CancellationToken cancellationToken)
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
        await _apply(decision, cancellationToken).ConfigureAwait(false);
        return false;
    }
}
