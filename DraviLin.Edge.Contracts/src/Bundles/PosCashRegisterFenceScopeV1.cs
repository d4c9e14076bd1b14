/*
 * Holds the validated identity scope of a cash-register fence. Business and role version must be
 * positive, the branch must stay null in v1, and the node, device, user and user-scope values are
 * taken from PosSignedPaymentContractGuardV1 checks.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Canonical, payload-free scope of the cash-register fence.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCashRegisterFenceScopeV1
{
    /// <summary>
    /// Every check runs inside this constructor, so a value such as businessId 0 or any non-null
    /// branchId throws and no instance is produced.
    /// </summary>
    public PosCashRegisterFenceScopeV1(
        int businessId,
        int? branchId,
        string nodeId,
        string deviceId,
        string userId,
        string userScopeSha256,
        int roleVersion)
    {
        if (businessId <= 0)
            throw new ArgumentOutOfRangeException(nameof(businessId), "Business scope must be positive.");
        if (branchId.HasValue)
            throw new ArgumentException(
                "Cash-register fence v1 reserves branch scope as null.", nameof(branchId));
        if (roleVersion <= 0)
            throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");

        BusinessId = businessId;
        // Always null at this point, because any value was rejected above.
        BranchId = branchId;
        NodeId = PosSignedPaymentContractGuardV1.ValidateNodeId(nodeId, nameof(nodeId));
        DeviceId = PosSignedPaymentContractGuardV1.ValidateDeviceId(deviceId, nameof(deviceId));
        UserId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(userId, nameof(userId));
        UserScopeSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(
            userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public string DeviceId { get; }
    public string UserId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}
