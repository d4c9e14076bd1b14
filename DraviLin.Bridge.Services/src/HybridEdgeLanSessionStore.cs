/*
 * Keeps verified managed-LAN session grants in memory and authorizes single LAN requests against
 * them. RegisterAsync parses a signed grant envelope, verifies it, and checks it against the
 * current leader descriptor from the gateway evidence store. It then advances the durable
 * per-principal role fence in the replay store and admits the grant under a lock that enforces
 * capacity limits and renewal overlap. AuthorizeAsync finds a registered session, checks the
 * leader again, verifies an ECDSA request signature over a proof bound to that session, and
 * consumes the proof id in either the in-memory read window or the durable replay store. Resolve
 * and IsCurrent turn a session id into a binding and later confirm that the binding still matches
 * a live session, the leader and the last observed role version.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The session, renewal-grace and role-version maps are shared by every caller. RegisterAsync
/// writes all three inside the lock, while AuthorizeAsync and the pruning paths remove sessions
/// without taking it.
/// </summary>
internal sealed class HybridEdgeLanSessionStore(
    HybridEdgeBundleVerifier verifier,
    HybridEdgeManagedLanGatewayEvidenceStore gatewayEvidence,
    HybridEdgeLanProofReplayStore replayStore,
    TimeProvider timeProvider,
    ILogger<HybridEdgeLanSessionStore> logger)
    : IHybridEdgeLanPrincipalSessionResolver, IHybridEdgeManagedLanGatewaySessions
{
    /// <summary>
    /// Global limit on registered sessions that are not in renewal grace. A re-registration of an
    /// id that is already stored does not count against it.
    /// </summary>
    private const int MaximumActiveSessions = 4096;
    /// <summary>
    /// Per business and user limit on non-grace sessions, checked the same way as the global limit.
    /// </summary>
    private const int MaximumActiveSessionsPerPrincipal = 32;
    /// <summary>
    /// Deadline given to the older of two same-authority grants. After it passes, IsSessionCurrent
    /// treats that grant as lapsed.
    /// </summary>
    private static readonly TimeSpan SessionRenewalGrace = TimeSpan.FromMinutes(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _sessionRegistrationGate = new();
    /// <summary>
    /// In-memory replay window, used only for requests that CanUseHostWindow accepts.
    /// </summary>
    private readonly HybridEdgeLanReadProofWindow _readProofs = new();
    /// <summary>
    /// Verified grant payloads keyed by session id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, HybridEdgeLanSessionGrantPayloadV1> _sessions = new();
    /// <summary>
    /// Per-session deadline for grants in renewal grace. A session with no entry here is limited
    /// only by its own expiry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _renewalGraceUntilUtc = new();
    /// <summary>
    /// Latest durable role version seen for each principal. IsCurrent rejects bindings whose role
    /// version differs from it.
    /// </summary>
    private readonly ConcurrentDictionary<(int BusinessId, Guid UserId), int> _observedRoleVersions = new();

    public async Task<HybridEdgeLanSessionRegistrationResult> RegisterAsync(
        ReadOnlyMemory<byte> canonicalEnvelope,
        CancellationToken cancellationToken)
    {
        // Empty envelopes and envelopes over 262,144 bytes are rejected before any parsing.
        if (canonicalEnvelope.IsEmpty || canonicalEnvelope.Length > 256 * 1024 )
        {
            return HybridEdgeLanSessionRegistrationResult.Invalid("lan_session_envelope_invalid");
        }

        // Only non-trusting structural parsing is allowed before signature validation.
        EdgeBundleEnvelopeV1? envelope;
        // Starts as an empty array, so zeroing it in finally does no harm when decoding throws
        // first.
        var untrustedPayloadBytes = Array.Empty<byte>();
        HybridEdgeLanSessionGrantPayloadV1? untrustedPayload;
        try
        {
            envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(canonicalEnvelope.Span, JsonOptions);
            if (envelope is null)
            {
                return HybridEdgeLanSessionRegistrationResult.Invalid("lan_session_envelope_invalid");
            }

            untrustedPayloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            untrustedPayload = JsonSerializer.Deserialize<HybridEdgeLanSessionGrantPayloadV1>(
                untrustedPayloadBytes, JsonOptions);
        }
        catch (Exception exception) when (
            exception is ArgumentException or JsonException
                or System.Security.Cryptography.CryptographicException or FormatException)
        {
            return HybridEdgeLanSessionRegistrationResult.Invalid("lan_session_envelope_invalid");
        }
        finally
        {
            // The decoded payload bytes are wiped whether parsing succeeds or throws. Only the
            // deserialized object outlives this block.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(untrustedPayloadBytes);
        }

        if (untrustedPayload is null)
        {
            return HybridEdgeLanSessionRegistrationResult.Invalid("lan_session_payload_invalid");
        }

        // The verification context is built from the untrusted payload, so a valid result also
        // ties the signed envelope to that business, user-scope hash and role version. The
        // envelope is non-null here because a null envelope already returned, and the manifest's
        // own issue time is passed as the evaluation instant.
        var verification = verifier.VerifyAt(
            canonicalEnvelope.Span,
            new HybridEdgeBundleVerificationContext(
                "hybrid-edge-lan-session-v1",
                untrustedPayload.BusinessId,
                null,
                EdgeUserScopeV1.ComputeSha256(untrustedPayload.UserId),
                RoleVersion: untrustedPayload.RoleVersion,
                MaximumFreshLifetime: HybridEdgeLanAuthorityLimitsV1.MaximumSessionLifetime,
                MaximumStaleLifetime: HybridEdgeLanAuthorityLimitsV1.MaximumSessionLifetime),
            envelope!.Manifest.IssuedAtUtc);
        // Snapshot of the current leader descriptor. A null leader fails the registration below.
        var descriptor = gatewayEvidence.GetSnapshot().Leader;
        var now = timeProvider.GetUtcNow().ToUniversalTime();
        // The manifest's issue and fresh-until times must equal the payload's IssuedAtUtc and
        // ExpiresAtUtc. Both the descriptor and the grant must pass the clock policy at now, and
        // the grant must name the same business, leader device, fencing epoch and node as the
        // leader.
        if (!verification.IsValid ||
            verification.Envelope is null ||
            descriptor is null ||
            verification.Envelope.Manifest.IssuedAtUtc != untrustedPayload.IssuedAtUtc ||
            verification.Envelope.Manifest.FreshUntilUtc != untrustedPayload.ExpiresAtUtc ||
            !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(descriptor, now) ||
            !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(untrustedPayload, now) ||
            untrustedPayload.BusinessId != descriptor.BusinessId ||
            untrustedPayload.LeaderBridgeDeviceId != descriptor.BridgeDeviceId ||
            untrustedPayload.FencingEpoch != descriptor.FencingEpoch ||
            !string.Equals(untrustedPayload.NodeId, descriptor.NodeId, StringComparison.Ordinal))
        {
            // When the signature check failed, the verifier's own reason is returned. Every other
            // failure, including clock and timestamp mismatches, is reported as a leader mismatch.
            return HybridEdgeLanSessionRegistrationResult.Invalid(
                verification.IsValid ? "lan_session_leader_mismatch" : verification.Reason);
        }

        int durableRoleVersion;
        try
        {
            // Runs before the lock because it awaits storage. A SQLite failure refuses the
            // registration instead of relying on in-memory state.
            durableRoleVersion = await replayStore.AdvancePrincipalRoleFenceAsync(
                untrustedPayload, now, cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            logger.LogWarning(
                exception,
                "Managed LAN principal role fence is unavailable; session registration failed closed.");
            return HybridEdgeLanSessionRegistrationResult.Invalid("lan_principal_fence_unavailable");
        }

        // Any difference from the fenced version refuses the grant. For example, a payload at
        // version 3 against a durable version of 4 records 4, so IsCurrent stops accepting
        // existing bindings at version 3 right away.
        if (durableRoleVersion != untrustedPayload.RoleVersion)
        {
            _observedRoleVersions[(untrustedPayload.BusinessId, untrustedPayload.UserId)] =
                durableRoleVersion;
            return HybridEdgeLanSessionRegistrationResult.Invalid("lan_session_role_version_stale");
        }

        lock (_sessionRegistrationGate)
        {
            // Update the per-principal request-read floor before pruning/replacing grants.
            // Even a short committed overlap between the old and new grant therefore sees
            // the same monotonic role version and cannot regain write authority.
            _observedRoleVersions[(untrustedPayload.BusinessId, untrustedPayload.UserId)] =
                durableRoleVersion;
            // Pruning first keeps expired sessions and sessions whose grace has lapsed from using
            // capacity slots.
            PruneExpired(now);

            // Bound validated registrations before creating any per-session replay authority.
            //
            // Replacement sessions are renewal overlaps, not new principal capacity.
            // A bounded predecessor remains current for one minute so its
            // already-signed in-flight proof still works across registration.
            // This does not allow unbounded concurrency because each predecessor
            // is pruned after that grace.
            foreach (var existing in _sessions)
            {
                // Matches other sessions of the same principal that carry a different role version
                // or come from the same client device. Sessions from other devices at the same
                // role version are left alone and still count toward capacity.
                if (existing.Value.BusinessId == untrustedPayload.BusinessId &&
                    existing.Value.UserId == untrustedPayload.UserId &&
                    (existing.Value.RoleVersion != untrustedPayload.RoleVersion ||
                        string.Equals(existing.Value.ClientDeviceId,
                            untrustedPayload.ClientDeviceId, StringComparison.Ordinal)) &&
                    existing.Key != untrustedPayload.SessionId)
                {
                    if (HasSameRenewalAuthority(existing.Value, untrustedPayload))
                    {
                        // On equal issue times the existing session is treated as older. If the
                        // incoming grant is the older one, it receives the grace deadline and
                        // lapses a minute after it is stored.
                        var olderSessionId = existing.Value.IssuedAtUtc <= untrustedPayload.IssuedAtUtc
                            ? existing.Key : untrustedPayload.SessionId;
                        // TryAdd keeps any deadline already set, so repeated renewals never extend
                        // a predecessor's grace.
                        _renewalGraceUntilUtc.TryAdd(
                            olderSessionId, now.Add(SessionRenewalGrace));
                    }
                    else
                    {
                        // A role/device grant change is authorization replacement. Do not
                        // grant it a renewal overlap that would leave the older role active.
                        RemoveSession(existing.Key);
                    }
                }
            }
            // Sessions in grace are excluded from the count, so a renewal overlap does not use one
            // of the 32 per-principal slots.
            var activePrincipalSessions = _sessions.Count(existing =>
                existing.Value.BusinessId == untrustedPayload.BusinessId &&
                existing.Value.UserId == untrustedPayload.UserId &&
                !_renewalGraceUntilUtc.ContainsKey(existing.Key));
            // Re-registering an id that is already stored skips both capacity checks and only
            // overwrites the stored grant.
            if (!_sessions.ContainsKey(untrustedPayload.SessionId) &&
                activePrincipalSessions >= MaximumActiveSessionsPerPrincipal)
            {
                return HybridEdgeLanSessionRegistrationResult.Invalid(
                    "lan_principal_session_capacity_reached");
            }

            var activeSessions = _sessions.Count(existing =>
                !_renewalGraceUntilUtc.ContainsKey(existing.Key));
            if (!_sessions.ContainsKey(untrustedPayload.SessionId) &&
                activeSessions >= MaximumActiveSessions)
            {
                return HybridEdgeLanSessionRegistrationResult.Invalid(
                    "lan_session_capacity_reached");
            }

            // A re-registration replaces the earlier payload stored under this id.
            _sessions[untrustedPayload.SessionId] = untrustedPayload;

            // Preserve the two most recently issued same-authority sessions during
            // renewal, ordered by issue time.
            var retainedSessionIds = _sessions
                .Where(existing => HasSameRenewalAuthority(existing.Value, untrustedPayload))
                .OrderByDescending(existing => existing.Value.IssuedAtUtc)
                .Skip(2)
                .Select(existing => existing.Key)
                .ToArray();
            // Same-authority sessions, the new one included, are ordered newest first and all
            // after the second are removed. For renewals A, B and C, B stays in grace, C stays
            // current and A is removed.
            foreach (var sessionId in retainedSessionIds)
            {
                RemoveSession(sessionId);
            }
        }

        return new HybridEdgeLanSessionRegistrationResult(true, "ok", untrustedPayload);
    }

    /// <summary>
    /// Checks run in order: session, leader, timestamp, signature, and then replay consumption. A
    /// proof id is therefore recorded only after its signature has verified.
    /// </summary>
    public async Task<HybridEdgeLanRequestAuthorization> AuthorizeAsync(
        Guid sessionId,
        Guid proofId,
        DateTimeOffset issuedAtUtc,
        string signatureBase64Url,
        string method,
        string pathAndQuery,
        ReadOnlyMemory<byte> body,
        CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow().ToUniversalTime();
        // A missing or lapsed session is removed, which does nothing when the id is absent.
        if (!_sessions.TryGetValue(sessionId, out var session) || !IsSessionCurrent(session, now))
        {
            RemoveSession(sessionId);
            return HybridEdgeLanRequestAuthorization.Denied("lan_session_missing_or_expired");
        }

        var descriptor = gatewayEvidence.GetSnapshot().Leader;
        // A leader change removes the session, so later requests with this id are denied as
        // missing or expired.
        if (descriptor is null ||
            !HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(descriptor, now) ||
            session.BusinessId != descriptor.BusinessId ||
            session.LeaderBridgeDeviceId != descriptor.BridgeDeviceId ||
            session.FencingEpoch != descriptor.FencingEpoch ||
            !string.Equals(session.NodeId, descriptor.NodeId, StringComparison.Ordinal))
        {
            RemoveSession(sessionId);
            return HybridEdgeLanRequestAuthorization.Denied("lan_session_leader_changed");
        }

        var normalizedIssuedAtUtc = issuedAtUtc.ToUniversalTime();
        var skew = now - normalizedIssuedAtUtc;
        // The proof time must carry a zero offset, must not be default, may be at most 5 seconds
        // ahead of now and no older than MaximumRequestProofAge. For example, at now 12:00:00 a
        // stamp of 12:00:06 fails, and a +02:00 stamp fails even when it names a valid instant.
        if (issuedAtUtc.Offset != TimeSpan.Zero || normalizedIssuedAtUtc == default ||
            normalizedIssuedAtUtc > now.AddSeconds(5) ||
            skew > HybridEdgeLanAuthorityLimitsV1.MaximumRequestProofAge)
        {
            return HybridEdgeLanRequestAuthorization.Denied("lan_request_proof_expired");
        }

        // The lowercase hex SHA-256 of the body goes into the proof, so the signature covers the
        // exact body bytes.
        var bodyHash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(body.Span)).ToLowerInvariant();
        var proof = new HybridEdgeLanRequestProofV1(
            sessionId, proofId, method, pathAndQuery, bodyHash, normalizedIssuedAtUtc, signatureBase64Url);
        var proofInput = Array.Empty<byte>();
        var publicKey = Array.Empty<byte>();
        try
        {
            // The signed input binds the request to the session's client device, key thumbprint,
            // business, user, node and fencing epoch. A signature made for one session therefore
            // does not verify under another.
            proofInput = HybridEdgeLanProofProtocolV1.CreateRequestProofInput(
                proof, session.ClientDeviceId, session.ClientKeyThumbprintSha256,
                session.BusinessId, session.UserId, session.NodeId, session.FencingEpoch);
            publicKey = Convert.FromBase64String(session.ClientPublicKeySpkiBase64);
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out var consumedPublicKeyBytes);
            // The decoded key must be consumed in full by the import. Trailing bytes after the key
            // info count as an invalid proof.
            if (consumedPublicKeyBytes != publicKey.Length ||
                !HybridEdgeLanProofProtocolV1.VerifyP256(ecdsa, proofInput, signatureBase64Url))
            {
                return HybridEdgeLanRequestAuthorization.Denied("lan_request_proof_invalid");
            }
        }
        catch (Exception exception) when (exception is ArgumentException or
            System.Security.Cryptography.CryptographicException or FormatException)
        {
            return HybridEdgeLanRequestAuthorization.Denied("lan_request_proof_invalid");
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(proofInput);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(publicKey);
        }

        HybridEdgeLanProofConsumptionResult consumed;
        try
        {
            // Requests accepted by the read window are checked against the in-memory per-session
            // window, and all others go to the durable store. The last argument is true only for
            // POST to /local-node/operations or a path below it.
            consumed = HybridEdgeLanReadProofWindow.CanUseHostWindow(method, pathAndQuery, body.Span)
                ? _readProofs.TryConsume(session.SessionId, proofId, normalizedIssuedAtUtc, now)
                : await replayStore.TryConsumeAsync(
                    session, proofId, normalizedIssuedAtUtc, now, cancellationToken,
                    method == "POST" && (pathAndQuery == "/local-node/operations" ||
                        pathAndQuery.StartsWith("/local-node/operations/", StringComparison.Ordinal)))
                    .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SqliteException or
            InvalidOperationException or InvalidCastException or FormatException or OverflowException)
        {
            logger.LogWarning(
                exception,
                "Managed LAN request-proof replay authority is unavailable; request failed closed.");
            return HybridEdgeLanRequestAuthorization.Denied("lan_request_replay_store_unavailable");
        }

        // Any result other than Consumed or CapacityExceeded is reported as a replay.
        return consumed switch
        {
            HybridEdgeLanProofConsumptionResult.Consumed =>
                new HybridEdgeLanRequestAuthorization(true, "ok", session),
            HybridEdgeLanProofConsumptionResult.CapacityExceeded =>
                HybridEdgeLanRequestAuthorization.Denied("lan_request_proof_capacity_reached"),
            _ => HybridEdgeLanRequestAuthorization.Denied("lan_request_proof_replayed")
        };
    }

    /// <summary>
    /// The legacy lease is not read. Only a parseable session id that names a stored, current
    /// session produces a binding.
    /// </summary>
    public HybridEdgeLanPrincipalSessionBindingV1? Resolve(
        LocalNodeDeviceLeaseValidationResult legacyLease,
        string? lanSessionId = null)
    {
        // Only a bound, current LAN session resolves to a binding; the legacy lease
        // alone grants none.
        if (Guid.TryParse(lanSessionId, out var parsedSessionId) &&
            _sessions.TryGetValue(parsedSessionId, out var sessionFromToken) &&
            IsSessionCurrent(sessionFromToken, timeProvider.GetUtcNow()))
        {
            return sessionFromToken.ToBinding();
        }

        return null;
    }

    /// <summary>
    /// Requires a matching current leader, an observed role version equal to the binding's, and at
    /// least one stored session that equals the binding field for field.
    /// </summary>
    public bool IsCurrent(HybridEdgeLanPrincipalSessionBindingV1 binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var now = timeProvider.GetUtcNow().ToUniversalTime();
        var descriptor = gatewayEvidence.GetSnapshot().Leader;
        return descriptor is not null &&
            HybridEdgeManagedLanClientClockPolicyV1.MatchesLeader(binding, descriptor, now) &&
            _observedRoleVersions.TryGetValue((binding.BusinessId, binding.UserId), out var roleVersion) &&
            roleVersion == binding.RoleVersion &&
            _sessions.Values.Any(session => SessionMatchesBinding(session, binding, now));
    }

    /// <summary>
    /// Permissions are compared in order, so the same permissions in a different sequence do not
    /// match.
    /// </summary>
    private bool SessionMatchesBinding(
        HybridEdgeLanSessionGrantPayloadV1 session,
        HybridEdgeLanPrincipalSessionBindingV1 binding,
        DateTimeOffset now)
    {
        return IsSessionCurrent(session, now) &&
            session.UserId == binding.UserId &&
            session.BusinessId == binding.BusinessId &&
            session.RoleVersion == binding.RoleVersion &&
            string.Equals(session.ClientDeviceId, binding.ClientDeviceId, StringComparison.Ordinal) &&
            string.Equals(session.ClientKeyThumbprintSha256, binding.ClientKeyThumbprint, StringComparison.Ordinal) &&
            string.Equals(session.NodeId, binding.NodeId, StringComparison.Ordinal) &&
            session.FencingEpoch == binding.FencingEpoch &&
            session.Permissions.SequenceEqual(binding.Permissions, StringComparer.Ordinal) &&
            session.IssuedAtUtc == binding.IssuedAtUtc &&
            session.ExpiresAtUtc == binding.ExpiresAtUtc;
    }

    /// <summary>
    /// Removing entries from the ConcurrentDictionary during enumeration is allowed, so expired
    /// sessions are dropped in a single pass.
    /// </summary>
    private void PruneExpired(DateTimeOffset nowUtc)
    {
        foreach (var session in _sessions)
        {
            if (!IsSessionCurrent(session.Value, nowUtc))
            {
                RemoveSession(session.Key);
            }
        }
    }

    /// <summary>
    /// A grant is current when the clock policy accepts it and, if it has a grace deadline, now is
    /// strictly before that deadline.
    /// </summary>
    private bool IsSessionCurrent(HybridEdgeLanSessionGrantPayloadV1 session, DateTimeOffset nowUtc) =>
        HybridEdgeManagedLanClientClockPolicyV1.IsCurrent(session, nowUtc) &&
        (!_renewalGraceUntilUtc.TryGetValue(session.SessionId, out var fallbackUntilUtc) ||
            nowUtc < fallbackUntilUtc);

    /// <summary>
    /// The grace entry is removed with the session, so a reused id does not inherit an old
    /// deadline.
    /// </summary>
    private void RemoveSession(Guid sessionId)
    {
        _sessions.TryRemove(sessionId, out _);
        _renewalGraceUntilUtc.TryRemove(sessionId, out _);
    }

    /// <summary>
    /// Compares every authority field of two grants and ignores session id, issue time and expiry.
    /// Permissions must appear in the same order to count as equal.
    /// </summary>
    private static bool HasSameRenewalAuthority(
        HybridEdgeLanSessionGrantPayloadV1 previous,
        HybridEdgeLanSessionGrantPayloadV1 next)
    {
        return previous.BusinessId == next.BusinessId &&
            previous.UserId == next.UserId &&
            previous.RoleVersion == next.RoleVersion &&
            previous.FencingEpoch == next.FencingEpoch &&
            previous.LeaderBridgeDeviceId == next.LeaderBridgeDeviceId &&
            string.Equals(previous.NodeId, next.NodeId, StringComparison.Ordinal) &&
            string.Equals(previous.ClientDeviceId, next.ClientDeviceId, StringComparison.Ordinal) &&
            string.Equals(
                previous.ClientKeyThumbprintSha256,
                next.ClientKeyThumbprintSha256,
                StringComparison.Ordinal) &&
            previous.Permissions.SequenceEqual(next.Permissions, StringComparer.Ordinal);
    }
}
