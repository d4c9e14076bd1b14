/*
 * Immutable LAN gateway health snapshot carrying the leader identity, an optional fencing epoch
 * and a quarantine reason.
 */
namespace DraviLin.Bridge.Services;

public sealed record HybridEdgeManagedLanGatewayHealth(
    string State,
    string Reason,
    bool LanAccessEnabled,
    string LeaderNodeId,
    long? LeaderFencingEpoch,
    string QuarantineReason);
