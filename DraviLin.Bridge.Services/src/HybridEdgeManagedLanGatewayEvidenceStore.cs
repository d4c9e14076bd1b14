using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds the managed LAN gateway's current verified leader evidence in memory. Readers get one
/// consistent snapshot; until evidence is published the snapshot allows nothing.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayEvidenceStore
{
    private HybridEdgeManagedLanGatewayEvidenceSnapshotV1 _snapshot =
        HybridEdgeManagedLanGatewayEvidenceSnapshotV1.None;

    internal HybridEdgeManagedLanGatewayEvidenceSnapshotV1 GetSnapshot() => Volatile.Read(ref _snapshot);

    /// <summary>
    /// Replaces the evidence. A leader without a verified signature or without Cloud allowing LAN
    /// is kept only as data; every reader also requires both flags.
    /// </summary>
    internal void Publish(
        bool serverAllowsLan,
        bool leaderSignatureVerified,
        HybridEdgeLanLeaderDescriptorV1? leader) =>
        Volatile.Write(
            ref _snapshot,
            new HybridEdgeManagedLanGatewayEvidenceSnapshotV1(serverAllowsLan, leaderSignatureVerified, leader));
}
