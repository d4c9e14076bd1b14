using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// What the managed LAN gateway currently allows. LAN access is on only with a live leader.
/// </summary>
public sealed record HybridEdgeManagedLanGatewayDecision(
    string State,
    string Reason,
    bool LanAccessEnabled,
    HybridEdgeLanLeaderDescriptorV1? Leader,
    string? QuarantineReason)
{
    /// <summary>
    /// A decision that keeps the LAN closed, with no leader and no quarantine.
    /// </summary>
    public static HybridEdgeManagedLanGatewayDecision FailClosed(string runtimeMode, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeMode);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new HybridEdgeManagedLanGatewayDecision(runtimeMode, reason, false, null, null);
    }
}
