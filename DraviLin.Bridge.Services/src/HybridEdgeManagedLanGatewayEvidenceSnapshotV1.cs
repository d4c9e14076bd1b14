using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The managed LAN gateway's last verified evidence: whether Cloud allows LAN service, whether
/// the leader descriptor's signature verified, and that leader.
/// </summary>
internal sealed record HybridEdgeManagedLanGatewayEvidenceSnapshotV1(
    bool ServerAllowsLan,
    bool LeaderSignatureVerified,
    HybridEdgeLanLeaderDescriptorV1? Leader)
{
    /// <summary>No evidence: LAN not allowed and no leader.</summary>
    internal static readonly HybridEdgeManagedLanGatewayEvidenceSnapshotV1 None = new(false, false, null);
}
