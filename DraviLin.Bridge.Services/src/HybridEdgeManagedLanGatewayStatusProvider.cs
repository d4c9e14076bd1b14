/*
 * Turns configuration and the published leader evidence into a gateway decision by running checks
 * in a fixed order. The first failure sets a fail-closed state and reason: managed LAN off, then
 * not paired, then no verified, matching and current leader, then Cloud refusing LAN. Only when
 * every check passes does it return Operational, with LAN access on and the leader attached. Each
 * call reads a single evidence snapshot, so one decision never mixes two publications.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the managed LAN gateway decision from the configuration and the gateway's verified leader
/// evidence. Until a current leader lease of this node is held the LAN stays closed and the node
/// serves loopback only.
/// </summary>
public sealed class HybridEdgeManagedLanGatewayStatusProvider
{
    private readonly ConfigurationService _configurationService;
    private readonly HybridEdgeManagedLanGatewayEvidenceStore _evidence;
    private readonly TimeProvider _timeProvider;

    internal HybridEdgeManagedLanGatewayStatusProvider(
        ConfigurationService configurationService,
        HybridEdgeManagedLanGatewayEvidenceStore evidence,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _configurationService = configurationService;
        _evidence = evidence;
        _timeProvider = timeProvider;
    }

    public HybridEdgeManagedLanGatewayDecision GetDecision()
    {
        var configuration = _configurationService.GetConfiguration();
        if (configuration.HybridEdge?.ManagedLanEnabled != true)
        {
            return HybridEdgeManagedLanGatewayDecision.FailClosed(
                nameof(HybridEdgeManagedLanGatewayState.LoopbackFallback),
                "managed_lan_not_enabled");
        }

        // Pairing needs a non-blank device token and a positive BusinessId; a null or zero id
        // counts as unpaired.
        if (string.IsNullOrWhiteSpace(configuration.DeviceToken) || configuration.BusinessId is not > 0)
        {
            return HybridEdgeManagedLanGatewayDecision.FailClosed(
                nameof(HybridEdgeManagedLanGatewayState.WaitingForPairing),
                "bridge_not_paired");
        }

        // Read once; every later check uses this same snapshot.
        var evidence = _evidence.GetSnapshot();
        // Only a verified leader of this business, bridge device and node, current now, opens the LAN.
        if (!evidence.LeaderSignatureVerified ||
            evidence.Leader is not { } leader ||
            leader.BusinessId != configuration.BusinessId ||
            leader.BridgeDeviceId != configuration.DeviceId ||
            !string.Equals(leader.NodeId, configuration.LocalNode?.NodeId, StringComparison.Ordinal) ||
            !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(leader, _timeProvider.GetUtcNow()))
        {
            // The leader must match business, bridge device and node id exactly (ordinal
            // comparison), and be current at the injected TimeProvider's time.
            return HybridEdgeManagedLanGatewayDecision.FailClosed(
                nameof(HybridEdgeManagedLanGatewayState.WaitingForLeaderLease),
                "managed_lan_leader_lease_pending");
        }

        // Checked after the leader, so a node with no verified leader reports
        // WaitingForLeaderLease even when Cloud also disallows LAN.
        if (!evidence.ServerAllowsLan)
        {
            return HybridEdgeManagedLanGatewayDecision.FailClosed(
                nameof(HybridEdgeManagedLanGatewayState.DisabledByServer),
                "managed_lan_disabled_by_server");
        }

        return new HybridEdgeManagedLanGatewayDecision(
            nameof(HybridEdgeManagedLanGatewayState.Operational),
            "managed_lan_leader_lease_held",
            true,
            leader,
            null);
    }
}
