using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Decides whether a fenced Bridge authority may serve as the source of a reconciliation attempt
/// for this paired Bridge.
/// </summary>
internal static class HybridEdgeBranchReconciliationWorkerAttemptSource
{
    /// <summary>
    /// True only for a selected Bridge writer of this paired business, device and node, behind an
    /// active supervisor fence taken for that exact authority state with all local work drained.
    /// The pin is set only on success.
    /// </summary>
    internal static bool IsExactFencedSource(
        Configuration configuration,
        HybridEdgeBranchAuthorityStateV1? authority,
        HybridEdgeBranchAuthoritySupervisorSnapshot? supervisor,
        out HybridEdgeBranchReconciliationSourcePin? pin)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        pin = null;
        if (authority is null
            || supervisor is null
            || !authority.BridgeWriterSelected
            || authority.PendingJournalCount != 0
            || authority.AckUncertainCount != 0
            || configuration.BusinessId != authority.BusinessId
            || configuration.DeviceId is not { } deviceId
            || authority.BridgeDeviceId != deviceId
            || string.IsNullOrEmpty(configuration.LocalNode?.NodeId)
            || !string.Equals(configuration.LocalNode.NodeId, supervisor.NodeId, StringComparison.Ordinal)
            || !HybridEdgeBranchAuthorityStore.MatchesDomainIntakeFence(supervisor, authority)
            || !string.Equals(supervisor.AuthorityStateDigestSha256, authority.StateDigestSha256, StringComparison.Ordinal)
            || supervisor.FenceRevision <= 0
            || supervisor.PendingSnapshotSha256 is null
            || supervisor.PendingJournalCount != 0
            || supervisor.AckUncertainCount != 0
            || supervisor.OutboxCount != 0)
        {
            return false;
        }
        pin = HybridEdgeBranchReconciliationSourcePin.Create(authority, supervisor);
        return true;
    }
}
