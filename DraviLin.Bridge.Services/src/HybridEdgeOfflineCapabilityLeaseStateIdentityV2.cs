/*
 * Builds the identity under which an offline capability lease is stored: scope, capability,
 * permission and command contract from a registered POS command descriptor, plus the business,
 * branch, node, device, bridge-token and user authority and the exact required user permissions
 * with their SHA-256. Every factory checks the descriptor is registered before building, then
 * validates the finished record before returning it. The quantity-binding overload unwraps the
 * binding's permissions and delegates to the explicit-permissions overload. ToString hides all
 * field values.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Record equality compares ImmutableArray by its underlying array instance, not its contents,
/// while RequiredUserPermissionsSha256 compares as a string value.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseStateIdentityV2(
    string ScopeKey,
    string Capability,
    string Permission,
    string EngineVersion,
    string CommandType,
    int CommandContractVersion,
    int BusinessId,
    int? BranchId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudDeviceId,
    Guid BridgeTokenId,
    Guid UserId,
    string UserScopeSha256,
    int RoleVersion,
    ImmutableArray<string> RequiredUserPermissions,
    string RequiredUserPermissionsSha256)
{
    /// <summary>
    /// Passes a default permissions array with allowDescriptorDefault set to true, so RequireExact
    /// settles the permission list from the descriptor.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion)
    {
        // The registration check runs before any descriptor property is read or any permission is
        // resolved.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.RequireRegisteredDescriptor(descriptor);

        // This convenience path deliberately carries no quantity binding.
        ImmutableArray<string> requiredUserPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            default,
            allowDescriptorDefault: true);

        // The digest is computed from the same array that is stored, so the two permission fields
        // stay consistent.
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity = new(
            descriptor.OfflineLeaseScopeKey,
            descriptor.RequiredCapability,
            descriptor.RequiredLeasePermission,
            descriptor.EngineVersion,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            requiredUserPermissions,
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions));
        // Validation runs on the fully built record, so field combinations are checked together
        // before the caller gets the identity.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);

        return identity;
    }

    /// <summary>
    /// Takes required permissions from the quantity binding rather than from the caller.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2 quantityBinding,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion)
    {
        // Checked here because the binding's property is read before the delegated overload runs.
        ArgumentNullException.ThrowIfNull(quantityBinding);

        // Delegating keeps the same registration check, exact-permission rule and identity
        // validation as the explicit-permissions overload.
        return FromDescriptor(
            descriptor,
            quantityBinding.RequiredUserPermissions,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion);
    }

    internal static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ImmutableArray<string> requiredUserPermissions,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion)
    {
        HybridEdgeOfflineCapabilityLeaseStateContractV2.RequireRegisteredDescriptor(descriptor);

        // With allowDescriptorDefault false, the caller-supplied list is not replaced by a
        // descriptor default.
        ImmutableArray<string> exactPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            requiredUserPermissions,
            allowDescriptorDefault: false);
        // Stores exactPermissions as returned by RequireExact, not the raw argument.
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity = new(
            descriptor.OfflineLeaseScopeKey,
            descriptor.RequiredCapability,
            descriptor.RequiredLeasePermission,
            descriptor.EngineVersion,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            exactPermissions,
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(exactPermissions));
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);

        return identity;
    }

    /// <summary>
    /// Returns a fixed text so logging or string formatting never exposes authority or binding
    /// values.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeOfflineCapabilityLeaseStateIdentityV2 { Authority = [REDACTED], Binding = [REDACTED] }";
}
