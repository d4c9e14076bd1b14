namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the managed LAN gateway decision from the configuration. Until a leader lease is held the
/// LAN stays closed and the node serves loopback only.
/// </summary>
public sealed class HybridEdgeManagedLanGatewayStatusProvider
{
    private readonly ConfigurationService _configurationService;

    public HybridEdgeManagedLanGatewayStatusProvider(ConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        _configurationService = configurationService;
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

        if (string.IsNullOrWhiteSpace(configuration.DeviceToken) || configuration.BusinessId is not > 0)
        {
            return HybridEdgeManagedLanGatewayDecision.FailClosed(
                nameof(HybridEdgeManagedLanGatewayState.WaitingForPairing),
                "bridge_not_paired");
        }

        return HybridEdgeManagedLanGatewayDecision.FailClosed(
            nameof(HybridEdgeManagedLanGatewayState.WaitingForLeaderLease),
            "managed_lan_leader_lease_pending");
    }
}
