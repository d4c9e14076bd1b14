/*
 * Decides whether a V2 lease state may serve as the immediate parent of a rotated binding for a
 * given principal lease.
 */
using DraviLin.Edge.Contracts;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Principal-continuity predicate for a rotated binding's immediate V2 parent.
/// </summary>
internal static class HybridEdgeOfflineCapabilityPrincipalContinuity
{
    internal static bool Matches(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        HybridEdgePrincipalLeaseLocator principal)
    {
        // Every identity field must match, the state must have no branch, and it must expire no
        // later than the principal. The parent link holds by equal parent lease ids or by issue
        // time: a state issued at 10:00 expiring 11:00 accepts a principal issued at 10:30, not at
        // 11:00.
        return state.BusinessId == principal.BusinessId
            && state.BranchId is null
            && state.NodeId == principal.NodeId
            && state.LocalDeviceId == principal.LocalDeviceId
            && state.CloudBridgeDeviceId == principal.CloudBridgeDeviceId
            && state.BridgeTokenId == principal.BridgeTokenId
            && state.UserId == principal.UserId
            && state.RoleVersion == principal.RoleVersion
            && state.ExpiresAtUtc <= principal.ExpiresAtUtc
            && (state.ParentPrincipalLeaseId == principal.ParentPrincipalLeaseId
                || (state.IssuedAtUtc <= principal.IssuedAtUtc
                    && principal.IssuedAtUtc < state.ExpiresAtUtc));
    }
}
