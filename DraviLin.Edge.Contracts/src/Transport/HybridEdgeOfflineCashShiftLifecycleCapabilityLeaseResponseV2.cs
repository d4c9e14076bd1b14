/*
 * Pairs an offline capability lease with a cash-shift lifecycle snapshot envelope and refuses
 * construction unless the snapshot belongs to that lease. The constructor checks the version and
 * rejects null arguments. It then compares the snapshot manifest, and after that its decoded and
 * validated payload, against the lease scope field by field. Any mismatch throws
 * ArgumentException, so no instance exists for an inconsistent pair. ToString hides both parts.
 */
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeOfflineCashShiftLifecycleCapabilityLeaseResponseV2
{
    public const int CurrentContractVersion = 2;

    public HybridEdgeOfflineCashShiftLifecycleCapabilityLeaseResponseV2(
        int contractVersion,
        HybridEdgeOfflineCapabilityLeaseResponseV2 lease,
        EdgeBundleEnvelopeV1 cashShiftLifecycleSnapshot)
    {
        // Only version 2 is accepted; any other value throws before the other arguments are
        // examined.
        if (contractVersion != CurrentContractVersion)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The offline cash-shift lifecycle response version is invalid.");
        }

        Lease = lease ??
            throw new ArgumentNullException(nameof(lease));
        CashShiftLifecycleSnapshot = cashShiftLifecycleSnapshot ??
            throw new ArgumentNullException(nameof(cashShiftLifecycleSnapshot));
        // Runs after both null checks, so the validation can dereference Lease and the snapshot;
        // ContractVersion is assigned only once the pair has passed.
        ValidateSnapshotBinding(
            Lease,
            CashShiftLifecycleSnapshot);
        ContractVersion = contractVersion;
    }

    public int ContractVersion { get; }

    public HybridEdgeOfflineCapabilityLeaseResponseV2 Lease { get; }

    public EdgeBundleEnvelopeV1 CashShiftLifecycleSnapshot { get; }

    public override string ToString()
    {
        return "HybridEdgeOfflineCashShiftLifecycleCapabilityLeaseResponseV2 { " +
            "Lease = [REDACTED], CashShiftLifecycleSnapshot = [REDACTED] }";
    }

    private static void ValidateSnapshotBinding(
        HybridEdgeOfflineCapabilityLeaseResponseV2 lease,
        EdgeBundleEnvelopeV1 snapshot)
    {
        var scope = lease.Scope;
        // Manifest fields are checked before the payload is decoded, so a snapshot with another
        // bundle type, business, branch, user scope or role version is rejected without parsing;
        // the bundle type must match exactly, case included.
        if (!string.Equals(
                snapshot.Manifest.BundleType,
                "pos-cash-shift-lifecycle-snapshot-v1",
                StringComparison.Ordinal) ||
            snapshot.Manifest.BusinessId != scope.BusinessId ||
            snapshot.Manifest.BranchId != scope.BranchId ||
            !string.Equals(
                snapshot.Manifest.UserScopeSha256,
                scope.UserScopeSha256,
                StringComparison.Ordinal) ||
            snapshot.Manifest.RoleVersion != scope.RoleVersion)
        {
            throw new ArgumentException(
                "The cash-shift lifecycle snapshot manifest does not match the lease.",
                nameof(snapshot));
        }

        // The payload validator receives the lease's business id, user scope hash and role
        // version; the remaining scope and authority fields are compared below.
        var payload = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
            snapshot.DecodeCanonicalPayloadUtf8(),
            scope.BusinessId,
            scope.UserScopeSha256,
            scope.RoleVersion);
        // Guid fields are rendered with format D, which is lowercase and hyphenated without
        // braces, so the payload strings must be in exactly that form to match. The permission
        // list must hold exactly one entry, and because || short-circuits, an empty list fails on
        // the Length test before [0] is read. A revoked authority fails even when every other
        // field matches, and the three timestamps must denote the same instants.
        if (!string.Equals(
                payload.Scope.NodeId,
                scope.NodeId,
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Scope.LocalDeviceId,
                scope.LocalDeviceId,
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Scope.CloudBridgeDeviceId,
                scope.CloudBridgeDeviceId.ToString("D"),
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Scope.BridgeTokenId,
                scope.BridgeTokenId.ToString("D"),
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Scope.UserId,
                scope.UserId.ToString("D"),
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Authority.LeaseId,
                scope.LeaseId.ToString("D"),
                StringComparison.Ordinal) ||
            payload.Authority.FencingEpoch != scope.FencingEpoch ||
            payload.Authority.IsRevoked ||
            scope.RequiredUserPermissions.Length != 1 ||
            !string.Equals(
                payload.Authority.RequiredPermission,
                scope.RequiredUserPermissions[0],
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Authority.Capability,
                scope.Capability,
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Authority.CommandType,
                scope.CommandType,
                StringComparison.Ordinal) ||
            !string.Equals(
                payload.Authority.EngineVersion,
                scope.EngineVersion,
                StringComparison.Ordinal) ||
            payload.Authority.IssuedAtUtc != scope.IssuedAtUtc ||
            payload.Authority.NotBeforeUtc != scope.NotBeforeUtc ||
            payload.Authority.ExpiresAtUtc != scope.ExpiresAtUtc)
        {
            throw new ArgumentException(
                "The cash-shift lifecycle snapshot payload does not match the lease.",
                nameof(snapshot));
        }
    }
}
