/*
 * Builds an immutable offline capability lease scope. Its scope key, capability, permission and
 * engine version must match a command descriptor from HybridEdgePosCommandRegistryV2, and its
 * identity and time window must agree with a parent branch authority. The constructor looks up the
 * descriptor, resolves the required user permissions and hashes them, then checks identity and
 * time before it assigns any property. The two FromDescriptor factories copy the contract fields
 * from a descriptor. The first requires the exact registered instance and checks identity and time
 * before it calls the constructor, which checks them again. The second accepts only the quantity
 * command and passes on the permissions and digest from the quantity binding.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The only cloud-minted capability lease scope accepted by a device-owned
/// local durable writer. Every descriptor field is validated against the command registry.
/// </summary>
public sealed record HybridEdgeOfflineCapabilityLeaseScopeV2
{
    /// <summary>
    /// Every check runs before the first property is set, so bad input throws and no partial
    /// instance escapes. Descriptor and permission-evidence mismatches throw InvalidDataException,
    /// while identity and time problems throw ArgumentException or ArgumentOutOfRangeException.
    /// </summary>
    public HybridEdgeOfflineCapabilityLeaseScopeV2(
        string scopeKey,
        string capability,
        string permission,
        string commandType,
        int commandContractVersion,
        Guid leaseId,
        long fencingEpoch,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion,
        string engineVersion,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parentBranchAuthority,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<string> requiredUserPermissions = default,
        string? requiredUserPermissionsSha256 = null)
    {
        // The registry lookup uses only commandType, commandContractVersion and engineVersion. The
        // other three strings are then compared ordinally against the descriptor it returns.
        var descriptor = ValidateDescriptorBinding(
            scopeKey,
            capability,
            permission,
            commandType,
            commandContractVersion,
            engineVersion);
        // A default (uninitialized) array means the caller supplied no permissions, so the
        // descriptor's default set is used before the exact-match check.
        var resolvedRequiredPermissions =
            ResolveRequiredUserPermissions(descriptor, requiredUserPermissions);
        // The stored digest is always this computed value, never the caller's string, so the
        // digest property always describes the stored permission list.
        var permissionDigest = HybridEdgeRequiredUserPermissionsV2.ComputeSha256(
            resolvedRequiredPermissions);
        // A null digest skips the comparison. The comparison is ordinal, so a hex string that
        // differs only in letter case is rejected.
        if (requiredUserPermissionsSha256 is not null &&
            !string.Equals(requiredUserPermissionsSha256, permissionDigest, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The offline capability lease permission evidence is invalid.");
        }

        // Identity is checked before time because ValidateIdentity throws on a null parent
        // authority, and ValidateTime then reads the parent's ExpiresAtUtc.
        ValidateIdentity(
            leaseId,
            fencingEpoch,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            parentPrincipalLeaseId,
            parentBranchAuthority);
        ValidateTime(
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            descriptor.MaximumLeaseLifetime,
            parentBranchAuthority);

        ScopeKey = scopeKey;
        Capability = capability;
        Permission = permission;
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        LeaseId = leaseId;
        FencingEpoch = fencingEpoch;
        BusinessId = businessId;
        BranchId = branchId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        BridgeTokenId = bridgeTokenId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        EngineVersion = engineVersion;
        ParentPrincipalLeaseId = parentPrincipalLeaseId;
        ParentBranchAuthority = parentBranchAuthority;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        RequiredUserPermissions = resolvedRequiredPermissions;
        RequiredUserPermissionsSha256 = permissionDigest;
    }

    public string ScopeKey { get; }
    public string Capability { get; }
    public string Permission { get; }
    public string CommandType { get; }
    public int CommandContractVersion { get; }
    public Guid LeaseId { get; }
    public long FencingEpoch { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public string LocalDeviceId { get; }
    public Guid CloudBridgeDeviceId { get; }
    public Guid BridgeTokenId { get; }
    public Guid UserId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public string EngineVersion { get; }
    public Guid ParentPrincipalLeaseId { get; }
    public HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset NotBeforeUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public ImmutableArray<string> RequiredUserPermissions { get; }
    public string RequiredUserPermissionsSha256 { get; }

    /// <summary>
    /// RequireRegisteredDescriptor throws on a null descriptor before any of its fields are read.
    /// This overload passes the default permissions and no digest, so the constructor's digest
    /// comparison is skipped.
    /// </summary>
    public static HybridEdgeOfflineCapabilityLeaseScopeV2 FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        Guid leaseId,
        long fencingEpoch,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parentBranchAuthority,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        RequireRegisteredDescriptor(descriptor);
        ValidateIdentity(
            leaseId,
            fencingEpoch,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            parentPrincipalLeaseId,
            parentBranchAuthority);
        ValidateTime(
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            descriptor.MaximumLeaseLifetime,
            parentBranchAuthority);

        return new HybridEdgeOfflineCapabilityLeaseScopeV2(
            descriptor.OfflineLeaseScopeKey,
            descriptor.RequiredCapability,
            descriptor.RequiredLeasePermission,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            leaseId,
            fencingEpoch,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            descriptor.EngineVersion,
            parentPrincipalLeaseId,
            parentBranchAuthority,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            DefaultRequiredUserPermissions(descriptor));
    }

    /// <summary>
    /// The descriptor only has to carry the quantity command type here. Registration is then
    /// checked by the constructor's field-based registry lookup, not by instance identity. The
    /// binding's digest must equal the one computed from its permission list, or the constructor
    /// throws.
    /// </summary>
    public static HybridEdgeOfflineCapabilityLeaseScopeV2 FromDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeOrderItemQuantityLeaseBindingV2 quantityBinding,
        Guid leaseId,
        long fencingEpoch,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parentBranchAuthority,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(quantityBinding);
        if (!string.Equals(
            descriptor.CommandType,
            "order.item-quantity-updated",
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "A quantity lease binding requires the quantity descriptor.");
        }

        return new HybridEdgeOfflineCapabilityLeaseScopeV2(
            descriptor.OfflineLeaseScopeKey,
            descriptor.RequiredCapability,
            descriptor.RequiredLeasePermission,
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            leaseId,
            fencingEpoch,
            businessId,
            branchId,
            nodeId,
            localDeviceId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            userId,
            userScopeSha256,
            roleVersion,
            descriptor.EngineVersion,
            parentPrincipalLeaseId,
            parentBranchAuthority,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            quantityBinding.RequiredUserPermissions,
            quantityBinding.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Replaces the record's generated ToString, so printing or logging a lease shows fixed labels
    /// and no lease, user, device or time values.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOfflineCapabilityLeaseScopeV2)} " +
            "{ Authorization = [REDACTED], Lease = [REDACTED], Binding = [REDACTED] }";

    /// <summary>
    /// ReferenceEquals requires the same instance the registry holds, so a separately built
    /// descriptor with identical values is still rejected.
    /// </summary>
    private static void RequireRegisteredDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (!ReferenceEquals(
            HybridEdgePosCommandRegistryV2.Require(
                descriptor.CommandType,
                descriptor.CommandContractVersion,
                descriptor.EngineVersion),
            descriptor))
        {
            throw new InvalidDataException(
                "The offline capability lease descriptor is not the exact registered descriptor.");
        }

        // Each of the three descriptor strings copied into the lease is held to at most 128
        // characters by the shared transport guard.
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            descriptor.OfflineLeaseScopeKey,
            maximumLength: 128,
            "OfflineLeaseScopeKey");
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            descriptor.RequiredCapability,
            maximumLength: 128,
            "RequiredCapability");
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            descriptor.RequiredLeasePermission,
            maximumLength: 128,
            "RequiredLeasePermission");
        // If the lease permission equaled the current-user permission, holding one would also mean
        // holding the other, so the two must differ.
        if (string.Equals(
            descriptor.RequiredLeasePermission,
            descriptor.RequiredPermission,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Current-user and offline-lease permissions must be distinct.");
        }
    }

    /// <summary>
    /// Looks up the descriptor and requires the caller's strings to match it exactly. The last
    /// condition rejects a permission equal to the current-user permission even when the descriptor
    /// lists it as the lease permission too.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 ValidateDescriptorBinding(
        string scopeKey,
        string capability,
        string permission,
        string commandType,
        int commandContractVersion,
        string engineVersion)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType,
            commandContractVersion,
            engineVersion);
        if (!string.Equals(scopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal) ||
            !string.Equals(capability, descriptor.RequiredCapability, StringComparison.Ordinal) ||
            !string.Equals(permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal) ||
            string.Equals(permission, descriptor.RequiredPermission, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The offline capability lease scope does not match its registered descriptor.");
        }
        return descriptor;
    }

    /// <summary>
    /// IsDefault separates "no permissions given" from an explicitly supplied list; an empty but
    /// initialized array is passed on unchanged to RequireExact.
    /// </summary>
    private static ImmutableArray<string> ResolveRequiredUserPermissions(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ImmutableArray<string> requiredUserPermissions)
        => HybridEdgeRequiredUserPermissionsV2.RequireExact(
            descriptor,
            requiredUserPermissions.IsDefault
                ? DefaultRequiredUserPermissions(descriptor)
                : requiredUserPermissions,
            false);

    /// <summary>
    /// Commands other than the quantity update default to a one-element array holding the
    /// descriptor's current-user permission. AsImmutableArray wraps that new array without copying
    /// it.
    /// </summary>
    private static ImmutableArray<string> DefaultRequiredUserPermissions(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (!string.Equals(
            descriptor.CommandType,
            "order.item-quantity-updated",
            StringComparison.Ordinal))
        {
            return ImmutableCollectionsMarshal.AsImmutableArray(new[] { descriptor.RequiredPermission });
        }

        // A quantity lease defaults to the mixed-direction permission envelope.
        return HybridEdgeOrderItemQuantityLeaseBindingV2.Require(
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed).RequiredUserPermissions;
    }

    /// <summary>
    /// Groups the structural checks shared by the constructor and the first factory, so identity
    /// errors surface before any time check.
    /// </summary>
    private static void ValidateIdentity(
        Guid leaseId,
        long fencingEpoch,
        int businessId,
        int? branchId,
        string nodeId,
        string localDeviceId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string userScopeSha256,
        int roleVersion,
        Guid parentPrincipalLeaseId,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parentBranchAuthority)
    {
        ArgumentNullException.ThrowIfNull(parentBranchAuthority);
        // Guid.Empty in any of the five identifiers fails.
        if (leaseId == Guid.Empty ||
            cloudBridgeDeviceId == Guid.Empty ||
            bridgeTokenId == Guid.Empty ||
            userId == Guid.Empty ||
            parentPrincipalLeaseId == Guid.Empty)
        {
            throw new ArgumentException("The offline capability lease identity is invalid.");
        }
        // A nullable comparison means a lease with no branch needs a parent with no branch. For
        // example, a parent BranchId of 7 and a child BranchId of null do not match and throw.
        if (parentBranchAuthority.BusinessId != businessId ||
            parentBranchAuthority.BranchId != branchId)
        {
            throw new ArgumentException(
                "The child capability does not match its parent branch authority.",
                nameof(parentBranchAuthority));
        }
        // The valid epoch range is 1 to long.MaxValue - 1, so epoch + 1 cannot overflow. Business
        // id and role version must each be at least 1.
        if (fencingEpoch <= 0 || fencingEpoch == long.MaxValue || businessId <= 0 || roleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(fencingEpoch),
                "Offline capability lease counters must be within the supported monotonic range.");
        }
        // A null branchId does not match the relational pattern, so it passes. Only 0 or negative
        // values throw here.
        if (branchId is <= 0)
        {
            throw new ArgumentException(
                "The Hybrid Edge V2 branch scope is invalid.",
                nameof(branchId));
        }
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(nodeId, 128, nameof(nodeId));
        HybridEdgeCommandTransportGuardV1.ValidateDeviceId(localDeviceId, nameof(localDeviceId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(userScopeSha256, nameof(userScopeSha256));
    }

    /// <summary>
    /// The lease must start exactly at issue, end strictly after it, and last no longer than the
    /// descriptor's maximum lifetime. All three times must carry a zero offset. For example, with
    /// an 8-hour maximum and issue at 10:00Z, an expiry of 18:00Z passes and 18:00:01Z fails.
    /// </summary>
    private static void ValidateTime(
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        TimeSpan maximumLifetime,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 parent)
    {
        // A default issue time is rejected; the parent expiry must also be set and carry a zero
        // offset before AllowsChildExpiry decides whether this child's expiry is permitted under
        // the parent.
        if (issuedAtUtc == default ||
            issuedAtUtc.Offset != TimeSpan.Zero ||
            notBeforeUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            notBeforeUtc != issuedAtUtc ||
            expiresAtUtc <= notBeforeUtc ||
            (expiresAtUtc - notBeforeUtc) > maximumLifetime ||
            parent.ExpiresAtUtc == default ||
            parent.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            !HybridEdgeDurableWriterLifetimeV1.AllowsChildExpiry(
                parent,
                expiresAtUtc))
        {
            throw new ArgumentException("The offline capability lease time window is invalid.");
        }
    }
}
