/*
 * Carries the business, branch, node, device, user and role version that an operational command is
 * attributed to, and checks their ranges and identifier formats.
 */
namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Operational command actor and node binding. Bu tip imza veya authorization doğrulaması yapmaz.
/// </summary>
public sealed record HybridEdgeOperationalActorBinding(
    int BusinessId,
    int? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    int RoleVersion)
{
    internal void Validate()
    {
        // A null BranchId passes because the pattern only matches a present value, while a
        // BranchId of 0 or -3 throws.
        if (BusinessId <= 0 || BranchId is <= 0 || RoleVersion <= 0)
        {
            throw new ArgumentException("The operational actor scope is invalid.");
        }

        HybridEdgePosOrderCommandGuardV1.NormalizeDurableIdentity(NodeId, nameof(NodeId));
        HybridEdgePosOrderCommandGuardV1.NormalizeLocalDeviceId(DeviceId, nameof(DeviceId));
        HybridEdgePosOrderCommandGuardV1.NormalizeStableId(UserId, nameof(UserId));
    }
}
