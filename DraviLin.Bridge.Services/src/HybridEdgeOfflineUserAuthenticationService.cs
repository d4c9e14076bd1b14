/*
 * Authenticates staff on an edge node without the cloud, using password verifiers stored locally
 * and bound to a device lease. Each entry point first reads a trusted clock and resolves a binding
 * from the lease. Login tries a per-device verifier and falls back to a node-wide verifier. It
 * then re-checks a freshly resolved user-set authority before the store activates a session.
 * Suspend, renew and resume move a principal between the active and suspended states in the store,
 * and the authorization and second-approval methods turn stored sessions, suspensions and
 * verifiers into decisions. All PBKDF2 and bcrypt work shares one four-slot semaphore.
 */
using BCrypt.Net;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds no per-user state of its own. Sessions, verifiers, suspensions and nonces live in the
/// store, so one instance can serve concurrent requests, limited only by the shared derivation
/// semaphore.
/// </summary>
internal sealed class HybridEdgeOfflineUserAuthenticationService
{
    /// <summary>
    /// FailedLoginAsync waits this long before every denial it returns, so a wrong password or
    /// unknown user costs at least one extra second. Binding and lease denials return at once,
    /// without this delay.
    /// </summary>
    internal static readonly TimeSpan FailedLoginDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Internal so callers can match these reason strings. LoginAsync also reports the
    /// unprovisioned reason for identifiers that cannot be hashed, so those look the same as
    /// unknown users.
    /// </summary>
    internal const string UserNotProvisionedReason = "offline_user_not_provisioned";
    internal const string PasswordInvalidReason = "offline_password_invalid";
    /// <summary>
    /// IsValidPassword applies these limits before any hashing, so oversized input never reaches
    /// PBKDF2 or bcrypt.
    /// </summary>
    private const int MaximumPasswordCharacters = 128;
    private const int MaximumPasswordBytes = 512;
    /// <summary>
    /// Tolerance for an online sign-in on a managed LAN. A lease issued at 10:01:00 counts as
    /// signed in at 10:00:30, which ends a session activated at 10:00:00. A lease issued at
    /// 10:00:20 gives 09:59:50, which is not later than 10:00:00, so the session is kept.
    /// </summary>
    private static readonly TimeSpan ManagedLanSignInClockMargin = TimeSpan.FromSeconds(30);
    private readonly ConfigurationService _configurationService;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly HybridEdgeOfflineUserVerifierStore _store;
    private readonly HybridEdgeOfflineUserProvisionProofVerifier _proofVerifier;
    private readonly HybridEdgeOfflineUserSetAuthorityResolver _userSetAuthorityResolver;
    /// <summary>
    /// Optional. When it is null, FindRosterLeaseAsync returns null and node-verifier logins keep
    /// the principal lease material taken from the request lease.
    /// </summary>
    private readonly HybridEdgeOfflineRosterLeaseService? _rosterLeases;
    /// <summary>
    /// Lets at most four password derivations (PBKDF2 or bcrypt) run at once across all callers of
    /// this instance. Each successful WaitAsync is paired with a Release in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _derivationAdmission = new(4, 4);

    /// <summary>
    /// Rejects null for every dependency except the roster lease service, which is optional.
    /// </summary>
    internal HybridEdgeOfflineUserAuthenticationService(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgeOfflineUserVerifierStore store,
        HybridEdgeOfflineUserProvisionProofVerifier proofVerifier,
        HybridEdgeOfflineUserSetAuthorityResolver userSetAuthorityResolver,
        HybridEdgeOfflineRosterLeaseService? rosterLeases = null)
    {
        ArgumentNullException.ThrowIfNull(configurationService);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(proofVerifier);
        ArgumentNullException.ThrowIfNull(userSetAuthorityResolver);
        _rosterLeases = rosterLeases;
        _configurationService = configurationService;
        _clock = clock;
        _store = store;
        _proofVerifier = proofVerifier;
        _userSetAuthorityResolver = userSetAuthorityResolver;
    }

    /// <summary>
    /// Passes straight through to the store. No lease, binding or clock check is made here.
    /// </summary>
    internal Task<string?> ReadDisplayNameAsync(
        int businessId,
        string nodeId,
        Guid userId,
        CancellationToken cancellationToken) =>
        _store.ReadDisplayNameAsync(businessId, nodeId, userId, cancellationToken);

    /// <summary>
    /// Maps each sign-in staff member's user id to their full name, with ordinal keys. ToDictionary
    /// throws ArgumentException if the store returns the same user id twice.
    /// </summary>
    internal async Task<IReadOnlyDictionary<string, string>> ReadSignInStaffNamesAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var staff = await _store.ReadSignInStaffAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        return staff.ToDictionary(person => person.UserId, person => person.FullName, StringComparer.Ordinal);
    }

    /// <summary>
    /// Stores the verifier carried in a provisioning proof and activates it for the lease's
    /// principal on this device. The steps run in order: binding, principal lease material, proof
    /// verification, then binding expiry. The store then consumes the proof nonce, writes the entry
    /// and activates it in one call. A false result from the store is reported as a replayed proof.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserAuthenticationResponseV1> ProvisionAsync(
        HybridEdgeOfflineUserProvisionRequestV1 request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Every check below is made against this single trusted instant, so the binding, lease and
        // proof are all judged at the same time.
        var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (!TryResolveBinding(lease, nowUtc, out var binding))
            return Denied("offline_auth_binding_invalid");
        if (!TryResolvePrincipalLeaseMaterial(lease, nowUtc, out var principalLeaseToken, out var principalLeaseIssuedAtUtc, out var principalLeaseValidUntilUtc))
            return Denied("offline_auth_binding_invalid");
        var proof = _proofVerifier.Verify(request.Proof, binding, nowUtc);
        if (proof is null)
            return Denied("offline_provision_proof_invalid");

        // The new entry lives only as long as the binding. An expired binding is refused here
        // instead of being stored as a verifier that could never be used.
        var binding_lease_until = binding.ValidUntilUtc;
        if (binding_lease_until <= nowUtc)
            return Denied("offline_auth_binding_expired");
        // The proof's own expiry goes to the store together with the nonce. It is kept apart from
        // the entry's validity, which comes from the binding.
        var secretMaterialExpiresAt = proof.ExpiresAtUtc;
        // Identity and verifier material (identifier hashes, names, salt, verifier, iteration
        // count, issue time) come from the proof. The key, role version and granted permissions
        // always come from the binding, never from the proof.
        var entry = new HybridEdgeOfflineUserVerifierEntryV1(
            Guid.NewGuid(),
            binding.Key,
            binding.RoleVersion,
            proof.IdentifierSha256s,
            proof.Username,
            proof.FullName,
            proof.Position,
            binding.GrantedPermissions,
            proof.SaltBase64,
            proof.VerifierBase64,
            proof.Pbkdf2Iterations,
            proof.IssuedAtUtc,
            binding_lease_until,
            principalLeaseToken,
            principalLeaseIssuedAtUtc,
            principalLeaseValidUntilUtc);
        var accepted = await _store
            .ConsumeProofAndUpsertAndActivateAsync(entry, proof.Nonce, secretMaterialExpiresAt, nowUtc, cancellationToken)
            .ConfigureAwait(false);
        return accepted
            ? Success(entry)
            : Denied("offline_provision_proof_replayed");
    }

    /// <summary>
    /// Signs a user in on this device. It tries the per-device verifier first. When that verifier
    /// is missing, the password fails, or the authority does not match, it falls back to
    /// LoginWithNodeVerifierAsync and passes the reason to report if no node verifier exists
    /// either. Success activates a session that ends at the earliest of the entry, authority and
    /// binding expiries.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserAuthenticationResponseV1> LoginAsync(
        HybridEdgeOfflineUserLoginRequestV1 request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (!TryResolveBinding(lease, nowUtc, out var binding))
            return Denied("offline_auth_binding_invalid");
        // A password of invalid length is treated like a wrong one, including the one-second
        // delay, and no store access happens.
        if (!IsValidPassword(request.Password))
            return await FailedLoginAsync(PasswordInvalidReason, cancellationToken).ConfigureAwait(false);

        await _store.RetainForPairingAsync(binding, nowUtc, cancellationToken).ConfigureAwait(false);
        string identifierHash;
        try
        {
            // Hashes the typed identifier, so the store is searched by hash and never by the raw
            // identifier.
            identifierHash = HybridEdgeOfflineUserVerifierKdfV1.ComputeIdentifierSha256(request.Identifier);
        }
        catch (ArgumentException)
        {
            // If the hashing helper rejects the identifier with ArgumentException, this is
            // reported as an unprovisioned user after the failure delay.
            return await FailedLoginAsync(UserNotProvisionedReason, cancellationToken).ConfigureAwait(false);
        }

        // This lookup is keyed by business, node and device only, not by the lease's user id. The
        // user is found through the identifier hash.
        var entry = await _store.FindVerifierForDeviceAsync(new HybridEdgeOfflineUserDeviceKeyV1(
            binding.Key.BusinessId,
            binding.Key.NodeId,
            binding.Key.DeviceId), identifierHash, nowUtc, cancellationToken).ConfigureAwait(false);
        // No verifier exists on this device, so the node verifier is tried. The unprovisioned
        // reason is reported if that is missing too.
        if (entry is null)
            return await LoginWithNodeVerifierAsync(request.Password, identifierHash, binding, lease, nowUtc, UserNotProvisionedReason, cancellationToken).ConfigureAwait(false);

        // Snapshot, verify and activate against the same capture. A suspension written while PBKDF2 is
        // running therefore denies the in-flight login instead of having to win a timing race after verify.
        var credentialBinding = CreateCredentialBinding(entry, binding.LeaseIssuedAtUtc);
        var observedSuspension = await _store
            .FindSuspensionAsync(entry.Key, nowUtc, cancellationToken)
            .ConfigureAwait(false);
        bool passwordVerified;
        try
        {
            // The derivation runs before the entry's field checks, so a malformed entry still
            // costs one derivation. A salt or verifier that is not valid Base64 throws
            // FormatException and counts as a failed verification.
            passwordVerified = await VerifyPasswordAsync(
                request.Password, credentialBinding, entry, cancellationToken).ConfigureAwait(false)
                && EntryMatchesCredentialBinding(entry, credentialBinding, nowUtc);
        }
        catch (FormatException)
        {
            passwordVerified = false;
        }
        // A failed device verification still tries the node verifier. If the node verifier is
        // missing or also fails, the password-invalid reason is reported.
        if (!passwordVerified)
            return await LoginWithNodeVerifierAsync(request.Password, identifierHash, binding, lease, nowUtc, PasswordInvalidReason, cancellationToken).ConfigureAwait(false);

        HybridEdgeOfflineUserSetAuthorityV1? userSetAuthority;
        try
        {
            // Resolves the authority by the scope hash of the entry's user id plus the identifier
            // hash just verified. Login demands a fresh authority, while the operational check
            // below accepts a cached one.
            userSetAuthority = await _userSetAuthorityResolver.ResolveAsync(
                lease!,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(entry.Key.UserId),
                identifierHash,
                nowUtc,
                requireFresh: true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // An argument the resolver rejects counts as no authority, which sends the login down
            // the node-verifier path.
            userSetAuthority = null;
        }
        if (userSetAuthority is null
            || !AuthorityMatchesEntry(userSetAuthority, entry, identifierHash, nowUtc))
            return await LoginWithNodeVerifierAsync(request.Password, identifierHash, binding, lease, nowUtc, UserNotProvisionedReason, cancellationToken).ConfigureAwait(false);
        // This is checked only after the authority. An entry without usable principal lease
        // material is denied outright, with no fallback.
        if (!HasUsablePrincipalLease(entry, nowUtc))
            return Denied("offline_auth_binding_invalid");

        // The session ends at the earliest of three expiries. For example, entry 12:00, authority
        // 11:30 and binding 13:00 give 11:30.
        var validUntil = Minimum(entry.ValidUntilUtc, Minimum(userSetAuthority.ValidUntilUtc, binding.ValidUntilUtc));
        var activeSession = new HybridEdgeOfflineUserActiveSessionV1(
            entry.Key,
            entry.VerifierId,
            entry.RoleVersion,
            nowUtc,
            validUntil,
            userSetAuthority.RosterVersionSha256,
            userSetAuthority.BundleSnapshotVersion);
        // An empty window and a refused activation both produce the same denial. The suspension
        // captured before verification is handed to the store here.
        if (validUntil <= nowUtc
            || !await _store.ActivateAsync(activeSession, observedSuspension, nowUtc, cancellationToken).ConfigureAwait(false))
            return Denied("offline_credentials_unavailable");

        return Success(entry, userSetAuthority.Principal, validUntil);
    }

    /// <summary>
    /// Logs in with the node-wide verifier for the typed identifier. If the password, authority and
    /// principal lease material all check out, it writes a device entry derived from that verifier
    /// and activates a session in one store call. The caller chooses the reason reported when no
    /// node verifier exists.
    /// </summary>
    private async Task<HybridEdgeOfflineUserAuthenticationResponseV1> LoginWithNodeVerifierAsync(
        string password,
        string identifierHash,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        LocalNodeDeviceLeaseValidationResult? lease,
        DateTimeOffset nowUtc,
        string reasonWithoutNodeVerifier,
        CancellationToken cancellationToken)
    {
        // The first lookup leaves out legacy bcrypt verifiers. The lookup is repeated with
        // includeLegacyBcrypt only when the first one finds nothing, so the first lookup's
        // verifier is used whenever it finds one.
        var node = await _store.FindNodeVerifierAsync(
            binding.Key.BusinessId,
            binding.Key.NodeId,
            identifierHash,
            cancellationToken).ConfigureAwait(false);
        node ??= await _store.FindNodeVerifierAsync(
            binding.Key.BusinessId,
            binding.Key.NodeId,
            identifierHash,
            cancellationToken,
            includeLegacyBcrypt: true).ConfigureAwait(false);
        if (node is null)
            return await FailedLoginAsync(reasonWithoutNodeVerifier, cancellationToken).ConfigureAwait(false);
        // A wrong node password always reports the password-invalid reason, whatever the caller
        // passed in.
        if (!await VerifyNodePasswordAsync(password, node, cancellationToken).ConfigureAwait(false))
            return await FailedLoginAsync(PasswordInvalidReason, cancellationToken).ConfigureAwait(false);

        HybridEdgeOfflineUserSetAuthorityV1? authority;
        try
        {
            authority = await _userSetAuthorityResolver.ResolveAsync(
                lease!,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(node.UserId),
                identifierHash,
                nowUtc,
                requireFresh: true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            authority = null;
        }
        // Unlike the device path, no permission comparison is made here, because the entry built
        // below takes its permissions from the authority.
        if (authority is null || !AuthorityMatchesNodeVerifier(authority, node, identifierHash, nowUtc))
            return await FailedLoginAsync(UserNotProvisionedReason, cancellationToken).ConfigureAwait(false);
        // Principal lease material starts as the request lease's values. A roster lease stored for
        // this device, user and role version replaces it when one exists.
        if (!TryResolvePrincipalLeaseMaterial(lease, nowUtc, out var principalLeaseToken, out var principalLeaseIssuedAtUtc, out var principalLeaseValidUntilUtc))
            return Denied("offline_auth_binding_invalid");
        var roleLease = await FindRosterLeaseAsync(
            binding.Key.BusinessId,
            binding.Key.NodeId,
            binding.Key.DeviceId,
            node.UserId,
            node.RoleVersion,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
        if (roleLease is not null)
        {
            principalLeaseToken = roleLease.PrincipalLeaseToken;
            principalLeaseIssuedAtUtc = roleLease.IssuedAtUtc;
            principalLeaseValidUntilUtc = roleLease.ExpiresAtUtc;
        }
        var now = nowUtc;
        // Keeps the binding's business, node and device but takes the user id from the node
        // verifier. Position prefers the authority's value and falls back to the node's. The issue
        // time is now, the expiry is the binding's, and the node verifier id is carried through.
        var entry = new HybridEdgeOfflineUserVerifierEntryV1(
            Guid.NewGuid(),
            binding.Key with { UserId = node.UserId },
            node.RoleVersion,
            node.IdentifierSha256s,
            node.Username,
            node.FullName,
            authority.Principal.Position ?? node.Position,
            authority.Principal.GrantedPermissions,
            node.SaltBase64,
            node.VerifierBase64,
            node.Pbkdf2Iterations,
            now,
            binding.ValidUntilUtc,
            principalLeaseToken,
            principalLeaseIssuedAtUtc,
            principalLeaseValidUntilUtc,
            node.VerifierId);
        // The entry's expiry equals the binding's, so the session ends at the earlier of binding
        // and authority. For example, binding 14:00 and authority 13:15 give 13:15.
        var validUntil = Minimum(entry.ValidUntilUtc, authority.ValidUntilUtc);
        var activeSession = new HybridEdgeOfflineUserActiveSessionV1(
            entry.Key,
            entry.VerifierId,
            entry.RoleVersion,
            now,
            validUntil,
            authority.RosterVersionSha256,
            authority.BundleSnapshotVersion);
        // The store writes the device entry and activates the session together. A refusal or an
        // already-closed window is denied.
        if (validUntil <= now || !await _store
            .UpsertFromNodeVerifierAndActivateAsync(entry, activeSession, now, cancellationToken)
            .ConfigureAwait(false))
            return Denied("offline_credentials_unavailable");
        return Success(entry, authority.Principal, validUntil);
    }

    /// <summary>
    /// Task.Delay honors cancellation: a cancelled token throws instead of returning the denial.
    /// </summary>
    private static async Task<HybridEdgeOfflineUserAuthenticationResponseV1> FailedLoginAsync(
        string reason,
        CancellationToken cancellationToken)
    {
        await Task.Delay(FailedLoginDelay, cancellationToken).ConfigureAwait(false);
        return Denied(reason);
    }

    /// <summary>
    /// Suspends operational access on this device and always reports success once the binding
    /// resolves. The suspension targets whoever holds the active session on the device; if no
    /// session is active, it targets the lease's own principal.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserAuthenticationResponseV1> SuspendAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (!TryResolveBinding(lease, nowUtc, out var capturedBinding))
            return Denied("offline_auth_binding_invalid");
        await _store.RetainForPairingAsync(capturedBinding, nowUtc, cancellationToken).ConfigureAwait(false);
        // Operational suspend is keyed by the current physical device.
        var deviceKey = new HybridEdgeOfflineUserDeviceKeyV1(
            capturedBinding.Key.BusinessId,
            capturedBinding.Key.NodeId,
            capturedBinding.Key.DeviceId);
        // Uses the session currently active on this device, whichever user it belongs to. Only
        // when no session is active is the verifier looked up for the lease's own principal and
        // role version.
        var active = await _store.FindActiveSessionForDeviceAsync(deviceKey, nowUtc, cancellationToken).ConfigureAwait(false);
        var current = active?.Verifier;
        if (current is null)
            current = await _store.FindCurrentVerifierAsync(capturedBinding.Key, capturedBinding.RoleVersion, nowUtc, cancellationToken).ConfigureAwait(false);
        // When a session is active, its principal and role version are suspended, not the lease's.
        // The suspension ends at the earlier of the session's and verifier's expiry, or at the
        // binding's expiry when no session is active.
        var suspensionKey = active?.Session.PrincipalKey ?? capturedBinding.Key;
        var suspensionRoleVersion = active?.Session.RoleVersion ?? capturedBinding.RoleVersion;
        var validUntil = active is null
            ? capturedBinding.ValidUntilUtc
            : Minimum(active.Session.ValidUntilUtc, active.Verifier.ValidUntilUtc);
        // A verifier counts as usable only if it belongs to the suspended principal and role
        // version and is valid at this instant. This changes only the reason and expiry in the
        // response; the suspension is written either way.
        var hasUsableVerifier = current is not null
            && current.RoleVersion == suspensionRoleVersion
            && current.IssuedAtUtc <= nowUtc
            && nowUtc < current.ValidUntilUtc
            && SamePrincipalKey(current.Key, suspensionKey);
        await _store.SuspendAsync(
            new HybridEdgeOfflineUserSuspensionV1(suspensionKey, suspensionRoleVersion, nowUtc, validUntil),
            cancellationToken).ConfigureAwait(false);
        return new HybridEdgeOfflineUserAuthenticationResponseV1(
            true,
            hasUsableVerifier ? "local_operational_session_suspended" : "local_operational_session_suspended_without_verifier",
            null,
            hasUsableVerifier ? current!.ValidUntilUtc : null);
    }

    /// <summary>
    /// Reactivates a suspended principal. It needs a newer lease with the same role version, and it
    /// renews the current verifier with the lease's principal lease material and a fresh authority.
    /// If no verifier exists, it can only lift the suspension.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserAuthenticationResponseV1> RenewAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (!TryResolveBinding(lease, nowUtc, out var binding))
            return Denied("offline_auth_binding_invalid");
        if (!TryResolvePrincipalLeaseMaterial(lease, nowUtc, out var principalLeaseToken, out var principalLeaseIssuedAtUtc, out var principalLeaseValidUntilUtc))
            return Denied("offline_verifier_renewal_unavailable");
        await _store.RetainForPairingAsync(binding, nowUtc, cancellationToken).ConfigureAwait(false);
        // No suspension means nothing to renew. This is reported as success with the
        // already-active reason.
        var suspension = await _store.FindSuspensionAsync(binding.Key, nowUtc, cancellationToken).ConfigureAwait(false);
        if (suspension is null)
            return new HybridEdgeOfflineUserAuthenticationResponseV1(
                true,
                "local_operational_session_already_active");

        var current = await _store
            .FindCurrentVerifierAsync(binding.Key, binding.RoleVersion, nowUtc, cancellationToken)
            .ConfigureAwait(false);
        // Requires the suspension's role version and a lease issued strictly after the suspension.
        // For example, a suspension at 10:00 with a lease issued at 10:00 is refused, and a lease
        // issued at 10:01 is accepted.
        if (suspension.RoleVersion != binding.RoleVersion || binding.LeaseIssuedAtUtc <= suspension.SuspendedAtUtc)
            return Denied("offline_verifier_renewal_unavailable");

        // Without a current verifier, the suspension can still be lifted against the new lease's
        // issue time. This returns to an active state without renewing any verifier.
        if (current is null)
        {
            if (await _store.LiftSuspensionAsync(binding.Key, binding.LeaseIssuedAtUtc, cancellationToken).ConfigureAwait(false))
                return new HybridEdgeOfflineUserAuthenticationResponseV1(
                    true,
                    "local_operational_session_already_active");
            return Denied("offline_verifier_renewal_unavailable");
        }
        // EntryMatchesBinding also requires that the verifier does not outlive the new binding.
        if (!EntryMatchesBinding(current, binding, nowUtc))
            return Denied("offline_verifier_renewal_unavailable");

        HybridEdgeOfflineUserSetAuthorityV1? authority;
        try
        {
            // The first identifier hash stands for the user. EntryMatchesBinding has already
            // ensured there are one to three hashes, so index zero exists.
            authority = await _userSetAuthorityResolver.ResolveAsync(
                lease!,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(current.Key.UserId),
                current.IdentifierSha256s[0],
                nowUtc,
                requireFresh: true,
                cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            authority = null;
        }
        if (authority is null || !AuthorityMatchesEntry(authority, current, current.IdentifierSha256s[0], nowUtc))
            return Denied("offline_verifier_renewal_unavailable");

        // The renewed window ends at the earlier of binding and authority.
        var validUntil = Minimum(binding.ValidUntilUtc, authority.ValidUntilUtc);
        // The suspension read above goes back to the store, which renews the verifier, attaches
        // the new principal lease material and reactivates it. A null result means the store
        // declined.
        var renewed = await _store.RenewAndActivateAsync(
            binding.Key,
            current.VerifierId,
            suspension,
            nowUtc,
            validUntil,
            principalLeaseToken,
            principalLeaseIssuedAtUtc,
            principalLeaseValidUntilUtc,
            cancellationToken).ConfigureAwait(false);
        return renewed is null
            ? Denied("offline_verifier_renewal_unavailable")
            : Success(renewed);
    }

    /// <summary>
    /// Deletes the operational suspension for the paired lease's principal when the store accepts
    /// the lease's issue time. Returns false, without touching the store, if the binding does not
    /// resolve.
    /// </summary>
    internal async Task<bool> ResumeAfterCloudVerifiedPairingAsync(
        LocalNodeDeviceLeaseValidationResult pairedLease,
        CancellationToken cancellationToken)
    {
        var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (!TryResolveBinding(pairedLease, nowUtc, out var binding))
            return false;
        return await _store.DeleteOperationalSuspensionForCloudVerifiedPairingAsync(
            binding.Key, binding.LeaseIssuedAtUtc, nowUtc, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Projects the full authorization down to its state and drops the grant.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserOperationalAccessStateV1> GetOperationalAccessStateAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
        => (await ResolveOperationalAuthorizationAsync(lease, cancellationToken).ConfigureAwait(false)).State;

    /// <summary>
    /// Decides whether a request may act, and with which lease. An active session for the lease's
    /// own principal allows the transport lease as is. An active session for another principal on
    /// the device yields a grant built from that session's verifier. With no session, a suspension
    /// blocks access.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserOperationalAuthorizationV1> ResolveOperationalAuthorizationAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        try
        {
            var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // Uses the transport lease inside the request lease when there is one; the binding,
            // authority and grant all use it.
            var transportLease = lease?.OfflineAuthenticationTransportLease ?? lease;
            if (!TryResolveBinding(transportLease, nowUtc, out var binding))
                return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);
            await _store.RetainForPairingAsync(binding, nowUtc, cancellationToken).ConfigureAwait(false);
            var deviceKey = new HybridEdgeOfflineUserDeviceKeyV1(
                binding.Key.BusinessId,
                binding.Key.NodeId,
                binding.Key.DeviceId);
            var active = await _store.FindActiveSessionForDeviceAsync(deviceKey, nowUtc, cancellationToken).ConfigureAwait(false);
            // On a managed LAN, an online sign-in newer than the active session by more than the
            // margin ends that session, and the device's session is then read again.
            if (active is not null
                && binding.IsManagedLanSession
                && SamePrincipalKey(active.Session.PrincipalKey, binding.Key)
                && binding.LeaseIssuedAtUtc - ManagedLanSignInClockMargin > active.Session.ActivatedAtUtc
                && await TryEndActiveSessionAfterOnlineSignInAsync(
                    binding.Key,
                    binding.LeaseIssuedAtUtc - ManagedLanSignInClockMargin,
                    cancellationToken).ConfigureAwait(false))
                active = await _store.FindActiveSessionForDeviceAsync(deviceKey, nowUtc, cancellationToken).ConfigureAwait(false);
            // A session for exactly this principal and role version allows access with the
            // transport lease unchanged.
            if (active is not null
                && SamePrincipalKey(active.Session.PrincipalKey, binding.Key)
                && active.Session.RoleVersion == binding.RoleVersion)
                return new HybridEdgeOfflineUserOperationalAuthorizationV1(
                    HybridEdgeOfflineUserOperationalAccessStateV1.Allowed,
                    transportLease!);

            // A session for another principal or role version is honored by a grant built from
            // that session's verifier and authority instead of from the lease's identity.
            if (active is not null)
            {
                // A node-sourced entry may pick up a current roster lease. The entry must still
                // carry usable principal lease material and at least one identifier hash.
                var entry = await WithCurrentRosterLeaseAsync(active.Verifier, active.Session.ActivatedAtUtc, nowUtc, cancellationToken).ConfigureAwait(false);
                if (!HasUsablePrincipalLease(entry, nowUtc) || entry.IdentifierSha256s.IsDefaultOrEmpty)
                    return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);

                var identifierSha256 = entry.IdentifierSha256s[0];
                // A non-fresh authority is accepted here, so an already activated session keeps
                // working on a cached authority.
                var authority = await _userSetAuthorityResolver.ResolveAsync(
                        transportLease!,
                        HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(entry.Key.UserId),
                        identifierSha256,
                        nowUtc,
                        requireFresh: false,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (authority is null
                    || !AuthorityMatchesEntry(authority, entry, identifierSha256, nowUtc))
                    return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);

                // The grant lasts until the earliest of four expiries. For example, session 15:00,
                // entry 16:00, authority 14:40 and binding 15:30 give 14:40.
                var validUntil = Minimum(
                    active.Session.ValidUntilUtc,
                    Minimum(entry.ValidUntilUtc, Minimum(authority.ValidUntilUtc, binding.ValidUntilUtc)));
                var grant = LocalNodeDeviceLeaseValidationResult.FromOfflineAuthentication(
                    transportLease!,
                    entry,
                    authority.Principal,
                    active.Session.ActivatedAtUtc,
                    validUntil);
                return new HybridEdgeOfflineUserOperationalAuthorizationV1(
                    HybridEdgeOfflineUserOperationalAccessStateV1.Allowed,
                    grant);
            }

            // With no active session, access is allowed unless the lease's principal is suspended.
            var suspension = await _store.FindSuspensionAsync(binding.Key, nowUtc, cancellationToken).ConfigureAwait(false);
            return suspension is null
                ? new HybridEdgeOfflineUserOperationalAuthorizationV1(
                    HybridEdgeOfflineUserOperationalAccessStateV1.Allowed,
                    transportLease!)
                : OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Suspended);
        }
        catch (Exception ex) when (
            ex is HybridEdgeOfflineUserStoreUnavailableException or HybridEdgeBundleClockUnavailableException
            or ArgumentException or InvalidOperationException or CryptographicException)
        {
            return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);
        }
    }

    /// <summary>
    /// Authorizes a local payment using the payment-specific binding resolver. Access is allowed
    /// with the request lease itself, and only if the principal is not suspended and any active
    /// session on the device agrees with the binding.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserOperationalAuthorizationV1> ResolveLocalCurrentPaymentAuthorizationAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        try
        {
            var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // We still require an unsuspended, non-conflicting session on this device and the configured tenant/node.
            if (!HybridEdgeOfflineUserAuthenticationBinding.TryResolveLocalCurrentPayment(
                    _configurationService,
                    lease,
                    nowUtc,
                    out var binding))
                return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);
            await _store.RetainForPairingAsync(binding, nowUtc, cancellationToken).ConfigureAwait(false);
            // The suspension is checked before the session, so a suspended principal gets
            // Suspended even when a session is active.
            if (await _store.FindSuspensionAsync(binding.Key, nowUtc, cancellationToken).ConfigureAwait(false) is not null)
                return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Suspended);

            var active = await _store.FindActiveSessionForDeviceAsync(new HybridEdgeOfflineUserDeviceKeyV1(
                binding.Key.BusinessId, binding.Key.NodeId, binding.Key.DeviceId), nowUtc, cancellationToken).ConfigureAwait(false);
            // With no active session on the device, the request lease is allowed as is.
            if (active is null)
                return new HybridEdgeOfflineUserOperationalAuthorizationV1(
                    HybridEdgeOfflineUserOperationalAccessStateV1.Allowed,
                    lease!);
            // An active session must belong to this principal and role version and must not
            // outlive the binding or its verifier. Its verifier must still match the binding field
            // by field.
            if (!SamePrincipalKey(active.Session.PrincipalKey, binding.Key)
                || active.Session.RoleVersion != binding.RoleVersion
                || active.Session.ValidUntilUtc > binding.ValidUntilUtc
                || active.Session.ValidUntilUtc > active.Verifier.ValidUntilUtc
                || !ActiveVerifierMatchesBinding(active.Verifier, binding, nowUtc))
                return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);
            return new HybridEdgeOfflineUserOperationalAuthorizationV1(
                HybridEdgeOfflineUserOperationalAccessStateV1.Allowed,
                lease!);
        }
        catch (Exception ex) when (
            ex is HybridEdgeOfflineUserStoreUnavailableException or HybridEdgeBundleClockUnavailableException
            or ArgumentException or InvalidOperationException or CryptographicException)
        {
            return OperationalAuthorization(HybridEdgeOfflineUserOperationalAccessStateV1.Unavailable);
        }
    }

    /// <summary>
    /// Second approval limited to principals who may hold a cash shift.
    /// </summary>
    internal Task<HybridEdgeOfflineUserSecondApprovalCredentialV1?> VerifyCashShiftReceiverAsync(
        string receiverUserId,
        string password,
        LocalNodeDeviceLeaseValidationResult? actorLease,
        CancellationToken cancellationToken) =>
        VerifySecondApproverAsync(receiverUserId, password, actorLease, cancellationToken, CanHoldCashShift);

    /// <summary>
    /// Business owners qualify whatever their permissions are. Anyone else needs one of the two
    /// listed permissions, matched case-sensitively.
    /// </summary>
    internal static bool CanHoldCashShift(PosOfflineUserPrincipalV1 principal) =>
        principal.IsBusinessOwner || principal.GrantedPermissions.Contains("CanManageCashShift", StringComparer.Ordinal)
        || principal.GrantedPermissions.Contains("CanManageExpenses", StringComparer.Ordinal);

    /// <summary>
    /// Lists the staff who may receive a cash shift from the lease's user, judged by cached
    /// authorities only. Any listed failure, including a bad binding, gives an empty list, while
    /// cancellation propagates.
    /// </summary>
    internal async Task<IReadOnlyList<(string UserId, string FullName)>> ReadCashShiftReceiversAsync(
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        try
        {
            var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            if (!TryResolveBinding(lease, nowUtc, out var binding))
                return [];
            var people = await _store.ReadSignInStaffAsync(
                binding.Key.BusinessId,
                binding.Key.NodeId,
                cancellationToken).ConfigureAwait(false);
            var receivers = new List<(string UserId, string FullName)>();
            // Only the first 200 staff records, in store order, are considered, so people after
            // them never appear.
            foreach (var person in people.Take(200))
            {
                // The lease's own user is never offered as a receiver.
                if (string.Equals(person.UserId, binding.Key.UserId, StringComparison.Ordinal))
                    continue;
                var scope = HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(person.UserId);
                // Uses the cached authority only; no fresh resolution is made per person, and a
                // missing or expired cache entry leaves the person out.
                var authority = await _userSetAuthorityResolver.ResolveCachedAsync(
                        lease!,
                        scope,
                        person.IdentifierSha256,
                        nowUtc,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (authority is not null
                    && authority.CapturedAtUtc <= nowUtc
                    && nowUtc < authority.ValidUntilUtc
                    && CanHoldCashShift(authority.Principal))
                    receivers.Add((person.UserId, person.FullName));
            }
            // Sorts by full name, case-insensitively, with Turkish culture rules.
            return [.. receivers
                .OrderBy(person => person.FullName, StringComparer.Create(
                    System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true))];
        }
        catch (Exception ex) when (ex is HybridEdgeOfflineUserStoreUnavailableException
            or HybridEdgeBundleClockUnavailableException or ArgumentException or InvalidOperationException
            or CryptographicException or FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// Checks a second person's password on the actor's device and returns a time-limited approval
    /// credential, or null. Any rejection or listed failure gives null, never an exception, except
    /// cancellation.
    /// </summary>
    internal async Task<HybridEdgeOfflineUserSecondApprovalCredentialV1?> VerifySecondApproverAsync(
        string approverUserId,
        string password,
        LocalNodeDeviceLeaseValidationResult? actorLease,
        CancellationToken cancellationToken,
        Func<PosOfflineUserPrincipalV1, bool>? principalRule = null)
    {
        try
        {
            var nowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
            // The approver id must be a lowercase hyphenated GUID exactly as Guid formats it with
            // "D". An uppercase or braced form parses but fails the round-trip comparison. The
            // approver must also differ from the actor.
            if (!TryResolveBinding(actorLease, nowUtc, out var actorBinding)
                || !TryCanonicalGuid(approverUserId, out var approverId)
                || !IsValidPassword(password)
                || string.Equals(actorBinding.Key.UserId, approverId.ToString("D"), StringComparison.Ordinal))
                return null;

            await _store.RetainForPairingAsync(actorBinding, nowUtc, cancellationToken).ConfigureAwait(false);
            var approverKey = new HybridEdgeOfflineUserPrincipalDeviceKeyV1(
                actorBinding.Key.BusinessId,
                actorBinding.Key.NodeId,
                actorBinding.Key.DeviceId,
                approverId.ToString("D"));
            // The approver's verifier on this device is tried first. If it is missing or fails any
            // check, the node verifier is tried, so a device-level rejection is not final.
            var deviceVerifier = await _store
                .FindCurrentVerifierForPrincipalAsync(approverKey, nowUtc, cancellationToken)
                .ConfigureAwait(false);
            var pairedDeviceApprover = deviceVerifier is null
                ? null
                : await VerifyDeviceSecondApproverAsync(deviceVerifier, approverKey, password, actorBinding, actorLease!, nowUtc, cancellationToken, principalRule).ConfigureAwait(false);
            return pairedDeviceApprover is not null
                ? pairedDeviceApprover
                : await VerifyNodeSecondApproverAsync(approverKey, password, actorBinding, actorLease!, nowUtc, cancellationToken, principalRule).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HybridEdgeOfflineUserStoreUnavailableException
            or HybridEdgeBundleClockUnavailableException or ArgumentException or InvalidOperationException
            or CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Approves with the approver's verifier on this device. A suspension, missing identifiers or
    /// unusable principal lease material rejects before any derivation. The password, the entry
    /// fields and a cached authority must then all match.
    /// </summary>
    private async Task<HybridEdgeOfflineUserSecondApprovalCredentialV1?> VerifyDeviceSecondApproverAsync(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 approverKey,
        string password,
        HybridEdgeOfflineUserAuthenticationBindingV1 actorBinding,
        LocalNodeDeviceLeaseValidationResult actorLease,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        Func<PosOfflineUserPrincipalV1, bool>? principalRule = null)
    {
        if (await _store.FindSuspensionAsync(approverKey, nowUtc, cancellationToken).ConfigureAwait(false) is not null
            || entry.IdentifierSha256s.IsDefaultOrEmpty || !HasUsablePrincipalLease(entry, nowUtc))
            return null;
        // The credential binding is built from the approver's entry, with only the actor's lease
        // issue time taken from outside. The derivation therefore mixes in the approver's own key
        // and role version.
        var bindingForPassword = CreateCredentialBinding(entry, actorBinding.LeaseIssuedAtUtc);
        if (!await VerifyPasswordAsync(password, bindingForPassword, entry, cancellationToken).ConfigureAwait(false)
            || !EntryMatchesCredentialBinding(entry, bindingForPassword, nowUtc))
            return null;
        var authority = await _userSetAuthorityResolver.ResolveCachedAsync(
                actorLease,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(entry.Key.UserId),
                entry.IdentifierSha256s[0],
                nowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        // && binds tighter than ||, so the principal rule is consulted only when one was supplied.
        if (authority is null
            || !AuthorityMatchesEntry(authority, entry, entry.IdentifierSha256s[0], nowUtc)
            || principalRule is not null && !principalRule(authority.Principal))
            return null;
        // The credential lasts until the earliest of approver entry, authority and actor binding.
        var validUntil = Minimum(entry.ValidUntilUtc, Minimum(authority.ValidUntilUtc, actorBinding.ValidUntilUtc));
        if (validUntil <= nowUtc)
            return null;
        // The credential records both the actor and the approver, each with a role version.
        return new HybridEdgeOfflineUserSecondApprovalCredentialV1(
            actorBinding.Key,
            actorBinding.RoleVersion,
            entry.Key.UserId,
            entry.RoleVersion,
            validUntil);
    }

    /// <summary>
    /// Approves with the node-wide verifier for the approver's user id. Suspension is still checked
    /// with the device-scoped approver key, and a cached authority plus the optional principal rule
    /// decide the outcome.
    /// </summary>
    private async Task<HybridEdgeOfflineUserSecondApprovalCredentialV1?> VerifyNodeSecondApproverAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 approverKey,
        string password,
        HybridEdgeOfflineUserAuthenticationBindingV1 actorBinding,
        LocalNodeDeviceLeaseValidationResult actorLease,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken,
        Func<PosOfflineUserPrincipalV1, bool>? principalRule = null)
    {
        var node = await _store.FindNodeVerifierForUserAsync(
                approverKey.BusinessId,
                approverKey.NodeId,
                approverKey.UserId,
                cancellationToken)
            .ConfigureAwait(false);
        // The suspension lookup runs before the password check, so a suspended approver costs no
        // derivation.
        if (node is null
            || await _store.FindSuspensionAsync(approverKey, nowUtc, cancellationToken).ConfigureAwait(false) is not null
            || !await VerifyNodePasswordAsync(password, node, cancellationToken).ConfigureAwait(false))
            return null;
        // Only the node's first identifier hash is used to resolve and match the authority.
        var identifierSha256 = node.IdentifierSha256s[0];
        var authority = await _userSetAuthorityResolver.ResolveCachedAsync(
                actorLease,
                HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(node.UserId),
                identifierSha256,
                nowUtc,
                cancellationToken)
            .ConfigureAwait(false);
        if (authority is null
            || !AuthorityMatchesNodeVerifier(authority, node, identifierSha256, nowUtc)
            || principalRule is not null && !principalRule(authority.Principal))
            return null;
        // On this path, only the authority and the actor binding limit the credential's lifetime.
        var validUntil = Minimum(authority.ValidUntilUtc, actorBinding.ValidUntilUtc);
        return validUntil <= nowUtc ? null
            : new HybridEdgeOfflineUserSecondApprovalCredentialV1(
                actorBinding.Key,
                actorBinding.RoleVersion,
                node.UserId,
                node.RoleVersion,
                validUntil);
    }

    /// <summary>
    /// Delegates to the shared binding resolver with the configured service. The payment path uses
    /// TryResolveLocalCurrentPayment instead.
    /// </summary>
    private bool TryResolveBinding(
        LocalNodeDeviceLeaseValidationResult? lease,
        DateTimeOffset nowUtc,
        out HybridEdgeOfflineUserAuthenticationBindingV1 binding) =>
        HybridEdgeOfflineUserAuthenticationBinding.TryResolve(
            _configurationService,
            lease,
            nowUtc,
            out binding);

    /// <summary>
    /// Returns null when no roster lease service is configured, when nothing is stored, or when the
    /// stored lease claims an issue time later than now.
    /// </summary>
    private async Task<HybridEdgeOfflineRosterLeaseEntryV1?> FindRosterLeaseAsync(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        if (_rosterLeases is null)
            return null;
        var roleLease = await _rosterLeases
            .FindAsync(businessId, nodeId, deviceId, userId, roleVersion, cancellationToken)
            .ConfigureAwait(false);
        return roleLease is not null && roleLease.IssuedAtUtc <= nowUtc ? roleLease : null;
    }

    /// <summary>
    /// Device entries come back unchanged; only entries built from a node verifier look up the
    /// roster lease. For example, for a session activated at 09:00, a roster lease issued at 09:05
    /// is ignored.
    /// </summary>
    private async Task<HybridEdgeOfflineUserVerifierEntryV1> WithCurrentRosterLeaseAsync(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        if (!entry.IsFromNodeVerifier)
            return entry;
        var roleLease = await FindRosterLeaseAsync(
            entry.Key.BusinessId,
            entry.Key.NodeId,
            entry.Key.DeviceId,
            entry.Key.UserId,
            entry.RoleVersion,
            nowUtc,
            cancellationToken).ConfigureAwait(false);
        // A future or insufficient roster lease must not overwrite/mask the usable principal lease
        // already captured by the immutable session. A changed current lookup always wins.
        return roleLease is null || roleLease.IssuedAtUtc > activatedAtUtc
            || string.Equals(roleLease.PrincipalLeaseToken, entry.PrincipalLeaseToken, StringComparison.Ordinal)
            ? entry
            : entry with
            {
                PrincipalLeaseToken = roleLease.PrincipalLeaseToken,
                PrincipalLeaseIssuedAtUtc = roleLease.IssuedAtUtc,
                PrincipalLeaseValidUntilUtc = roleLease.ExpiresAtUtc,
            };
    }

    /// <summary>
    /// Reads the request lease's principal lease token and times, defaulting to empty and default
    /// when the lease is null. Accepts them only if the token passes the format check with an 8192
    /// limit, both times have zero offset, the issue time is set and not after now, and expiry
    /// follows issue. Expiry is not compared with now.
    /// </summary>
    private static bool TryResolvePrincipalLeaseMaterial(
        LocalNodeDeviceLeaseValidationResult? lease,
        DateTimeOffset nowUtc,
        out string token,
        out DateTimeOffset issuedAtUtc,
        out DateTimeOffset validUntilUtc)
    {
        token = lease?.PrincipalLeaseToken ?? string.Empty;
        issuedAtUtc = lease?.LeaseIssuedAtUtc ?? default;
        validUntilUtc = lease?.PrincipalLeaseExpiresAtUtc ?? default;
        return HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(token, 8192)
            && issuedAtUtc != default && issuedAtUtc.Offset == TimeSpan.Zero && issuedAtUtc <= nowUtc
            && validUntilUtc.Offset == TimeSpan.Zero && validUntilUtc > issuedAtUtc;
    }

    /// <summary>
    /// Applies the same rules to the material stored on an entry. A null issue or expiry time fails
    /// the pattern match.
    /// </summary>
    private static bool HasUsablePrincipalLease(HybridEdgeOfflineUserVerifierEntryV1 entry, DateTimeOffset nowUtc) =>
        HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(entry.PrincipalLeaseToken, 8192)
        && entry.PrincipalLeaseIssuedAtUtc is { } issued && issued.Offset == TimeSpan.Zero && issued <= nowUtc
        && entry.PrincipalLeaseValidUntilUtc is { } expires && expires.Offset == TimeSpan.Zero && expires > issued;

    /// <summary>
    /// Accepts "D" format only when it matches Guid's own lowercase rendering. For example, an
    /// all-uppercase GUID parses but fails the ordinal comparison.
    /// </summary>
    private static bool TryCanonicalGuid(string value, out Guid result) =>
        Guid.TryParseExact(value, "D", out result) && string.Equals(value, result.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// A store outage is reported as false, so the caller keeps the session it already found
    /// instead of failing the whole check. Other exceptions propagate.
    /// </summary>
    private async Task<bool> TryEndActiveSessionAfterOnlineSignInAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key,
        DateTimeOffset signedInAtUtc,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _store.EndActiveSessionAfterOnlineSignInAsync(key, signedInAtUtc, cancellationToken).ConfigureAwait(false);
        }
        catch (HybridEdgeOfflineUserStoreUnavailableException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares business, node, device and user field by field with ordinal string rules, whatever
    /// equality the key type defines.
    /// </summary>
    private static bool SamePrincipalKey(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 left,
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 right) =>
        left.BusinessId == right.BusinessId
        && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
        && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal)
        && string.Equals(left.UserId, right.UserId, StringComparison.Ordinal);

    /// <summary>
    /// Builds a state-only authorization that carries no lease.
    /// </summary>
    private static HybridEdgeOfflineUserOperationalAuthorizationV1 OperationalAuthorization(
        HybridEdgeOfflineUserOperationalAccessStateV1 state) => new(state);

    /// <summary>
    /// Verifies a password against a device entry. Zero iterations with an empty salt selects
    /// bcrypt. Otherwise PBKDF2 is used, with exactly 310000 iterations and a 32-byte salt and
    /// verifier. A null or non-conforming entry still runs one full derivation against random
    /// 32-byte values, and the result is false because the entry is null or the comparison is
    /// against random bytes. A salt or verifier that is not valid Base64 throws FormatException to
    /// the caller.
    /// </summary>
    private async Task<bool> VerifyPasswordAsync(
        string password,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        HybridEdgeOfflineUserVerifierEntryV1? entry,
        CancellationToken cancellationToken)
    {
        if (entry?.Pbkdf2Iterations == 0 && entry.SaltBase64 == "")
            return await VerifyBcryptAsync(password, entry.VerifierBase64, cancellationToken).ConfigureAwait(false);

        byte[]? randomSalt = null;
        byte[]? storedVerifier = null;
        byte[]? candidate = null;
        try
        {
            if (entry?.Pbkdf2Iterations == 310000)
            {
                randomSalt = Convert.FromBase64String(entry.SaltBase64);
                storedVerifier = Convert.FromBase64String(entry.VerifierBase64);
            }
            if (randomSalt is not { Length: 32 } || storedVerifier is not { Length: 32 })
            {
                // Clears any decoded salt before random bytes replace it.
                CryptographicOperations.ZeroMemory(randomSalt);
                randomSalt = RandomNumberGenerator.GetBytes(32);
                storedVerifier = RandomNumberGenerator.GetBytes(32);
            }

            // Node-sourced entries use the node derivation, which takes no device id.
            candidate = await DeriveVerifierAsync(password, randomSalt, binding, entry?.IsFromNodeVerifier == true, cancellationToken).ConfigureAwait(false);
            // The comparison runs in fixed time. The finally block then zeroes salt, stored
            // verifier and candidate, whether the comparison succeeded or threw.
            return entry is not null
                && CryptographicOperations.FixedTimeEquals(candidate, storedVerifier);
        }
        finally
        {
            Zero(randomSalt);
            Zero(storedVerifier);
            Zero(candidate);
        }
    }

    /// <summary>
    /// Derives a candidate verifier under the shared semaphore. The node variant leaves the device
    /// id out of the inputs, so its result does not depend on which device of the node is used.
    /// </summary>
    private async Task<byte[]> DeriveVerifierAsync(
        string password,
        byte[] randomSalt,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        bool nodeVerifier,
        CancellationToken cancellationToken)
    {
        // The wait sits before the try: a cancelled wait throws without holding a slot, so Release
        // runs only after a successful wait.
        await _derivationAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return nodeVerifier
                ? HybridEdgeOfflineUserVerifierKdfV1.DeriveNodeVerifier(
                    password,
                    randomSalt,
                    binding.Key.BusinessId,
                    binding.Key.NodeId,
                    binding.Key.UserId,
                    binding.RoleVersion)
                : HybridEdgeOfflineUserVerifierKdfV1.DeriveVerifier(
                    password,
                    randomSalt,
                    binding.Key.BusinessId,
                    binding.Key.NodeId,
                    binding.Key.DeviceId,
                    binding.Key.UserId,
                    binding.RoleVersion);
        }
        finally
        {
            _derivationAdmission.Release();
        }
    }

    /// <summary>
    /// Checks a legacy bcrypt verifier: the Base64 text must pass the canonical check, is decoded
    /// to ASCII bcrypt text, and is verified under the shared semaphore. A malformed salt or
    /// argument counts as a mismatch.
    /// </summary>
    private async Task<bool> VerifyBcryptAsync(string password, string verifierBase64, CancellationToken cancellationToken)
    {
        if (!HybridEdgeOfflineUserNodeVerifierV1.IsCanonicalBcryptVerifierBase64(verifierBase64))
            return false;
        var hashBytes = Convert.FromBase64String(verifierBase64);
        try
        {
            var hash = Encoding.ASCII.GetString(hashBytes);
            // The wait is inside the outer try, so the decoded bytes are cleared even when waiting
            // is cancelled.
            await _derivationAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return BCrypt.Net.BCrypt.Verify(password, hash, false, HashType.SHA256);
            }
            catch (SaltParseException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            finally
            {
                _derivationAdmission.Release();
            }
        }
        finally
        {
            Zero(hashBytes);
        }
    }

    /// <summary>
    /// Verifies a password against a node verifier. Bcrypt verifiers go to VerifyBcryptAsync.
    /// PBKDF2 verifiers must have 310000 iterations and a 32-byte salt and verifier. Unlike the
    /// device path, a non-conforming verifier returns false before any derivation.
    /// </summary>
    private async Task<bool> VerifyNodePasswordAsync(
        string password,
        HybridEdgeOfflineUserNodeVerifierEntryV1 node,
        CancellationToken cancellationToken)
    {
        if (node.IsBcrypt)
            return await VerifyBcryptAsync(password, node.VerifierBase64, cancellationToken).ConfigureAwait(false);

        byte[]? salt = null;
        byte[]? stored = null;
        byte[]? candidate = null;
        try
        {
            salt = Convert.FromBase64String(node.SaltBase64);
            stored = Convert.FromBase64String(node.VerifierBase64);
            // Iteration count and lengths are checked after decoding but before taking a semaphore
            // slot.
            if (node.Pbkdf2Iterations != 310000
                || salt.Length != 32 || stored.Length != 32)
                return false;
            await _derivationAdmission.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                candidate = HybridEdgeOfflineUserVerifierKdfV1.DeriveNodeVerifier(
                    password,
                    salt,
                    node.BusinessId,
                    node.NodeId,
                    node.UserId,
                    node.RoleVersion);
            }
            finally
            {
                _derivationAdmission.Release();
            }
            return CryptographicOperations.FixedTimeEquals(candidate, stored);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
        finally
        {
            Zero(salt);
            Zero(stored);
            Zero(candidate);
        }
    }

    /// <summary>
    /// The authority must be within its capture-to-expiry window, have a password credential, match
    /// the node's role version, list the identifier hash that the node also lists, and carry the
    /// scope hash of the node's user id. Permissions are not compared.
    /// </summary>
    private static bool AuthorityMatchesNodeVerifier(
        HybridEdgeOfflineUserSetAuthorityV1 authority,
        HybridEdgeOfflineUserNodeVerifierEntryV1 node,
        string identifierSha256,
        DateTimeOffset nowUtc) =>
        authority.CapturedAtUtc <= nowUtc && nowUtc < authority.ValidUntilUtc
        && authority.Principal.PasswordCredentialConfigured
        && authority.Principal.RoleVersion == node.RoleVersion
        && authority.Principal.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal)
        && node.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal)
        && string.Equals(
            authority.Principal.UserScopeSha256,
            HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(node.UserId),
            StringComparison.Ordinal);

    /// <summary>
    /// Adds to ActiveVerifierMatchesBinding the rule that the entry may not outlive the binding;
    /// renewal depends on it.
    /// </summary>
    private static bool EntryMatchesBinding(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        DateTimeOffset nowUtc) =>
        ActiveVerifierMatchesBinding(entry, binding, nowUtc) && entry.ValidUntilUtc <= binding.ValidUntilUtc;

    /// <summary>
    /// Checks an entry against a lease-derived binding at this instant. It needs a non-empty
    /// verifier id, the same role version, an issue time no later than now with expiry after now,
    /// the 310000-iteration form, and one to three lowercase SHA-256 identifier hashes. It also
    /// needs the permission list in the same order and the same business, node, device and user.
    /// </summary>
    private static bool ActiveVerifierMatchesBinding(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        DateTimeOffset nowUtc) =>
        entry.VerifierId != Guid.Empty
        && entry.RoleVersion == binding.RoleVersion
        && entry.IssuedAtUtc <= nowUtc
        && nowUtc < entry.ValidUntilUtc
        && entry.Pbkdf2Iterations == 310000
        && !entry.IdentifierSha256s.IsDefault
        && entry.IdentifierSha256s.Length is > 0 and <= 3
        && entry.IdentifierSha256s.All(HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256)
        && entry.GrantedPermissions.SequenceEqual(binding.GrantedPermissions)
        && string.Equals(entry.Key.NodeId, binding.Key.NodeId, StringComparison.Ordinal)
        && string.Equals(entry.Key.DeviceId, binding.Key.DeviceId, StringComparison.Ordinal)
        && string.Equals(entry.Key.UserId, binding.Key.UserId, StringComparison.Ordinal)
        && entry.Key.BusinessId == binding.Key.BusinessId;

    /// <summary>
    /// Builds a binding from the entry itself, taking only the lease issue time from the caller. It
    /// supplies the key and role version that the derivation mixes in.
    /// </summary>
    private static HybridEdgeOfflineUserAuthenticationBindingV1 CreateCredentialBinding(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        DateTimeOffset leaseIssuedAtUtc) =>
        new(
            entry.Key,
            entry.RoleVersion,
            entry.GrantedPermissions,
            leaseIssuedAtUtc,
            entry.ValidUntilUtc);

    /// <summary>
    /// Same field rules as ActiveVerifierMatchesBinding, but the whole key is compared with Equals.
    /// Because callers build the binding from the same entry, this mainly re-checks the entry's own
    /// validity at nowUtc.
    /// </summary>
    private static bool EntryMatchesCredentialBinding(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        HybridEdgeOfflineUserAuthenticationBindingV1 binding,
        DateTimeOffset nowUtc) =>
        entry.VerifierId != Guid.Empty
        && entry.RoleVersion == binding.RoleVersion
        && entry.IssuedAtUtc <= nowUtc
        && nowUtc < entry.ValidUntilUtc
        && entry.Pbkdf2Iterations == 310000
        && !entry.IdentifierSha256s.IsDefault
        && entry.IdentifierSha256s.Length is > 0 and <= 3
        && entry.IdentifierSha256s.All(HybridEdgeOfflineUserVerifierKdfV1.IsLowercaseSha256)
        && entry.GrantedPermissions.SequenceEqual(binding.GrantedPermissions)
        && binding.Key.Equals(entry.Key);

    /// <summary>
    /// Like AuthorityMatchesNodeVerifier, but it also requires the authority's permission list to
    /// equal the entry's, in the same order. The entry's own identifier list is not consulted.
    /// </summary>
    private static bool AuthorityMatchesEntry(
        HybridEdgeOfflineUserSetAuthorityV1 authority,
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        string identifierSha256,
        DateTimeOffset nowUtc) =>
        authority.CapturedAtUtc <= nowUtc
        && nowUtc < authority.ValidUntilUtc
        && authority.Principal.PasswordCredentialConfigured
        && authority.Principal.RoleVersion == entry.RoleVersion
        && authority.Principal.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal)
        && authority.Principal.GrantedPermissions.SequenceEqual(
            entry.GrantedPermissions,
            StringComparer.Ordinal)
        && string.Equals(
            authority.Principal.UserScopeSha256,
            HybridEdgeOfflineUserSetAuthorityResolver.ComputeUserScopeSha256(entry.Key.UserId),
            StringComparison.Ordinal);

    /// <summary>
    /// All session data comes from the stored entry, including its own expiry; provisioning and
    /// renewal use this form.
    /// </summary>
    private static HybridEdgeOfflineUserAuthenticationResponseV1 Success(HybridEdgeOfflineUserVerifierEntryV1 entry) =>
        new(
            true,
            "offline_authentication_succeeded",
            new HybridEdgeOfflineUserSessionV1(
                entry.Key.UserId,
                entry.Username,
                entry.FullName,
                entry.Position,
                entry.Key.BusinessId,
                entry.RoleVersion,
                entry.GrantedPermissions,
                entry.ValidUntilUtc),
            entry.ValidUntilUtc);

    /// <summary>
    /// Identity comes from the entry, while position, role version and permissions come from the
    /// authority's principal. The expiry is the window the caller computed.
    /// </summary>
    private static HybridEdgeOfflineUserAuthenticationResponseV1 Success(
        HybridEdgeOfflineUserVerifierEntryV1 entry,
        PosOfflineUserPrincipalV1 principal,
        DateTimeOffset validUntilUtc) =>
        new(
            true,
            "offline_authentication_succeeded",
            new HybridEdgeOfflineUserSessionV1(
                entry.Key.UserId,
                entry.Username,
                entry.FullName,
                principal.Position,
                entry.Key.BusinessId,
                principal.RoleVersion,
                principal.GrantedPermissions,
                validUntilUtc),
            validUntilUtc);

    /// <summary>
    /// Denials carry no session and no expiry. Every call in this class passes only a reason, so
    /// retry-after stays null.
    /// </summary>
    private static HybridEdgeOfflineUserAuthenticationResponseV1 Denied(
        string reason,
        int? retryAfterSeconds = null) =>
        new(false, reason, null, null, retryAfterSeconds);

    /// <summary>
    /// A password is invalid if it is null, empty, longer than 128 UTF-16 characters, or over 512
    /// UTF-8 bytes.
    /// </summary>
    private static bool IsValidPassword(string? password) =>
        password is { Length: > 0 and <= MaximumPasswordCharacters }
        && Encoding.UTF8.GetByteCount(password) <= MaximumPasswordBytes;

    /// <summary>
    /// Ties return the left value. DateTimeOffset compares instants, so differing offsets do not
    /// change the result.
    /// </summary>
    private static DateTimeOffset Minimum(DateTimeOffset left, DateTimeOffset right) =>
        left <= right ? left : right;

    /// <summary>
    /// Accepts null, so finally blocks can clear buffers that were never allocated.
    /// </summary>
    private static void Zero(byte[]? value)
    {
        if (value is not null)
            CryptographicOperations.ZeroMemory(value);
    }
}
