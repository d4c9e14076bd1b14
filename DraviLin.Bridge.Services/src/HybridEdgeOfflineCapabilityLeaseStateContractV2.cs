/*
 * Checks offline capability lease identities, single lease states and protected lease sets against
 * the POS command registry, and throws ArgumentException when any rule fails. Each check first
 * resolves a registered descriptor from command type, contract version and engine version. It then
 * requires the scope, capability, permission and principal fields to match that descriptor
 * exactly, and compares hashes in fixed time. ValidateSet calls ValidateIdentity once and then
 * ValidateState for each lease. ValidateScope reuses ValidateState by wrapping the scope in a
 * state that carries a placeholder token. The private Has/Try/Matches helpers return false rather
 * than throwing, so the public validators decide the error message.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOfflineCapabilityLeaseStateContractV2
{
    /// <summary>
    /// Token size is measured in UTF-8 bytes, not characters, so the cap is 8192 encoded bytes.
    /// </summary>
    internal const int MaximumTokenSizeBytes = 8 * 1024;
    /// <summary>
    /// This limit applies to bounded identity strings and also to any string FixedTimeEquals will
    /// compare; a 64-character SHA-256 hex digest fits under it.
    /// </summary>
    internal const int MaximumBindingLength = 128;
    /// <summary>
    /// The lease lifetime cap takes its value from the branch authority's maximum lifetime.
    /// </summary>
    internal static readonly TimeSpan MaximumLifetime = HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;

    /// <summary>
    /// The descriptor passes only if the registry returns this very instance for its own command
    /// type, contract version and engine version. A separately built descriptor with equal values
    /// is rejected.
    /// </summary>
    internal static void RequireRegisteredDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        HybridEdgePosCommandDescriptorV2 registered;
        try
        {
            registered = HybridEdgePosCommandRegistryV2.Require(
                descriptor.CommandType,
                descriptor.CommandContractVersion,
                descriptor.EngineVersion);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException)
        {
            throw InvalidIdentity(nameof(descriptor));
        }

        // Reference equality is used on purpose: an equal-valued copy that is not the registry's
        // object counts as unregistered.
        if (!ReferenceEquals(registered, descriptor))
            throw InvalidIdentity(nameof(descriptor));
    }

    /// <summary>
    /// The || chain short-circuits, so the descriptor is dereferenced only after
    /// TryResolveDescriptor has succeeded; reordering the checks could dereference a null
    /// descriptor.
    /// </summary>
    internal static void ValidateIdentity(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (!TryResolveDescriptor(
                identity.CommandType,
                identity.CommandContractVersion,
                identity.EngineVersion,
                out var descriptor) ||
            !MatchesDescriptor(
                identity.ScopeKey,
                identity.Capability,
                identity.Permission,
                identity.EngineVersion,
                identity.CommandType,
                identity.CommandContractVersion,
                descriptor!) ||
            !HasValidPrincipalBinding(
                identity.BusinessId,
                identity.BranchId,
                identity.NodeId,
                identity.LocalDeviceId,
                identity.CloudDeviceId,
                identity.BridgeTokenId,
                identity.UserId,
                identity.UserScopeSha256,
                identity.RoleVersion) ||
            !HasValidRequiredUserPermissionEvidence(
                descriptor!,
                identity.RequiredUserPermissions,
                identity.RequiredUserPermissionsSha256))
        {
            throw InvalidIdentity(nameof(identity));
        }
    }

    /// <summary>
    /// On top of the identity checks, this adds parent and lifetime rules. Both lease ids must be
    /// non-empty, the parent branch authority must be contract version 2 for the same business and
    /// branch, and the three timestamps must be strict UTC with issue equal to not-before. The
    /// lifetime must be positive, must not exceed the descriptor's limit and must be allowed by the
    /// parent authority. Example: issued 10:00, expiring 10:30, with a one-hour descriptor limit,
    /// passes; expiring 11:30 fails.
    /// </summary>
    internal static void ValidateState(
        HybridEdgeOfflineCapabilityLeaseStateV2 state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!TryResolveDescriptor(
                state.CommandType,
                state.CommandContractVersion,
                state.EngineVersion,
                out var descriptor) ||
            !MatchesDescriptor(
                state.ScopeKey,
                state.Capability,
                state.Permission,
                state.EngineVersion,
                state.CommandType,
                state.CommandContractVersion,
                descriptor!) ||
            !HasValidPrincipalBinding(
                state.BusinessId,
                state.BranchId,
                state.NodeId,
                state.LocalDeviceId,
                state.CloudBridgeDeviceId,
                state.BridgeTokenId,
                state.UserId,
                state.UserScopeSha256,
                state.RoleVersion) ||
            state.ParentPrincipalLeaseId == Guid.Empty ||
            state.ParentBranchAuthority is null ||
            state.ParentBranchAuthority.BusinessId != state.BusinessId ||
            state.ParentBranchAuthority.BranchId != state.BranchId ||
            state.ParentBranchAuthority.AuthorityContractVersion != 2 ||
            state.LeaseId == Guid.Empty ||
            !IsValidMonotonicCounter(state.FencingEpoch) ||
            !IsStrictUtc(state.IssuedAtUtc) ||
            !IsStrictUtc(state.NotBeforeUtc) ||
            !IsStrictUtc(state.ExpiresAtUtc) ||
            state.IssuedAtUtc != state.NotBeforeUtc ||
            state.ExpiresAtUtc <= state.NotBeforeUtc ||
            !HybridEdgeDurableWriterLifetimeV1.AllowsChildExpiry(
                state.ParentBranchAuthority,
                state.ExpiresAtUtc) ||
            state.ExpiresAtUtc - state.IssuedAtUtc > descriptor!.MaximumLeaseLifetime ||
            !IsValidOpaqueToken(state.Token) ||
            !IsLowercaseSha256(state.TokenSha256) ||
            !FixedTimeEquals(state.TokenSha256, ComputeTokenSha256(state.Token)) ||
            !HasValidRequiredUserPermissionEvidence(
                descriptor!,
                state.RequiredUserPermissions,
                state.RequiredUserPermissionsSha256))
        {
            // Every failed rule gives the same message, so the exception does not say which field
            // was wrong.
            throw new ArgumentException(
                "The V2 offline capability lease state is invalid.",
                nameof(state));
        }
    }

    /// <summary>
    /// A protected set is valid only if every lease passes ValidateState and matches the given
    /// identity, and lease ids and fencing epochs are each unique. The active lease id and epoch
    /// must also point to exactly one lease, and that lease must hold the highest epoch.
    /// </summary>
    internal static void ValidateSet(
        HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        int maximumLeaseCount)
    {
        ArgumentNullException.ThrowIfNull(stateSet);
        ValidateIdentity(identity);
        // A default or empty lease array is rejected here, before enumeration, and a non-positive
        // maximum rejects every set.
        if (maximumLeaseCount <= 0 ||
            stateSet.ActiveLeaseId == Guid.Empty ||
            !IsValidMonotonicCounter(stateSet.ActiveFencingEpoch) ||
            stateSet.Leases.IsDefaultOrEmpty ||
            stateSet.Leases.Length > maximumLeaseCount)
        {
            throw new ArgumentException(
                "The protected V2 offline capability lease state set is invalid.",
                nameof(stateSet));
        }

        // Add returns false on a duplicate, so a repeated lease id or a repeated epoch fails the
        // set even when each lease is valid on its own.
        var identities = new HashSet<Guid>();
        var epochs = new HashSet<long>();
        var activeMatches = 0;
        // Valid epochs are at least 1, so the first lease always raises this from zero.
        var highestEpoch = 0L;
        foreach (var state in stateSet.Leases)
        {
            ValidateState(state);
            if (!MatchesIdentity(state, identity) ||
                !identities.Add(state.LeaseId) ||
                !epochs.Add(state.FencingEpoch))
            {
                throw new ArgumentException(
                    "The protected V2 offline capability lease state set is invalid.",
                    nameof(stateSet));
            }

            // The active pointer must match both the id and the epoch; the right id with a stale
            // epoch counts as no match.
            if (state.LeaseId == stateSet.ActiveLeaseId &&
                state.FencingEpoch == stateSet.ActiveFencingEpoch)
            {
                activeMatches++;
            }

            highestEpoch = Math.Max(highestEpoch, state.FencingEpoch);
        }

        // Example: leases with epochs 3 and 5 pass only when the active pointer names the epoch-5
        // lease with ActiveFencingEpoch 5. Pointing at the epoch-3 lease fails because the highest
        // epoch is 5.
        if (activeMatches != 1 || stateSet.ActiveFencingEpoch != highestEpoch)
        {
            throw new ArgumentException(
                "The protected V2 offline capability lease state set is invalid.",
                nameof(stateSet));
        }
    }

    /// <summary>
    /// A scope carries no token, so a fixed placeholder token and its computed hash are supplied.
    /// The token checks therefore always pass, and every other state rule applies to the scope's
    /// fields.
    /// </summary>
    internal static void ValidateScope(
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ValidateState(new HybridEdgeOfflineCapabilityLeaseStateV2(
            "v2.validation.token",
            scope.ScopeKey,
            scope.Capability,
            scope.Permission,
            scope.CommandType,
            scope.CommandContractVersion,
            scope.LeaseId,
            scope.FencingEpoch,
            scope.BusinessId,
            scope.BranchId,
            scope.NodeId,
            scope.LocalDeviceId,
            scope.CloudBridgeDeviceId,
            scope.BridgeTokenId,
            scope.UserId,
            scope.UserScopeSha256,
            scope.RoleVersion,
            scope.EngineVersion,
            scope.ParentPrincipalLeaseId,
            scope.ParentBranchAuthority,
            scope.IssuedAtUtc,
            scope.NotBeforeUtc,
            scope.ExpiresAtUtc,
            ComputeTokenSha256("v2.validation.token"),
            scope.RequiredUserPermissions,
            scope.RequiredUserPermissionsSha256));
    }

    /// <summary>
    /// Compares every principal and command binding field. Lease id, fencing epoch, parent lease
    /// and timestamps are left out, so different leases of one identity all match. FixedTimeEquals
    /// returns false on null, so a null hash on either side never matches.
    /// </summary>
    internal static bool MatchesIdentity(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        return state.BusinessId == identity.BusinessId &&
               state.BranchId == identity.BranchId &&
               state.CloudBridgeDeviceId == identity.CloudDeviceId &&
               state.BridgeTokenId == identity.BridgeTokenId &&
               state.UserId == identity.UserId &&
               state.RoleVersion == identity.RoleVersion &&
               state.CommandContractVersion == identity.CommandContractVersion &&
               Exact(state.ScopeKey, identity.ScopeKey) &&
               Exact(state.Capability, identity.Capability) &&
               Exact(state.Permission, identity.Permission) &&
               Exact(state.EngineVersion, identity.EngineVersion) &&
               Exact(state.CommandType, identity.CommandType) &&
               Exact(state.NodeId, identity.NodeId) &&
               Exact(state.LocalDeviceId, identity.LocalDeviceId) &&
               FixedTimeEquals(state.UserScopeSha256, identity.UserScopeSha256) &&
               PermissionsEqual(
                   state.RequiredUserPermissions,
                   identity.RequiredUserPermissions) &&
               FixedTimeEquals(
                   state.RequiredUserPermissionsSha256,
                   identity.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Whether the bounds are inclusive, and how the parent authority limits the window, is decided
    /// by AllowsAt.
    /// </summary>
    internal static bool IsActiveAt(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        DateTimeOffset trustedNowUtc)
    {
        return HybridEdgeDurableWriterLifetimeV1.AllowsAt(
            state.ParentBranchAuthority,
            state.NotBeforeUtc,
            state.ExpiresAtUtc,
            trustedNowUtc);
    }

    /// <summary>
    /// Throws for an invalid token rather than hashing it. The result is 64 lowercase hex
    /// characters, the form IsLowercaseSha256 accepts. The encoded token bytes and the raw hash are
    /// zeroed after use.
    /// </summary>
    internal static string ComputeTokenSha256(string token)
    {
        if (!IsValidOpaqueToken(token))
            throw new ArgumentException("The opaque V2 offline capability lease token is invalid.", nameof(token));

        var bytes = Encoding.UTF8.GetBytes(token);
        try
        {
            var hash = SHA256.HashData(bytes);
            try
            {
                return Convert.ToHexStringLower(hash);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Rejects default(DateTimeOffset) and any non-zero offset; the same instant written as +02:00
    /// still fails.
    /// </summary>
    internal static bool IsStrictUtc(DateTimeOffset value)
    {
        return value != default && value.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// Accepts 1 through long.MaxValue - 1; zero and negative values are rejected.
    /// </summary>
    internal static bool IsValidMonotonicCounter(long value)
    {
        return value > 0 && value < long.MaxValue;
    }

    /// <summary>
    /// Rejects null, empty, more than 128 characters, and any control or whitespace character
    /// anywhere in the string, not only at the ends.
    /// </summary>
    internal static bool IsBoundedIdentity(string? value)
    {
        return value is { Length: > 0 }
               && value.Length <= MaximumBindingLength
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && value.All(character => !char.IsControl(character) && !char.IsWhiteSpace(character));
    }

    /// <summary>
    /// Requires exactly 64 characters of 0-9 or a-f; uppercase hex is rejected.
    /// </summary>
    internal static bool IsLowercaseSha256(string? value)
    {
        return value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Length is checked before the constant-time comparison, so unequal lengths return false at
    /// once; only equal-length contents are compared in fixed time.
    /// </summary>
    internal static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is null || right is null || left.Length != right.Length ||
            left.Length > MaximumBindingLength)
        {
            return false;
        }

        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// The branch id may be null, but if present it must be positive. The local device id must
    /// already be in normalized form, because the normalized value must equal the input exactly.
    /// The user scope hash must equal the value EdgeUserScopeV1 derives from the user id.
    /// </summary>
    private static bool HasValidPrincipalBinding(
        int businessId,
        int? branchId,
        string? nodeId,
        string? localDeviceId,
        Guid cloudDeviceId,
        Guid bridgeTokenId,
        Guid userId,
        string? userScopeSha256,
        int roleVersion)
    {
        return businessId > 0 &&
               branchId is null or > 0 &&
               cloudDeviceId != Guid.Empty &&
               bridgeTokenId != Guid.Empty &&
               userId != Guid.Empty &&
               roleVersion > 0 &&
               IsBoundedIdentity(nodeId) &&
               HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(
                   localDeviceId,
                   out var normalizedLocalDeviceId) &&
               Exact(localDeviceId, normalizedLocalDeviceId) &&
               IsLowercaseSha256(userScopeSha256) &&
               FixedTimeEquals(
                   userScopeSha256,
                   EdgeUserScopeV1.ComputeSha256(userId));
    }

    /// <summary>
    /// All string comparisons are ordinal and case-sensitive, and the contract version must also be
    /// positive.
    /// </summary>
    private static bool MatchesDescriptor(
        string? scopeKey,
        string? capability,
        string? permission,
        string? engineVersion,
        string? commandType,
        int commandContractVersion,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        return commandContractVersion > 0 &&
               Exact(scopeKey, descriptor.OfflineLeaseScopeKey) &&
               Exact(capability, descriptor.RequiredCapability) &&
               Exact(permission, descriptor.RequiredLeasePermission) &&
               Exact(engineVersion, descriptor.EngineVersion) &&
               Exact(commandType, descriptor.CommandType) &&
               commandContractVersion == descriptor.CommandContractVersion;
    }

    /// <summary>
    /// The listed permissions must satisfy RequireExact for this descriptor. The supplied hash must
    /// be canonical and must equal the hash of the normalized list that RequireExact returns.
    /// Rejections thrown by those helpers become false.
    /// </summary>
    private static bool HasValidRequiredUserPermissionEvidence(
        HybridEdgePosCommandDescriptorV2 descriptor,
        ImmutableArray<string> requiredUserPermissions,
        string? requiredUserPermissionsSha256)
    {
        try
        {
            var normalized = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                requiredUserPermissions,
                false);
            return HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(
                       requiredUserPermissionsSha256) &&
                   FixedTimeEquals(
                       requiredUserPermissionsSha256,
                       HybridEdgeRequiredUserPermissionsV2.ComputeSha256(normalized));
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// A default array never matches, not even another default. Order matters, and strings are
    /// compared ordinally.
    /// </summary>
    private static bool PermissionsEqual(
        ImmutableArray<string> left,
        ImmutableArray<string> right)
    {
        return !left.IsDefault &&
               !right.IsDefault &&
               ImmutableArrayExtensions.SequenceEqual(
                   left,
                   right,
                   StringComparer.Ordinal);
    }

    /// <summary>
    /// Malformed inputs are rejected before the registry is queried. On any false result the
    /// descriptor stays null.
    /// </summary>
    private static bool TryResolveDescriptor(
        string? commandType,
        int commandContractVersion,
        string? engineVersion,
        out HybridEdgePosCommandDescriptorV2? descriptor)
    {
        descriptor = null;
        if (!IsBoundedIdentity(commandType) ||
            !IsBoundedIdentity(engineVersion) ||
            commandContractVersion <= 0)
        {
            return false;
        }

        try
        {
            descriptor = HybridEdgePosCommandRegistryV2.Require(
                commandType!,
                commandContractVersion,
                engineVersion!);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// The byte limit can bind before the character count suggests: 3000 characters that each take
    /// three UTF-8 bytes encode to 9000 bytes and are rejected.
    /// </summary>
    private static bool IsValidOpaqueToken(string? token)
    {
        return token is not null &&
               !string.IsNullOrWhiteSpace(token) &&
               string.Equals(token, token.Trim(), StringComparison.Ordinal) &&
               Encoding.UTF8.GetByteCount(token) is > 0 and <= MaximumTokenSizeBytes &&
               token.All(character => !char.IsControl(character) && !char.IsWhiteSpace(character));
    }

    /// <summary>
    /// Ordinal equality, in which two nulls count as equal.
    /// </summary>
    private static bool Exact(string? left, string? right)
    {
        return string.Equals(left, right, StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared by both registry-based identity failures so they report the same message.
    /// </summary>
    private static ArgumentException InvalidIdentity(string parameterName)
    {
        return new ArgumentException(
            "The V2 offline capability lease identity is invalid.",
            parameterName);
    }
}

/// <summary>
/// Reports how many lease states a cleanup removed and how many remain.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseStateCleanupResultV2(
    int RemovedCount,
    int RemainingCount);
