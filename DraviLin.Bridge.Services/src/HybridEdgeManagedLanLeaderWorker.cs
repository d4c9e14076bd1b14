using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds the managed LAN leader lease of this node: renews it on its cycle and restores it from
/// its continuity record when the supervisor activates. The lease operations are handed in by the
/// runtime's composition: the renewal takes a new lease from the cloud when one is due
/// (<see cref="HybridEdgeManagedLanLeaderCloudClient"/>), and both hand on to
/// <see cref="PublishKeptLeaderAsync"/>, which publishes the kept, verified leader.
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

    /// <summary>
    /// Publishes the LAN leader kept for this business as the gateway's evidence: verified and
    /// current, or none, and whether the cloud's runtime policy allows managed LAN at all. A
    /// leader past its window is thereby withdrawn. Never asks for an immediate rerun.
    /// </summary>
    internal static async Task<bool> PublishKeptLeaderAsync(
        ConfigurationService configurationService,
        HybridEdgeBranchAuthorityStore store,
        HybridEdgeManagedLanGatewayEvidenceStore evidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(evidence);
        var configuration = configurationService.GetConfiguration();
        var leader = configuration.BusinessId is > 0 and var businessId
            ? await store.ReadCurrentManagedLanLeaderAsync(businessId, cancellationToken).ConfigureAwait(false)
            : null;
        if (leader is not null
            && (configuration.DeviceId != leader.BridgeDeviceId
                || !string.Equals(configuration.LocalNode?.NodeId, leader.NodeId, StringComparison.Ordinal)))
        {
            leader = null;
        }
        evidence.Publish(configuration.HybridEdge?.ManagedLanEnabled == true, leader is not null, leader);
        return false;
    }
}
