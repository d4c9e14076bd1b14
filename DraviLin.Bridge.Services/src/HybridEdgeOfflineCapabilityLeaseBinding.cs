/*
 * Holds the identity of an offline capability lease as an immutable record: lease id, fencing
 * epoch, token hash, device and token ids, parent lease, parent branch authority, and the required
 * user permissions with their SHA-256. It can be built three ways: from a validated lease state,
 * from a POS command descriptor whose exact permissions are resolved, or from one literal
 * permission. The last two compute the permission hash themselves and use a shared constant parent
 * authority when none is passed. ToString is overridden so that logging the record shows only the
 * fencing epoch.
 */
using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Equality is member-wise because this is a positional record. RequiredUserPermissions is an
/// ImmutableArray, whose equality compares the underlying array instance. So two bindings with
/// equal permission lists held in separate arrays are not equal.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseBinding(
    string LeaseId,
    long FencingEpoch,
    string CapabilityTokenSha256,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid ParentPrincipalLeaseId,
    HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority,
    ImmutableArray<string> RequiredUserPermissions,
    string RequiredUserPermissionsSha256)
{
    internal static HybridEdgeOfflineCapabilityLeaseBinding FromState(
        HybridEdgeOfflineCapabilityLeaseStateV2 state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The state is validated before any field is read, so an invalid state throws here instead
        // of yielding a binding.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateState(state);
        // LeaseId is formatted in the Guid "D" form (hyphenated 8-4-4-4-12 lowercase hex), while
        // the other factories keep the caller's string as given. The stored permissions hash is
        // copied, not recomputed.
        return new HybridEdgeOfflineCapabilityLeaseBinding(
            state.LeaseId.ToString("D"),
            state.FencingEpoch,
            state.TokenSha256,
            state.CloudBridgeDeviceId,
            state.BridgeTokenId,
            state.ParentPrincipalLeaseId,
            state.ParentBranchAuthority,
            state.RequiredUserPermissions,
            state.RequiredUserPermissionsSha256);
    }

    internal static HybridEdgeOfflineCapabilityLeaseBinding FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        string leaseId,
        long FencingEpoch,
        string capabilityTokenSha256,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parentBranchAuthority = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // The hash below is computed from this same resolved list, so the array and its hash
        // agree.
        var permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            default(ImmutableArray<string>),
            true);
        return new HybridEdgeOfflineCapabilityLeaseBinding(
            leaseId,
            FencingEpoch,
            capabilityTokenSha256,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            parentBranchAuthority ?? CreateUnboundParentAuthority(),
            permissions,
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions));
    }

    internal static HybridEdgeOfflineCapabilityLeaseBinding FromSinglePermission(
        string permission,
        string leaseId,
        long FencingEpoch,
        string capabilityTokenSha256,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parentBranchAuthority = null)
    {
        // Rejects null, empty, whitespace-only and padded values. For example, " orders.read"
        // fails because Trim changes it. Only the permission is checked here; the other arguments
        // pass through unvalidated.
        if (string.IsNullOrWhiteSpace(permission)
            || !string.Equals(permission, permission.Trim(), StringComparison.Ordinal))
            throw new ArgumentException(
                "An exact permission is required.",
                nameof(permission));
        var permissions = ImmutableArray.Create(permission);
        return new HybridEdgeOfflineCapabilityLeaseBinding(
            leaseId,
            FencingEpoch,
            capabilityTokenSha256,
            cloudBridgeDeviceId,
            bridgeTokenId,
            parentPrincipalLeaseId,
            parentBranchAuthority ?? CreateUnboundParentAuthority(),
            permissions,
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions));
    }

    /// <summary>
    /// Builds a new authority from the same constant arguments on each call, so every binding
    /// created without an explicit parent authority carries an equal one.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityParentAuthorityBindingV2 CreateUnboundParentAuthority()
        => new(
            1,
            null,
            new Guid("ffffffff-ffff-ffff-ffff-ffffffffffff"),
            1,
            new string('0', 64),
            2,
            DateTimeOffset.UnixEpoch);

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member. The output looks
    /// like "HybridEdgeOfflineCapabilityLeaseBinding { FencingEpoch = 3, LeaseId = [REDACTED] }".
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOfflineCapabilityLeaseBinding)} {{ " +
           $"{nameof(FencingEpoch)} = {FencingEpoch}, {nameof(LeaseId)} = [REDACTED] }}";
}
