/*
 * Derives a pin from a branch authority state and its supervisor snapshot, holding the authority's
 * identity, epoch and digest together with the supervisor's node, fence revision, pending digest
 * and journal high-water. The snapshot record carries both sources alongside that pin.
 */
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeBranchReconciliationSourcePin(
    int BusinessId,
    int? BranchId,
    Guid BridgeDeviceId,
    string NodeId,
    long SourceAuthorityEpoch,
    string SourceStateDigestSha256,
    long MinimumFenceRevision,
    string PendingSnapshotSha256,
    long JournalHighWater)
{
    internal static HybridEdgeBranchReconciliationSourcePin Create(
        HybridEdgeBranchAuthorityStateV1 authority,
        HybridEdgeBranchAuthoritySupervisorSnapshot supervisor)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(supervisor);
        // Null BridgeDeviceId becomes Guid.Empty and null PendingSnapshotSha256 becomes
        // string.Empty, so neither pin field is null.
        return new HybridEdgeBranchReconciliationSourcePin(
            authority.BusinessId,
            authority.BranchId,
            authority.BridgeDeviceId ?? Guid.Empty,
            supervisor.NodeId,
            authority.AuthorityEpoch,
            authority.StateDigestSha256,
            supervisor.FenceRevision,
            supervisor.PendingSnapshotSha256 ?? string.Empty,
            supervisor.JournalHighWater);
    }
}

internal sealed record HybridEdgeBranchReconciliationSourceSnapshot(
    HybridEdgeBranchAuthorityStateV1 Authority,
    HybridEdgeBranchAuthoritySupervisorSnapshot Supervisor,
    HybridEdgeBranchReconciliationSourcePin Pin);
