using System;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    private enum OperationalDatabaseStartupProfile
    {
        /// <summary>
        /// Absent file, zero-byte file, or a SQLite database with no user tables and no retained
        /// user-schema objects. This is the only profile a normal paired server may initialize.
        /// </summary>
        Empty,
        /// <summary>
        /// Exact digest-identified current floor that has not yet been retargeted to the active
        /// paired server, tenant, node, or lease identity. Normal startup may formally bind it
        /// only while the durable restore-quarantine stronghold is active. Certification activates
        /// quarantine immediately before this bounded per-file seam runs. Clean-shutdown completion
        /// may resume an advanced current row only when its exact Payment-CIA/publish/OTF signature
        /// has zero attempts and no publication work, tuple-bound certificate, retained-local status,
        /// raw retained-local row, or monotone retained-local epoch.
        /// </summary>
        Current,
        /// <summary>
        /// A live operational database created by the exact current 15.054-clean floor and proven
        /// to differ from the certified zero-byte baseline only by deterministic, reversible
        /// Order/Sale/Sale-consumption tables, indexes, triggers, and user_version. Startup must
        /// pass the exact predecessor contract, the key-separation successor, and
        /// authenticated key authority, then atomically target-retarget it while restore-quarantined
        /// and ensure retention. An advanced current row without the zero-state proof remains
        /// retryable only while the same process is still uncertified.
        /// </summary>
        CurrentSourceMigrationRequired,
        /// <summary>
        /// The zero-state subgeneration already present after the 15.054 floor, before the payment-policy upgrades.
        /// It has the new order/sale/payment/Order-CIA/OTF/publish-attempt foundation but no
        /// 15.054-clean digest; those upgrades cannot run on it until the only allowed path,
        /// <see cref="AdmitOperationalDatabaseIfZeroStateAsync"/>, has retargeted and fenced it.
        /// </summary>
        CurrentUnattestedEmpty,
        /// <summary>
        /// Zero-byte database whose created files are later registered inside HybridEdgeTruthStore.
        /// Certifying this exact local profile is the only allowed MAKE transition and must be
        /// driven by the EdgeService migration executor behind its single-commit machine-fence.
        /// </summary>
        LegacyZero,
        /// <summary>
        /// Anything else, notably a non-empty legacy, 15.054-clean predecessor that still lacks
        /// the exact Order/Sale foundation, a merely-prepared Key Custody Layer 1 generation,
        /// an exact 24-invariant generation from before the key separation, or an unknown key, is not valid durable
        /// proof for this operational database.
        /// </summary>
        RefuseLegacy,
    }

    /// <summary>
    /// This records which source-predecessor shape startup found for the local current order/cash
    /// tables.
    /// </summary>
    private enum LocalCurrentOrderCashSourceStartupTopology
    {
        NotApplicable,
        AbsentSourcePredecessor,
        CompleteSourcePredecessor,
        Current,
    }

    /// <summary>
    /// This records which upgrade outcome startup reached for those tables.
    /// </summary>
    private enum LocalCurrentOrderCashStartupUpgradeResult
    {
        NotApplicable,
        SourcePredecessor,
        Current,
    }

    /// <summary>
    /// These name the points during startup where legacy payment retirement is validated.
    /// </summary>
    private enum LegacyPaymentRetirementValidationStage
    {
        AfterPaymentBaselineEarlyBoundary,
        BeforeLocalCurrentAndSourceCutover,
        AfterPaymentBaselineEarlyBoundaryWithSourcePredecessor,
    }
}
    /// <summary>
    /// This is raised when the tenant binding changes while the process runs. Local-first access
    /// stays unavailable until a restart.
    /// </summary>
    public sealed class LocalNodeTenantBindingMismatchException : InvalidOperationException
    {
        public LocalNodeTenantBindingMismatchException()
            : base("The Local Node tenant binding changed at runtime; restart is required before local-first access can resume.")
        {
        }
    }

    /// <summary>
    /// This is raised when startup finds legacy or unknown durable state. Startup stops until that
    /// state is explicitly discarded.
    /// </summary>
    internal sealed class HybridEdgeLegacyOperationDiscardRequiredException : InvalidOperationException
    {
        internal HybridEdgeLegacyOperationDiscardRequiredException()
            : base("The Local Node operational database contains legacy or unknown durable state and requires explicit discard before startup.")
        {
        }
    }

    /// <summary>
    /// Bounded pairing classification carried to the account-swap preflight. This is not
    /// a role proof or an access lease: it says only whether an unpaired request may start,
    /// and names the sole possible carry-forward binding.
    /// </summary>
    internal readonly record struct LocalNodeUnpairedPairingDurableState(
        bool HasUnresolvedDurableState,
        int? CarryForwardBusinessId)
    {
        /// <summary>
        /// Pairing may start when nothing durable is unresolved. Otherwise it needs a positive
        /// carry-forward business id; null, zero or negative blocks it.
        /// </summary>
        internal bool AllowsPairingRequest => !HasUnresolvedDurableState
                                              || (CarryForwardBusinessId is > 0);

        /// <summary>
        /// With unresolved state, only a request for exactly the carry-forward business is allowed.
        /// A null business id never matches because the carry-forward id must be positive.
        /// </summary>
        internal bool AllowsPairingForBusiness(int? businessId)
            => !HasUnresolvedDurableState
               || (CarryForwardBusinessId is > 0 && businessId == CarryForwardBusinessId);
    }

    /// <summary>
    /// Surface-local upgrade seam. Order/Sale persistence is owned elsewhere, so this seam
    /// intentionally refuses unknown older bytes instead of hiding a data rebuild behind an
    /// Admin foundation view.
    /// </summary>
    internal static class HybridEdgePurchaseDocumentVersionSchema
    {
        internal static string Expand(string sql)
        {
            // The guard text must contain the lifecycle literal exactly twice. Splitting on it
            // then yields three pieces: one occurrence gives 2 and three occurrences give 4, and
            // both are refused. Any other shape of the guard is rejected before anything is
            // rewritten.
            if (sql.Split(
                  "'purchase-order.lifecycle'",
                  StringSplitOptions.None).Length != 3)
            {
                // Throwing here rejects unexpected SQL outright rather than leaving part of the
                // guard unexpanded.
                throw new InvalidDataException("Purchase document version guard boundary is invalid.");
            }

            // Every occurrence is widened, so both guarded lists also accept the post kind. The
            // literal includes its quotes, so a bare substring elsewhere in the SQL is never
            // touched.
            return sql.Replace(
                "'purchase-order.lifecycle'",
                "'purchase-order.lifecycle', 'purchase-document.post'",
                StringComparison.Ordinal);
        }
    }

/// <summary>
/// Only the principal lease token and its expiry are kept off serialized output. Every other field
/// is public.
/// </summary>
public sealed class LocalNodeDeviceLeaseIssueRequest
{
    public LocalNodeDeviceLeaseIssueRequest(
        string DeviceId,
        string DisplayName,
        string UserId,
        string RoleSnapshotJson,
        TimeSpan? LeaseDuration = null,
        int? RoleVersion = null,
        string? PrincipalLeaseToken = null,
        DateTimeOffset? PrincipalLeaseExpiresAtUtc = null)
    {
        this.DeviceId = DeviceId;
        this.DisplayName = DisplayName;
        this.UserId = UserId;
        this.RoleSnapshotJson = RoleSnapshotJson;
        this.LeaseDuration = LeaseDuration;
        this.RoleVersion = RoleVersion;
        this.PrincipalLeaseToken = PrincipalLeaseToken;
        this.PrincipalLeaseExpiresAtUtc = PrincipalLeaseExpiresAtUtc;
    }

    public string DeviceId { get; }
    public string DisplayName { get; }
    public string UserId { get; }
    public string RoleSnapshotJson { get; }
    public TimeSpan? LeaseDuration { get; }
    public int? RoleVersion { get; }
    /// <summary>
    /// These internal members are marked ignored so the principal lease token and expiry stay out
    /// of serialized output.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? PrincipalLeaseToken { get; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal DateTimeOffset? PrincipalLeaseExpiresAtUtc { get; }

    /// <summary>
    /// The principal lease token is replaced with a fixed marker so logs never show it. Display
    /// name and role snapshot are also left out.
    /// </summary>
    public override string ToString() => $"{nameof(LocalNodeDeviceLeaseIssueRequest)} {{ " +
        $"DeviceId = {this.DeviceId}, UserId = {this.UserId}, RoleVersion = {this.RoleVersion}, " +
        "PrincipalLeaseToken = [REDACTED] }";
}

/// <summary>
/// The result carries the access token in clear, so any log or serialization of it exposes that
/// token.
/// </summary>
public sealed record LocalNodeDeviceLeaseIssueResult(
    string DeviceId,
    string AccessToken,
    DateTimeOffset LeaseExpiresAtUtc);

/// <summary>
/// The constructor is internal, so results are built only through the factory methods in this
/// assembly.
/// </summary>
public sealed class LocalNodeDeviceLeaseValidationResult
{
    internal LocalNodeDeviceLeaseValidationResult(
        bool isValid,
        string? deviceId,
        string? userId,
        DateTimeOffset? leaseExpiresAtUtc,
        string? denyReason)
    {
        this.IsValid = isValid;
        this.DeviceId = deviceId;
        this.UserId = userId;
        this.LeaseExpiresAtUtc = leaseExpiresAtUtc;
        this.DenyReason = denyReason;
    }
    public bool IsValid { get; }
    public string? DeviceId { get; }
    public string? UserId { get; }
    public DateTimeOffset? LeaseExpiresAtUtc { get; }
    public string? DenyReason { get; }
    public string? NodeId { get; init; }
    public int? BusinessId { get; init; }
    /// <summary>
    /// The tenant a lease is scoped to is its business, in invariant text form.
    /// </summary>
    public string? TenantId => this.BusinessId?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Branch the lease is bound to; null for a business-wide lease.
    /// </summary>
    public int? BranchId { get; init; }
    public string? RoleSnapshotJson { get; init; }
    public int? RoleVersion { get; init; }
    /// <summary>
    /// The hash, principal lease fields, revision and session data are marked ignored. Serialized
    /// results therefore expose only the public identity and role fields.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? PermissionsHash { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? PrincipalLeaseToken { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal DateTimeOffset? PrincipalLeaseExpiresAtUtc { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal DateTimeOffset? LeaseIssuedAtUtc { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? PrincipalLeaseDenyReason { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? LocalLeaseRevisionSha256 { get; init; }
    /// <summary>
    /// Id of the stored paired lease this result was read from; null for roster and offline
    /// authentication results.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal string? LeaseId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal HybridEdgeLanPrincipalSessionBindingV1? ManagedLanSessionBinding { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal Guid? ManagedLanSessionId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    internal LocalNodeDeviceLeaseValidationResult? OfflineAuthenticationTransportLease { get; init; }
    /// <summary>
    /// Generic invalid result that carries only the deny reason.
    /// </summary>
    public static LocalNodeDeviceLeaseValidationResult Invalid(string reason) => new(false, null, null, null, reason);

    /// <summary>
    /// Principal/local-current separation contract. Transport fields come only
    /// from this device's atomically current paired lease; the visibility and
    /// sequence fields come only from the atomically verified managed-LAN
    /// principal-session envelope. The returned result is never a merge of one
    /// principal's transport and another principal's visibility. When the claim
    /// is durable delegation-capable, the transport lease expiry is the effective
    /// authority bound; local-current remains the stricter successful-action
    /// bound for non-delegation terminals.
    /// </summary>
    internal static LocalNodeDeviceLeaseValidationResult FromManagedLanSession(
        HybridEdgeLanPrincipalSessionBindingV1 binding,
        Guid sessionId,
        LocalNodeDeviceLeaseValidationResult pairedLease)
    {
        // The null checks run before the session id check, so a null argument is reported ahead of
        // an empty Guid.
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(pairedLease);
        // An empty session id is refused, since the result would otherwise carry a session
        // identity no session can own.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(sessionId));
        }

        // The paired lease must be valid, carry both expiries and a principal token, and have no
        // principal deny reason. It must also agree with the binding on business, role version,
        // node, device and user. The binding user is compared in its "D" Guid form, so the paired
        // user id must be stored in that exact lowercase hyphenated text.
        if (pairedLease is null || !pairedLease.IsValid
                || pairedLease.LeaseExpiresAtUtc is not { } pairedTransportExpiry
                || pairedLease.PrincipalLeaseExpiresAtUtc is not { } pairedPrincipalExpiry
                || pairedLease.PrincipalLeaseDenyReason is not null
                || string.IsNullOrWhiteSpace(pairedLease.PrincipalLeaseToken)
                || pairedLease.BusinessId != binding.BusinessId
                || pairedLease.RoleVersion != binding.RoleVersion
                || !string.Equals(pairedLease.NodeId, binding.NodeId, StringComparison.Ordinal)
                || !string.Equals(pairedLease.DeviceId, binding.ClientDeviceId, StringComparison.Ordinal)
                || !string.Equals(pairedLease.UserId,
                    binding.UserId.ToString("D"),
                    StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The paired device lease does not match the managed-LAN session.",
                nameof(pairedLease));
        }

        // The effective expiry starts as the earlier of the paired transport expiry and the
        // session expiry. For example, transport 10:00 and session 09:30 give 09:30.
        var effectiveBound = pairedTransportExpiry <= binding.ExpiresAtUtc
            ? pairedTransportExpiry
            : binding.ExpiresAtUtc;
        // A durable fencing epoch replaces the minimum with the transport expiry alone. The claim
        // can then outlive the session expiry, but never the paired transport lease.
        if (HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(binding.FencingEpoch))
        {
            // A delegation-signed claim is bounded by the transport lease only;
            // transport-lease rotation and expiry revoke it.
            effectiveBound = pairedTransportExpiry;
        }
        else if (pairedPrincipalExpiry < effectiveBound)
        {
            effectiveBound = pairedPrincipalExpiry;
        }

        // Identity, role and revision fields come from the paired lease. The issue time, binding
        // and session id come from the managed-LAN session, so the two sources are never mixed
        // across principals.
        return new LocalNodeDeviceLeaseValidationResult(
            true,
            pairedLease.DeviceId,
            pairedLease.UserId,
            effectiveBound,
            null)
        {
            NodeId = pairedLease.NodeId,
            BusinessId = pairedLease.BusinessId,
            RoleSnapshotJson = pairedLease.RoleSnapshotJson,
            RoleVersion = pairedLease.RoleVersion,
            PermissionsHash = pairedLease.PermissionsHash,
            PrincipalLeaseToken = pairedLease.PrincipalLeaseToken,
            PrincipalLeaseExpiresAtUtc = pairedPrincipalExpiry,
            LeaseIssuedAtUtc = binding.IssuedAtUtc,
            PrincipalLeaseDenyReason = null,
            LocalLeaseRevisionSha256 = pairedLease.LocalLeaseRevisionSha256,
            LeaseId = pairedLease.LeaseId,
            ManagedLanSessionBinding = binding,
            ManagedLanSessionId = sessionId,
        };
    }

    /// <summary>
    /// Wrap a managed-LAN local-current principal result without changing its
    /// principal/session visibility authority. The principal lease token and
    /// expiry are dropped; the remaining transport and session fields are kept.
    /// </summary>
    internal LocalNodeDeviceLeaseValidationResult ForLocalCurrentPaymentDispatch()
    {
        var source = this;
        // Only a valid result that carries both a managed-LAN binding and a session id is accepted
        // here.
        if (source is null
                || !source.IsValid
                || source.PrincipalLeaseDenyReason is null
                || source.ManagedLanSessionBinding is null
                || source.ManagedLanSessionId is null)
        {
            throw new InvalidOperationException(
                "The authority is not a managed-LAN local-current payment lease.");
        }

        // The principal token and its expiry are cleared. Transport expiry, session binding and
        // any offline transport lease are kept unchanged.
        return new LocalNodeDeviceLeaseValidationResult(
            true,
            source.DeviceId,
            source.UserId,
            source.LeaseExpiresAtUtc,
            null)
        {
            NodeId = source.NodeId,
            BusinessId = source.BusinessId,
            RoleSnapshotJson = source.RoleSnapshotJson,
            RoleVersion = source.RoleVersion,
            PermissionsHash = source.PermissionsHash,
            PrincipalLeaseToken = null,
            PrincipalLeaseExpiresAtUtc = null,
            LeaseIssuedAtUtc = source.LeaseIssuedAtUtc,
            PrincipalLeaseDenyReason = null,
            LocalLeaseRevisionSha256 = source.LocalLeaseRevisionSha256,
            LeaseId = source.LeaseId,
            ManagedLanSessionBinding = source.ManagedLanSessionBinding,
            ManagedLanSessionId = source.ManagedLanSessionId,
            OfflineAuthenticationTransportLease = source.OfflineAuthenticationTransportLease,
        };
    }

    /// <summary>
    /// Produce the deliberately separate OfflineUserVerifier authority. Its transport
    /// lease is retained only on the private object; the visible role snapshot is
    /// built from the verified offline principal.
    /// </summary>
    internal static LocalNodeDeviceLeaseValidationResult FromOfflineAuthentication(
        LocalNodeDeviceLeaseValidationResult transportLease,
        HybridEdgeOfflineUserVerifierEntryV1 verifier,
        PosOfflineUserPrincipalV1 principal,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset validUntilUtc)
    {
        ArgumentNullException.ThrowIfNull(transportLease);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(principal);
        // Guid.Parse throws on a non-Guid user id. Reformatting to "D" makes the user id and the
        // scope hash input the same canonical text, whatever the stored formatting.
        var userId = Guid.Parse(verifier.Key.UserId).ToString("D");
        // Every timestamp must be UTC with a zero offset. They must be ordered issued <= activated
        // < validUntil <= transport expiry, and the principal expiry must fall after issue. The
        // token must also pass the credential format check with an 8192 limit.
        if (!transportLease.IsValid
            || transportLease.PrincipalLeaseDenyReason is not null
            || transportLease.BusinessId != verifier.Key.BusinessId
            || !string.Equals(transportLease.NodeId, verifier.Key.NodeId, StringComparison.Ordinal)
            || !string.Equals(transportLease.DeviceId, verifier.Key.DeviceId, StringComparison.Ordinal)
            || verifier.RoleVersion != principal.RoleVersion
            || !string.Equals(principal.UserScopeSha256,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(userId),
                StringComparison.Ordinal)
            || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                verifier.PrincipalLeaseToken, 8192)
            || verifier.PrincipalLeaseIssuedAtUtc is not { } issuedAtUtc
            || verifier.PrincipalLeaseValidUntilUtc is not { } principalExpiryUtc
            || issuedAtUtc.Offset != TimeSpan.Zero
            || principalExpiryUtc.Offset != TimeSpan.Zero
            || activatedAtUtc.Offset != TimeSpan.Zero
            || validUntilUtc.Offset != TimeSpan.Zero
            || issuedAtUtc > activatedAtUtc
            || validUntilUtc <= activatedAtUtc
            || principalExpiryUtc <= issuedAtUtc
            || transportLease.LeaseExpiresAtUtc is not { } transportExpiryUtc
            || validUntilUtc > transportExpiryUtc)
        {
            throw new ArgumentException("The offline authentication authority is invalid.");
        }

        // The role snapshot is rebuilt from the verified offline principal instead of being copied
        // from the transport lease. The permissions hash below is computed over this exact
        // serialized string, so both must come from the same value.
        var snapshot = JsonSerializer.Serialize(new
        {
            businessId = verifier.Key.BusinessId,
            userId,
            roleVersion = principal.RoleVersion,
            isBusinessOwner = principal.IsBusinessOwner,
            permissions = principal.GrantedPermissions,
        });
        // The result expires at validUntil, not at the transport or principal expiry. It has no
        // local lease revision and no managed-LAN session.
        return new LocalNodeDeviceLeaseValidationResult(
            true,
            verifier.Key.DeviceId,
            userId,
            validUntilUtc,
            null)
        {
            NodeId = verifier.Key.NodeId,
            BusinessId = verifier.Key.BusinessId,
            RoleSnapshotJson = snapshot,
            RoleVersion = principal.RoleVersion,
            PermissionsHash = LocalNodeRoleSnapshotIntegrity.ComputeSha256(snapshot),
            PrincipalLeaseToken = verifier.PrincipalLeaseToken,
            PrincipalLeaseExpiresAtUtc = principalExpiryUtc,
            LeaseIssuedAtUtc = issuedAtUtc,
            PrincipalLeaseDenyReason = null,
            LocalLeaseRevisionSha256 = null,
            ManagedLanSessionBinding = null,
            ManagedLanSessionId = null,
            OfflineAuthenticationTransportLease = transportLease.OfflineAuthenticationTransportLease
                ?? transportLease,
        };
    }

    /// <summary>
    /// Combine a control-plane-verified device roster lease with this terminal's atomically
    /// verified paired lease. The roster lease supplies the visible authority; the paired
    /// lease is carried only as the private transport lease. Secrets remain private.
    /// </summary>
    internal static LocalNodeDeviceLeaseValidationResult? ForRosterOnPairedTerminal(
        LocalNodeDeviceLeaseValidationResult rosterLease,
        LocalNodeDeviceLeaseValidationResult pairedLease)
    {
        ArgumentNullException.ThrowIfNull(rosterLease);
        ArgumentNullException.ThrowIfNull(pairedLease);

        // Both leases must be plain paired or roster leases, carrying no offline transport lease
        // and no managed-LAN session. Both role versions must be positive.
        if (rosterLease is null
                || !rosterLease.IsValid
                || rosterLease.PrincipalLeaseDenyReason is not null
                 || rosterLease.OfflineAuthenticationTransportLease is not null
                 || rosterLease.ManagedLanSessionBinding is not null
                || rosterLease.ManagedLanSessionId is not null
                || rosterLease.LeaseExpiresAtUtc is not { } rosterTransportExpiry
                || rosterLease.BusinessId is not { } businessId
                || rosterLease.RoleVersion is not { } rosterRoleVersion
                || rosterRoleVersion <= 0
                || pairedLease is null
                || !pairedLease.IsValid
                || pairedLease.PrincipalLeaseDenyReason is not null
                || pairedLease.OfflineAuthenticationTransportLease is not null
                || pairedLease.ManagedLanSessionBinding is not null
                || pairedLease.ManagedLanSessionId is not null
                || pairedLease.LeaseIssuedAtUtc is null
                || pairedLease.LeaseExpiresAtUtc is not { } pairedTransportExpiry
                || pairedLease.LocalLeaseRevisionSha256 is null
                || pairedLease.RoleVersion is not { } pairedRoleVersion
                || pairedRoleVersion <= 0
                || string.IsNullOrWhiteSpace(rosterLease.PrincipalLeaseToken)
                || string.IsNullOrWhiteSpace(rosterLease.NodeId)
                || string.IsNullOrWhiteSpace(rosterLease.DeviceId)
                || string.IsNullOrWhiteSpace(rosterLease.UserId)
                || string.IsNullOrWhiteSpace(pairedLease.UserId)
                || pairedLease.BusinessId != businessId
                || !string.Equals(pairedLease.NodeId, rosterLease.NodeId, StringComparison.Ordinal)
                || !string.Equals(pairedLease.DeviceId, rosterLease.DeviceId, StringComparison.Ordinal)
                // A device swap still uses another device_id and is rejected above.
                || string.Equals(
                    pairedLease.UserId,
                    rosterLease.UserId,
                     StringComparison.OrdinalIgnoreCase)
                 || rosterTransportExpiry > pairedTransportExpiry)
        {
            // A mismatch returns null instead of throwing, so callers can treat it as no roster
            // authority.
            return null;
        }

        // The visible authority is taken entirely from the roster lease. The paired lease survives
        // only as the private transport lease.
        return new LocalNodeDeviceLeaseValidationResult(
            true,
            rosterLease.DeviceId,
            rosterLease.UserId,
            rosterLease.LeaseExpiresAtUtc,
            null)
        {
            NodeId = rosterLease.NodeId,
            BusinessId = rosterLease.BusinessId,
            RoleSnapshotJson = rosterLease.RoleSnapshotJson,
            RoleVersion = rosterLease.RoleVersion,
            PermissionsHash = rosterLease.PermissionsHash,
            PrincipalLeaseToken = rosterLease.PrincipalLeaseToken,
            PrincipalLeaseExpiresAtUtc = rosterLease.PrincipalLeaseExpiresAtUtc,
            LeaseIssuedAtUtc = rosterLease.LeaseIssuedAtUtc,
            PrincipalLeaseDenyReason = null,
            LocalLeaseRevisionSha256 = rosterLease.LocalLeaseRevisionSha256,
            ManagedLanSessionBinding = null,
            ManagedLanSessionId = null,
            OfflineAuthenticationTransportLease = pairedLease,
        };
    }

    /// <summary>
    /// Only identity and role fields are printed. The principal lease is always shown as a fixed
    /// marker.
    /// </summary>
    public override string ToString() => $"{nameof(LocalNodeDeviceLeaseValidationResult)} {{ " +
        $"IsValid = {this.IsValid}, DeviceId = {this.DeviceId}, UserId = {this.UserId}, " +
        $"BusinessId = {this.BusinessId}, RoleVersion = {this.RoleVersion}, PrincipalLease = [REDACTED] }}";
}
