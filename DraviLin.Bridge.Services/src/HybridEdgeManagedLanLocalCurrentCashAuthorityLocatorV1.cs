/*
 * Pins the exact capability lease and cash register fence rows behind a managed-LAN cash
 * authority, so later calls can confirm that the same rows still hold. Create validates the
 * identity, lease and fence through the contract helpers and checks them against a scope. It then
 * copies the lease ids, the epochs and the fence hash into the record. MatchesScope and
 * MatchesAuthority later compare a scope, or a freshly read lease and fence, against those stored
 * values.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1(
    HybridEdgeOfflineCapabilityLeaseStateIdentityV2 Identity,
    Guid ParentPrincipalLeaseId,
    Guid LeaseId,
    long LeaseFencingEpoch,
    Guid CashShiftSyncId,
    Guid RegisterSyncId,
    long RegisterEpoch,
    string FenceEnvelopeSha256)
{
    internal static HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1
        Create(
            HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgeOfflineCashRegisterFenceStateV2 fence)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(fence);
        // Prove each durable exact row before deriving authority from them.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            identity);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(lease);
        HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(
            fence,
            lease);
        // Beyond the contract checks, the pointer is built only when the identity fits the scope,
        // the lease belongs to that identity, the lease has a non-empty parent principal lease,
        // and the fence's register epoch equals the scope's fencing epoch. For example, a scope
        // epoch of 7 against a fence epoch of 6 throws.
        if (!MatchesScope(scope, identity) ||
            !HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                lease,
                identity) ||
            lease.ParentPrincipalLeaseId == Guid.Empty ||
            fence.RegisterEpoch != scope.FencingEpoch)
        {
            throw new ArgumentException(
                "The managed-LAN cash authority pointer is not exactly bound.");
        }

        return new HybridEdgeManagedLanLocalCurrentCashAuthorityLocatorV1(
            identity,
            lease.ParentPrincipalLeaseId,
            lease.LeaseId,
            lease.FencingEpoch,
            fence.CashShiftSyncId,
            fence.RegisterSyncId,
            fence.RegisterEpoch,
            fence.EnvelopeSha256);
    }

    /// <summary>
    /// The positional constructor skips Create's checks, so Identity can be null, and that case
    /// reports no match instead of throwing.
    /// </summary>
    internal bool MatchesScope(
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope) =>
        Identity is not null && MatchesScope(scope, Identity);

    internal bool MatchesAuthority(
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(fence);
        if (Identity is null)
        {
            return false;
        }
        // The contract helpers signal bad rows with ArgumentException, and catching it turns a
        // malformed or mismatched row into a plain false. Every stored id and epoch must equal the
        // fresh rows, and the fence hash is compared with FixedTimeEquals.
        try
        {
            HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
                Identity);
            HybridEdgeOfflineCashRegisterFenceStateContractV2
                .ValidateAgainstLease(fence, lease);
            return
                HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(
                    lease,
                    Identity) &&
                lease.ParentPrincipalLeaseId == ParentPrincipalLeaseId &&
                lease.LeaseId == LeaseId &&
                lease.FencingEpoch == LeaseFencingEpoch &&
                fence.CashShiftSyncId == CashShiftSyncId &&
                fence.RegisterSyncId == RegisterSyncId &&
                fence.RegisterEpoch == RegisterEpoch &&
                HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    fence.EnvelopeSha256,
                    FenceEnvelopeSha256);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// BranchId must be null, so only business-wide identities fit. Node and device ids match
    /// ordinally, and the stored user-scope hash must equal the hash recomputed from the scope's
    /// user id.
    /// </summary>
    private static bool MatchesScope(
        HybridEdgeManagedLanLocalCurrentCashAuthorityScopeV1 scope,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity) =>
        identity.BusinessId == scope.BusinessId &&
        identity.BranchId == null &&
        identity.UserId == scope.UserId &&
        identity.RoleVersion == scope.RoleVersion &&
        string.Equals(
            identity.NodeId,
            scope.NodeId,
            StringComparison.Ordinal) &&
        string.Equals(
            identity.LocalDeviceId,
            scope.LocalDeviceId,
            StringComparison.Ordinal) &&
        HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
            identity.UserScopeSha256,
            EdgeUserScopeV1.ComputeSha256(scope.UserId));
}
