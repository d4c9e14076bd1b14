// Stand-in for the DraviLin cloud backend's fenced cash payment leases: a cash payment, reversal or
// refund lease comes with a newly signed open fence of its register and the register's signed
// shift snapshot, bound to each other (shared with the tests' loopback cloud).
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Cloud.StandIn;

internal static class CashPaymentLeaseSigning
{
    internal const string FenceBundleType = "pos-cash-register-fence-v2";

    /// <summary>
    /// The cash payment lease answer: the signed lease, the open fence of its register (the
    /// lease's Bridge, at the writer's fencing epoch) on <paramref name="openShift"/> for as long
    /// as the lease lives, and the register's snapshot naming that shift.
    /// </summary>
    internal static HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2 Sign(
        ECDsa signingKey, int businessId, HybridEdgeOfflineCapabilityLeaseResponseV2 lease, long registerEpoch,
        PosCashShiftLifecycleStateV1 openShift)
    {
        var scope = lease.Scope;
        var fence = new PosCashRegisterFencePayloadV2(
            new PosCashRegisterFenceScopeV2(businessId, null, scope.NodeId, scope.LocalDeviceId,
                scope.CloudBridgeDeviceId.ToString("D"), scope.BridgeTokenId.ToString("D"), scope.UserId.ToString("D"),
                scope.UserScopeSha256, scope.RoleVersion),
            openShift.CashShiftStableSyncId, openShift.RegisterStableSyncId, scope.LeaseId.ToString("D"), scope.FencingEpoch,
            openShift.CurrencyCode, "Open", registerEpoch, scope.IssuedAtUtc, scope.ExpiresAtUtc);
        return new HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2(
            HybridEdgeOfflineCashPaymentCapabilityLeaseResponseV2.CurrentContractVersion,
            lease,
            EdgeBundleEnvelopeV1.CreateSigned(
                FenceBundleType, businessId, null, scope.UserScopeSha256, scope.RoleVersion, scope.LeaseId.ToString("D"),
                scope.IssuedAtUtc, scope.ExpiresAtUtc, scope.ExpiresAtUtc, signingKey, fence.GetCanonicalJsonUtf8()),
            CashRoutes.SignLifecycleSnapshot(signingKey, businessId, scope, registerEpoch, openShift));
    }
}
