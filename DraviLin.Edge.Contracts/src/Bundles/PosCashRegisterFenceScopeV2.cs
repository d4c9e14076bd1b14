/*
 * Holds the v2 signing scope for a cash-register fence: business, node, local device, cloud bridge
 * device and token, user, user scope hash and role version, with the branch slot required to be
 * null. The constructor validates each value before storing it, so no instance can have a
 * non-positive business id or role version, or a branch set.
 */
using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Complete v2 scope for signing one local cash effect against a branch-less
/// business epoch and its cloud bridge principal.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashRegisterFenceScopeV2
{
    public PosCashRegisterFenceScopeV2(
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        string cloudBridgeDeviceId,
        string bridgeTokenId,
        string userId,
        string userScopeSha256,
        int roleVersion)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId), "Business scope must be positive.");
        }

        // Null is the only accepted branch value; the nullable slot stays in the record, but
        // BranchId is null on every instance.
        if (branchId is not null)
        {
            throw new ArgumentException(
                "Cash-register fence v2 reserves branch scope as null.",
                nameof(branchId));
        }

        if (roleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");
        }

        BusinessId = businessId;
        BranchId = branchId;
        NodeId = PosSignedPaymentContractGuardV1.ValidateNodeId(nodeId, nameof(nodeId));
        LocalDeviceId = PosSignedPaymentContractGuardV1.ValidateDeviceId(localDeviceId, nameof(localDeviceId));
        // The cloud bridge device and token ids go through the sync-id guard rather than the
        // device-id guard used for LocalDeviceId, so they are checked by the same guard as UserId.
        CloudBridgeDeviceId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            cloudBridgeDeviceId,
            nameof(cloudBridgeDeviceId));
        BridgeTokenId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            bridgeTokenId,
            nameof(bridgeTokenId));
        UserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(userId, nameof(userId));
        UserScopeSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public string LocalDeviceId { get; }
    public string CloudBridgeDeviceId { get; }
    public string BridgeTokenId { get; }
    public string UserId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}
