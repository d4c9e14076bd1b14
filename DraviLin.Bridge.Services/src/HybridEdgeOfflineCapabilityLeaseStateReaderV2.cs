/*
 * Holds the identities a caller expects a V2 offline capability lease token to prove, copied from
 * a scope that has passed validation and convertible back to that scope. It also defines the
 * request that pairs a token with those expectations, and the result a verifier returns. Each type
 * overrides ToString so that tokens, identities and lease projections stay out of logs.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Expected caller-derived V2 identities proven before a protected export state is consumed.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseTokenExpectationV2(
    string ScopeKey,
    string Capability,
    string Permission,
    string CommandType,
    int CommandContractVersion,
    Guid LeaseId,
    long FencingEpoch,
    int BusinessId,
    int? BranchId,
    string NodeId,
    string LocalDeviceId,
    Guid CloudBridgeDeviceId,
    Guid BridgeTokenId,
    Guid UserId,
    string UserScopeSha256,
    int RoleVersion,
    string EngineVersion,
    Guid ParentPrincipalLeaseId,
    HybridEdgeOfflineCapabilityParentAuthorityBindingV2 ParentBranchAuthority,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    ImmutableArray<string> RequiredUserPermissions,
    string RequiredUserPermissionsSha256)
{
    /// <summary>
    /// Builds verifier expectations from the issued V2 scope only.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseTokenExpectationV2 FromScope(
        HybridEdgeOfflineCapabilityLeaseScopeV2 scope)
    {
        // Validate the caller-supplied scope before copying its fields.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateScope(scope);

        // ValidateScope runs before any field is copied, so an expectation is only built from a
        // scope that passed it. The arguments follow the scope's positional order, and ToScope
        // passes them back in the same order, so any added field must go in the same place in both
        // lists.
        return new HybridEdgeOfflineCapabilityLeaseTokenExpectationV2(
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
            scope.RequiredUserPermissions,
            scope.RequiredUserPermissionsSha256);
    }

    /// <summary>Converts the caller-proven token expectations into the exact scope shape.</summary>
    internal HybridEdgeOfflineCapabilityLeaseScopeV2 ToScope()
    {
        // Mirrors FromScope argument for argument, so FromScope(scope).ToScope() yields a scope
        // with the same values. Every argument here is positional, so if two fields of the same
        // type were swapped, the code would still compile but the result would be wrong.
        return new HybridEdgeOfflineCapabilityLeaseScopeV2(
            ScopeKey,
            Capability,
            Permission,
            CommandType,
            CommandContractVersion,
            LeaseId,
            FencingEpoch,
            BusinessId,
            BranchId,
            NodeId,
            LocalDeviceId,
            CloudBridgeDeviceId,
            BridgeTokenId,
            UserId,
            UserScopeSha256,
            RoleVersion,
            EngineVersion,
            ParentPrincipalLeaseId,
            ParentBranchAuthority,
            IssuedAtUtc,
            NotBeforeUtc,
            ExpiresAtUtc,
            RequiredUserPermissions,
            RequiredUserPermissionsSha256);
    }

    /// <summary>Prevents authority and principal material from appearing in logs.</summary>
    public override string ToString()
    {
        // A record's generated ToString would print every positional member, including the hashes,
        // device and user ids and the parent authority binding. This override returns a fixed
        // string instead.
        return "HybridEdgeOfflineCapabilityLeaseTokenExpectationV2 { Authority = [REDACTED], Lease = [REDACTED], Binding = [REDACTED] }";
    }
}

/// <summary>
/// V2 token-verification request carrying the token and its expected identities.
/// </summary>
internal sealed record HybridEdgeOfflineCapabilityLeaseTokenVerificationRequestV2(
    string Token,
    HybridEdgeOfflineCapabilityLeaseTokenExpectationV2 Expectation)
{
    /// <summary>Prevents accidental token/expectation logging.</summary>
    public override string ToString()
    {
        // Replaces the generated record output, which would print the raw token string and the
        // full expectation.
        return "HybridEdgeOfflineCapabilityLeaseTokenVerificationRequestV2 { Token = [REDACTED], Expectation = [REDACTED] }";
    }
}

/// <summary>Secret-safe V2 token verification result.</summary>
internal sealed class HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2
{
    /// <summary>
    /// These are the stable codes stored in Reason. Verified uses VerifiedReason, and callers pass
    /// one of the others to Rejected to say at which check a token failed.
    /// </summary>
    internal const string VerifiedReason = "offline_capability_lease_v2_token_verified";
    internal const string InvalidRequestReason = "offline_capability_lease_v2_token_request_invalid";
    internal const string MalformedReason = "offline_capability_lease_v2_token_malformed";
    internal const string NonCanonicalReason = "offline_capability_lease_v2_token_not_canonical";
    internal const string KeyUntrustedReason = "offline_capability_lease_v2_token_key_untrusted";
    internal const string SignatureInvalidReason = "offline_capability_lease_v2_token_signature_invalid";
    internal const string ClaimsInvalidReason = "offline_capability_lease_v2_token_claims_invalid";
    internal const string BindingMismatchReason = "offline_capability_lease_v2_token_binding_mismatch";
    internal const string TimeInvalidReason = "offline_capability_lease_v2_token_time_invalid";
    internal const string ClockUnavailableReason = "offline_capability_lease_v2_token_clock_unavailable";

    /// <summary>Creates a verifier result.</summary>
    private HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2(bool isVerified, string reason, HybridEdgeOfflineCapabilityLeaseStateV2? state)
    {
        // The constructor is private, so instances come only from Verified and Rejected. That
        // keeps IsVerified true paired with a non-null State and IsVerified false paired with a
        // null State.
        IsVerified = isVerified;
        Reason = reason;
        State = state;
    }

    /// <summary>Indicates successful V2 token verification.</summary>
    internal bool IsVerified { get; }

    /// <summary>Stable secret-safe reason code.</summary>
    internal string Reason { get; }

    /// <summary>Verified V2 lease projection when successful.</summary>
    internal HybridEdgeOfflineCapabilityLeaseStateV2? State { get; }

    /// <summary>Creates a verified result.</summary>
    internal static HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2 Verified(HybridEdgeOfflineCapabilityLeaseStateV2 state)
    {
        // A verified result without a lease projection throws ArgumentNullException rather than
        // being created.
        ArgumentNullException.ThrowIfNull(state);
        return new HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2(true, VerifiedReason, state);
    }

    /// <summary>Creates a non-authorizing verifier result.</summary>
    internal static HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2 Rejected(string reason)
    {
        // A rejected result carries no State, so nothing it holds can authorize.
        return new HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2(false, reason, null);
    }

    /// <summary>Prevents accidental logging of projections.</summary>
    public override string ToString()
    {
        // Only the flag and the reason code are printed; State is always masked. For example, a
        // malformed token prints IsVerified = False, Reason =
        // offline_capability_lease_v2_token_malformed, State = [REDACTED].
        return nameof(HybridEdgeOfflineCapabilityLeaseTokenVerificationResultV2) + " " +
               "{ IsVerified = " + IsVerified + ", Reason = " + Reason + ", " +
               "State = [REDACTED] }";
    }
}
