/*
 * Converts a local node device lease into an offline user authentication binding: a
 * principal/device key, a role version, an ordered permission list and a validity window.
 * TryResolveLocalCurrentPayment hands leases that carry a managed LAN session binding to
 * TryResolve, and applies stricter exact-format checks to all other leases. TryResolve handles
 * both managed and ordinary leases. Both entry points compare the lease's business and node with
 * the configuration service's current realtime binding. They also require a canonical permission
 * list. When a check fails, the method returns false and leaves the binding null.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Result of a successful resolution; IsManagedLanSession is true only when TryResolve produced it
/// from a managed LAN session binding.
/// </summary>
internal sealed record HybridEdgeOfflineUserAuthenticationBindingV1(
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 Key,
    int RoleVersion,
    ImmutableArray<string> GrantedPermissions,
    DateTimeOffset LeaseIssuedAtUtc,
    DateTimeOffset ValidUntilUtc,
    bool IsManagedLanSession = false);

internal static class HybridEdgeOfflineUserAuthenticationBinding
{
    internal static bool TryResolveLocalCurrentPayment(
        ConfigurationService configurationService,
        LocalNodeDeviceLeaseValidationResult? lease,
        DateTimeOffset nowUtc,
        out HybridEdgeOfflineUserAuthenticationBindingV1? binding)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        binding = null;

        // Rejects an unset clock and any non-UTC offset; a reading of the correct instant
        // expressed at +02:00 still fails.
        if (nowUtc == default || nowUtc.Offset != TimeSpan.Zero)
        {
            return false;
        }

        // The managed path requires every principal lease field to be null and the session id to
        // be present and non-empty; validation then continues in TryResolve.
        if (lease?.ManagedLanSessionBinding is not null)
        {
            if (lease is not
                {
                    IsValid: true,
                    PrincipalLeaseToken: null,
                    PrincipalLeaseExpiresAtUtc: null,
                    PrincipalLeaseDenyReason: null,
                    ManagedLanSessionId: { } sessionId,
                } validManaged
                || sessionId == Guid.Empty)
            {
                return false;
            }

            return TryResolve(
                configurationService,
                validManaged,
                nowUtc,
                out binding);
        }

        // For leases without a managed binding, issued <= now < expires must hold. Identifiers
        // must already be in normalized form: a device id that normalization would change is
        // rejected. An upper-case GUID parses, but it fails the round trip against the lower-case
        // "D" format. An empty permission list is also rejected here.
        if (lease is not
            {
                IsValid: true,
                DenyReason: null,
                ManagedLanSessionBinding: null,
                ManagedLanSessionId: null,
                BusinessId: > 0,
                RoleVersion: > 0,
                NodeId: { } nodeIdentity,
                DeviceId: { } deviceIdentity,
                UserId: { } userIdentity,
                LeaseIssuedAtUtc: { } leaseIssuedAtUtc,
                LeaseExpiresAtUtc: { } compatibilityLeaseExpiresAtUtc,
            } compatibilityLease
            || leaseIssuedAtUtc == default
            || leaseIssuedAtUtc.Offset != TimeSpan.Zero
            || compatibilityLeaseExpiresAtUtc == default
            || compatibilityLeaseExpiresAtUtc.Offset != TimeSpan.Zero
            || leaseIssuedAtUtc > nowUtc
            || compatibilityLeaseExpiresAtUtc <= nowUtc
            || leaseIssuedAtUtc >= compatibilityLeaseExpiresAtUtc
            || !TryNormalizeIdentity(nodeIdentity, 128, out var nodeId)
            || !HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                deviceIdentity,
                out var clientDeviceId)
            || !string.Equals(deviceIdentity, clientDeviceId, StringComparison.Ordinal)
            || !Guid.TryParseExact(userIdentity, "D", out var principal)
            || principal == Guid.Empty
            || !string.Equals(userIdentity, principal.ToString("D"), StringComparison.Ordinal)
            || !LocalNodeRoleSnapshotIntegrity.TryValidate(
                compatibilityLease.RoleSnapshotJson,
                compatibilityLease.PermissionsHash,
                compatibilityLease.BusinessId,
                userIdentity,
                compatibilityLease.RoleVersion,
                out var compatibilityRoleSnapshot)
            || !TryReadPermissions(compatibilityRoleSnapshot, out var compatibilityPermissions)
            || compatibilityPermissions.IsDefaultOrEmpty
            || !ArePermissionsCanonical(compatibilityPermissions))
        {
            return false;
        }

        // A lease issued for another business or node than the one currently configured is
        // refused, even if it is otherwise valid.
        var currentBinding = configurationService.GetRealtimeConfigurationBinding();
        if (currentBinding.BusinessId != compatibilityLease.BusinessId
            || !string.Equals(currentBinding.NodeId, nodeId, StringComparison.Ordinal))
        {
            return false;
        }

        binding = new HybridEdgeOfflineUserAuthenticationBindingV1(
            new HybridEdgeOfflineUserPrincipalDeviceKeyV1(
                compatibilityLease.BusinessId!.Value,
                nodeId,
                clientDeviceId,
                principal.ToString("D")),
            compatibilityLease.RoleVersion!.Value,
            compatibilityPermissions,
            leaseIssuedAtUtc,
            compatibilityLeaseExpiresAtUtc,
            IsManagedLanSession: false);
        return true;
    }

    /// <summary>
    /// Ordinary leases need only issued &lt;= now, while managed leases defer to the client clock
    /// policy on the issued/expiry pair. Guid.TryParse accepts any GUID format here, but the key
    /// always stores the "D" form.
    /// </summary>
    internal static bool TryResolve(
        ConfigurationService configurationService,
        LocalNodeDeviceLeaseValidationResult? lease,
        DateTimeOffset nowUtc,
        out HybridEdgeOfflineUserAuthenticationBindingV1? binding)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        binding = null;

        if (lease is not
            {
                IsValid: true,
                PrincipalLeaseDenyReason: null,
                BusinessId: > 0,
                NodeId: { } nodeIdentity,
                DeviceId: { } deviceIdentity,
                UserId: { } userIdentity,
                RoleVersion: > 0,
                LeaseIssuedAtUtc: { } leaseIssuedAtUtc,
                LeaseExpiresAtUtc: { } leaseExpiresAtUtc,
            }
            || (lease.ManagedLanSessionBinding is null
                ? leaseIssuedAtUtc > nowUtc
                : !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(
                    leaseIssuedAtUtc,
                    leaseExpiresAtUtc,
                    nowUtc))
            || leaseExpiresAtUtc <= nowUtc
            || !TryNormalizeIdentity(nodeIdentity, 128, out var nodeId)
            || !TryNormalizeIdentity(deviceIdentity, 128, out var clientDeviceId)
            || !Guid.TryParse(userIdentity, out var principal)
            || principal == Guid.Empty)
        {
            return false;
        }

        var currentBinding = configurationService.GetRealtimeConfigurationBinding();
        if (currentBinding.BusinessId != lease.BusinessId
            || !string.Equals(currentBinding.NodeId, nodeId, StringComparison.Ordinal))
        {
            return false;
        }

        var leaseIssuedAt = leaseIssuedAtUtc;
        var leaseExpiresAt = leaseExpiresAtUtc;
        ImmutableArray<string> permissions;
        var managedSessionBinding = lease.ManagedLanSessionBinding;
        // Each field of the managed binding must match the lease. Two exceptions are allowed only
        // for a durable fencing epoch: the lease may outlive the session, and the session itself
        // may be past its own expiry.
        if (managedSessionBinding is not null)
        {
            // The signed connection proof is the authority, not the mutable
            // principal token.
            if (managedSessionBinding.BusinessId != lease.BusinessId
                || managedSessionBinding.UserId != principal
                || managedSessionBinding.RoleVersion != lease.RoleVersion
                || !string.Equals(managedSessionBinding.NodeId, nodeId, StringComparison.Ordinal)
                || !string.Equals(
                    managedSessionBinding.ClientDeviceId,
                    clientDeviceId,
                    StringComparison.Ordinal)
                || managedSessionBinding.IssuedAtUtc != leaseIssuedAt
                || (leaseExpiresAt > managedSessionBinding.ExpiresAtUtc
                    && !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(
                        managedSessionBinding.FencingEpoch))
                || !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(
                    managedSessionBinding,
                    nowUtc)
                || (managedSessionBinding.ExpiresAtUtc <= nowUtc
                    && !HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(
                        managedSessionBinding.FencingEpoch)))
            {
                return false;
            }

            // Permissions come straight from the session binding and are checked for canonical
            // form only at the shared check below.
            permissions = managedSessionBinding.Permissions;
        }
        else
        {
            // The ordinary path needs a principal lease expiry. It also needs a role snapshot that
            // passes the integrity check against the hash, business, user, and role version, and
            // that yields a readable permissions array.
            if (lease.PrincipalLeaseExpiresAtUtc is null
                || !LocalNodeRoleSnapshotIntegrity.TryValidate(
                    lease.RoleSnapshotJson,
                    lease.PermissionsHash,
                    lease.BusinessId,
                    principal.ToString("D"),
                    lease.RoleVersion,
                    out var roleSnapshot)
                || !TryReadPermissions(roleSnapshot, out permissions))
            {
                return false;
            }
        }

        // On this path an empty permission list passes, because ArePermissionsCanonical accepts
        // zero entries.
        if (leaseExpiresAt <= nowUtc || !ArePermissionsCanonical(permissions))
        {
            return false;
        }

        // The final argument marks whether the binding came from a managed LAN session.
        binding = new HybridEdgeOfflineUserAuthenticationBindingV1(
            new HybridEdgeOfflineUserPrincipalDeviceKeyV1(
                lease.BusinessId!.Value, nodeId, clientDeviceId, principal.ToString("D")),
            lease.RoleVersion!.Value,
            permissions,
            leaseIssuedAt,
            leaseExpiresAt,
            managedSessionBinding is not null);
        return true;
    }

    /// <summary>
    /// Succeeds only if the snapshot has a "permissions" array whose every element is a JSON
    /// string; a single number, object or null element fails the whole read. Order is preserved, so
    /// sorting is checked later and not applied here.
    /// </summary>
    private static bool TryReadPermissions(
        JsonObject snapshot,
        out ImmutableArray<string> permissions)
    {
        permissions = ImmutableArray<string>.Empty;
        if (snapshot?["permissions"] is not JsonArray permissionArray)
        {
            return false;
        }

        // The capacity equals the element count, which MoveToImmutable requires once every element
        // has been added.
        var builder = ImmutableArray.CreateBuilder<string>(permissionArray.Count);
        foreach (var node in permissionArray)
        {
            if (node is not JsonValue value || !value.TryGetValue(out string? permission))
            {
                return false;
            }

            builder.Add(permission);
        }

        permissions = builder.MoveToImmutable();
        return true;
    }

    /// <summary>
    /// Accepts only values that are already trimmed, 1 to maximumLength characters, and free of
    /// control characters. For example " node1" trims to "node1", differs from the input, and
    /// fails. Null becomes empty and fails.
    /// </summary>
    private static bool TryNormalizeIdentity(string? value, int maximumLength, out string normalized)
    {
        normalized = value?.Trim() ?? string.Empty;
        return normalized.Length is > 0 and var length
            && length <= maximumLength
            && !normalized.Any(char.IsControl)
            && string.Equals(normalized, value, StringComparison.Ordinal);
    }

    /// <summary>
    /// A list is canonical when it has at most 256 entries and every entry is non-blank, at most
    /// 256 characters long, free of control characters, and without surrounding whitespace. The
    /// entries must also rise in strict ordinal order.
    /// </summary>
    private static bool ArePermissionsCanonical(ImmutableArray<string> permissions)
    {
        if (permissions.IsDefault || permissions.Length > 256)
        {
            return false;
        }

        string? previous = null;
        foreach (var permission in permissions)
        {
            // The strict ordinal comparison also rules out duplicates: ["a","b"] passes, but
            // ["b","a"] and ["a","a"] fail.
            if (string.IsNullOrWhiteSpace(permission)
                || permission.Length > 256
                || permission.Any(char.IsControl)
                || !string.Equals(permission, permission.Trim(), StringComparison.Ordinal)
                || previous is not null && string.CompareOrdinal(previous, permission) >= 0)
            {
                return false;
            }

            previous = permission;
        }

        return true;
    }
}

/// <summary>
/// Pairs an operational access state with the lease that produced it, when there is one.
/// </summary>
internal sealed record HybridEdgeOfflineUserOperationalAuthorizationV1(
    HybridEdgeOfflineUserOperationalAccessStateV1 State,
    LocalNodeDeviceLeaseValidationResult? EffectiveLease = null);

/// <summary>
/// Links an actor key and role version to an approving user's id and role version, with its own
/// expiry.
/// </summary>
internal sealed record HybridEdgeOfflineUserSecondApprovalCredentialV1(
    HybridEdgeOfflineUserPrincipalDeviceKeyV1 ActorKey,
    int ActorRoleVersion,
    string ApproverUserId,
    int ApproverRoleVersion,
    DateTimeOffset ValidUntilUtc);
