using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The offline sign-in state of this Bridge: device verifiers provisioned by the cloud, the node's
/// synced verifiers, operational sessions and suspensions, consumed proof nonces and the staff
/// roster leases. It is kept as one JSON document in the data folder. A change is written to a
/// pending file that then replaces the old one in a single move, so a failed write leaves the
/// previous state in place. Any read or write failure surfaces as
/// <see cref="HybridEdgeOfflineUserStoreUnavailableException"/>.
/// </summary>
internal sealed class HybridEdgeOfflineUserVerifierStore
{
    private const string FileName = "offline-user-verifiers.v1.json";
    private const int MaximumFileBytes = 16 * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HybridEdgeOfflineUserVerifierStateV1? _state;

    internal HybridEdgeOfflineUserVerifierStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _path = Path.Combine(Path.GetFullPath(directory), FileName);
    }

    /// <summary>The name a user signs papers with: the full name, else the username.</summary>
    internal Task<string?> ReadDisplayNameAsync(int businessId, string nodeId, Guid userId, CancellationToken cancellationToken)
    {
        var id = userId.ToString("D");
        return ReadAsync(state => NodeVerifiers(state, businessId, nodeId)
            .Where(node => node.UserId == id)
            .Select(node => DisplayName(node.FullName, node.Username))
            .Concat(state.Verifiers
                .Where(entry => SameNode(entry.Key, businessId, nodeId) && entry.Key.UserId == id)
                .OrderByDescending(entry => entry.IssuedAtUtc)
                .Select(entry => DisplayName(entry.FullName, entry.Username)))
            .FirstOrDefault(name => name is not null), cancellationToken);
    }

    /// <summary>
    /// Everyone who can sign in on this node, one row a user: node verifiers first, then device
    /// verifiers.
    /// </summary>
    internal Task<IReadOnlyList<(string UserId, string FullName, string IdentifierSha256)>> ReadSignInStaffAsync(
        int businessId, string nodeId, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyList<(string UserId, string FullName, string IdentifierSha256)>>(state =>
            [.. NodeVerifiers(state, businessId, nodeId)
                .Where(node => !node.IdentifierSha256s.IsDefaultOrEmpty)
                .Select(node => (node.UserId, FullName: DisplayName(node.FullName, node.Username)!, IdentifierSha256: node.IdentifierSha256s[0]))
                .Concat(state.Verifiers
                    .Where(entry => SameNode(entry.Key, businessId, nodeId) && !entry.IdentifierSha256s.IsDefaultOrEmpty)
                    .OrderByDescending(entry => entry.IssuedAtUtc)
                    .Select(entry => (entry.Key.UserId, FullName: DisplayName(entry.FullName, entry.Username)!, IdentifierSha256: entry.IdentifierSha256s[0])))
                .DistinctBy(person => person.UserId, StringComparer.Ordinal)],
            cancellationToken);

    /// <summary>The (user, role version) pairs of the staff this node holds credentials or leases for.</summary>
    internal Task<IReadOnlyCollection<(string UserId, int RoleVersion)>> ReadCurrentStaffRoleVersionsAsync(
        int businessId, string nodeId, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyCollection<(string UserId, int RoleVersion)>>(state =>
            [.. NodeVerifiers(state, businessId, nodeId).Select(node => (node.UserId, node.RoleVersion))
                .Concat(state.Verifiers.Where(entry => SameNode(entry.Key, businessId, nodeId)).Select(entry => (entry.Key.UserId, entry.RoleVersion)))
                .Concat(state.RosterLeases.Where(lease => lease.BusinessId == businessId && lease.NodeId == nodeId).Select(lease => (lease.UserId, lease.RoleVersion)))
                .Distinct()],
            cancellationToken);

    /// <summary>
    /// Keeps only what belongs to the binding's business and node and is still in force. An ended
    /// session stays while its principal is suspended, so a renewal can carry its roster evidence.
    /// </summary>
    internal Task RetainForPairingAsync(HybridEdgeOfflineUserAuthenticationBindingV1 binding, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var (businessId, nodeId) = (binding.Key.BusinessId, binding.Key.NodeId);
        return UpdateAsync(state =>
        {
            var suspensions = state.Suspensions.Where(item => SameNode(item.Key, businessId, nodeId) && nowUtc < item.ValidUntilUtc).ToImmutableArray();
            var next = state with
            {
                Verifiers = [.. state.Verifiers.Where(entry => SameNode(entry.Key, businessId, nodeId) && nowUtc < entry.ValidUntilUtc)],
                Suspensions = suspensions,
                ConsumedProofNonces = [.. state.ConsumedProofNonces.Where(item => SameNode(item.Key, businessId, nodeId) && nowUtc < item.ExpiresAtUtc)],
                ActiveSessions = [.. state.ActiveSessions.Where(session => SameNode(session.PrincipalKey, businessId, nodeId)
                    && (nowUtc < session.ValidUntilUtc || suspensions.Any(item => item.Key == session.PrincipalKey)))],
                NodeVerifiers = [.. state.NodeVerifiers.Where(node => node.BusinessId == businessId && node.NodeId == nodeId)],
                RosterVerifiers = [.. state.RosterVerifiers.Where(node => node.BusinessId == businessId && node.NodeId == nodeId)],
                RosterLeases = [.. state.RosterLeases.Where(lease => lease.BusinessId == businessId && lease.NodeId == nodeId && nowUtc < lease.ExpiresAtUtc)],
            };
            var changed = next.Verifiers.Length != state.Verifiers.Length || next.Suspensions.Length != state.Suspensions.Length
                || next.ConsumedProofNonces.Length != state.ConsumedProofNonces.Length || next.ActiveSessions.Length != state.ActiveSessions.Length
                || next.NodeVerifiers.Length != state.NodeVerifiers.Length || next.RosterVerifiers.Length != state.RosterVerifiers.Length
                || next.RosterLeases.Length != state.RosterLeases.Length;
            return (changed ? next : state, true);
        }, cancellationToken);
    }

    internal Task<HybridEdgeOfflineUserVerifierEntryV1?> FindVerifierForDeviceAsync(
        HybridEdgeOfflineUserDeviceKeyV1 device, string identifierSha256, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        ReadAsync(state => state.Verifiers
            .Where(entry => SameDevice(entry.Key, device) && IsCurrent(entry, nowUtc)
                && !entry.IdentifierSha256s.IsDefault && entry.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal))
            .MaxBy(entry => entry.IssuedAtUtc), cancellationToken);

    internal Task<HybridEdgeOfflineUserVerifierEntryV1?> FindCurrentVerifierAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, int roleVersion, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        ReadAsync(state => state.Verifiers
            .Where(entry => entry.Key == key && entry.RoleVersion == roleVersion && IsCurrent(entry, nowUtc))
            .MaxBy(entry => entry.IssuedAtUtc), cancellationToken);

    internal Task<HybridEdgeOfflineUserVerifierEntryV1?> FindCurrentVerifierForPrincipalAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        ReadAsync(state => state.Verifiers
            .Where(entry => entry.Key == key && IsCurrent(entry, nowUtc))
            .MaxBy(entry => entry.IssuedAtUtc), cancellationToken);

    /// <summary>
    /// A node-wide verifier listing the identifier hash. Legacy bcrypt verifiers are left out
    /// unless includeLegacyBcrypt is set.
    /// </summary>
    internal Task<HybridEdgeOfflineUserNodeVerifierEntryV1?> FindNodeVerifierAsync(
        int businessId, string nodeId, string identifierSha256, CancellationToken cancellationToken, bool includeLegacyBcrypt = false) =>
        ReadAsync(state => NodeVerifiers(state, businessId, nodeId).FirstOrDefault(node =>
            (includeLegacyBcrypt || !node.IsBcrypt)
            && !node.IdentifierSha256s.IsDefault && node.IdentifierSha256s.Contains(identifierSha256, StringComparer.Ordinal)), cancellationToken);

    internal Task<HybridEdgeOfflineUserNodeVerifierEntryV1?> FindNodeVerifierForUserAsync(
        int businessId, string nodeId, string userId, CancellationToken cancellationToken) =>
        ReadAsync(state => NodeVerifiers(state, businessId, nodeId)
            .FirstOrDefault(node => node.UserId == userId && !node.IdentifierSha256s.IsDefaultOrEmpty), cancellationToken);

    internal Task<HybridEdgeOfflineUserSuspensionV1?> FindSuspensionAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        ReadAsync(state => SuspensionInForce(state, key, nowUtc), cancellationToken);

    /// <summary>
    /// The newest session on the device that is in force, with its verifier, which must still be
    /// current.
    /// </summary>
    internal Task<HybridEdgeOfflineUserActiveSessionResolutionV1?> FindActiveSessionForDeviceAsync(
        HybridEdgeOfflineUserDeviceKeyV1 device, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        ReadAsync(state => state.ActiveSessions
            .Where(session => SameDevice(session.PrincipalKey, device)
                && session.ActivatedAtUtc <= nowUtc && nowUtc < session.ValidUntilUtc
                && SuspensionInForce(state, session.PrincipalKey, nowUtc) is null)
            .OrderByDescending(session => session.ActivatedAtUtc)
            .Select(session => state.Verifiers
                .Where(entry => entry.VerifierId == session.VerifierId && entry.Key == session.PrincipalKey && IsCurrent(entry, nowUtc))
                .Select(entry => new HybridEdgeOfflineUserActiveSessionResolutionV1(session, entry))
                .FirstOrDefault())
            .FirstOrDefault(resolution => resolution is not null), cancellationToken);

    /// <summary>
    /// Records the proof's nonce and makes the entry the principal's device verifier. False, with
    /// nothing written, when the nonce was already used.
    /// </summary>
    internal Task<bool> ConsumeProofAndUpsertAndActivateAsync(
        HybridEdgeOfflineUserVerifierEntryV1 entry, string nonce, DateTimeOffset nonceExpiresAtUtc, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);
        return UpdateAsync(state =>
        {
            if (state.ConsumedProofNonces.Any(item => string.Equals(item.Nonce, nonce, StringComparison.Ordinal) && nowUtc < item.ExpiresAtUtc))
                return (state, false);
            return (state with
            {
                ConsumedProofNonces = state.ConsumedProofNonces.Add(new HybridEdgeOfflineUserConsumedProofNonceV1(nonce, entry.Key, nonceExpiresAtUtc)),
                Verifiers = WithVerifier(state, entry),
            }, true);
        }, cancellationToken);
    }

    /// <summary>
    /// Starts the session after a password check. False when the suspension seen before the check
    /// has changed or the session's verifier is gone; otherwise the seen suspension is lifted and
    /// the session replaces any other on the device.
    /// </summary>
    internal Task<bool> ActivateAsync(
        HybridEdgeOfflineUserActiveSessionV1 session, HybridEdgeOfflineUserSuspensionV1? observedSuspension, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        return UpdateAsync(state =>
        {
            if (SuspensionInForce(state, session.PrincipalKey, nowUtc) != observedSuspension
                || !state.Verifiers.Any(entry => entry.VerifierId == session.VerifierId && entry.Key == session.PrincipalKey && IsCurrent(entry, nowUtc)))
                return (state, false);
            return (WithSession(state, session), true);
        }, cancellationToken);
    }

    /// <summary>
    /// Stores a device entry built from a node verifier and starts its session in one write.
    /// </summary>
    internal Task<bool> UpsertFromNodeVerifierAndActivateAsync(
        HybridEdgeOfflineUserVerifierEntryV1 entry, HybridEdgeOfflineUserActiveSessionV1 session, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(session);
        return UpdateAsync(state =>
        {
            if (session.PrincipalKey != entry.Key || session.VerifierId != entry.VerifierId
                || session.RoleVersion != entry.RoleVersion || !IsCurrent(entry, nowUtc))
                return (state, false);
            return (WithSession(state with { Verifiers = WithVerifier(state, entry) }, session), true);
        }, cancellationToken);
    }

    /// <summary>
    /// Writes the suspension (replacing the principal's earlier one) and ends the principal's
    /// sessions at the suspension time.
    /// </summary>
    internal Task SuspendAsync(HybridEdgeOfflineUserSuspensionV1 suspension, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(suspension);
        return UpdateAsync(state => (state with
        {
            Suspensions = [.. state.Suspensions.Where(item => item.Key != suspension.Key), suspension],
            ActiveSessions = [.. state.ActiveSessions.Select(session =>
                session.PrincipalKey == suspension.Key && session.ValidUntilUtc > suspension.SuspendedAtUtc
                    ? session with { ValidUntilUtc = suspension.SuspendedAtUtc }
                    : session)],
        }, true), cancellationToken);
    }

    /// <summary>Lifts a suspension written before the given lease was issued.</summary>
    internal Task<bool> LiftSuspensionAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset leaseIssuedAtUtc, CancellationToken cancellationToken) =>
        UpdateAsync(state => RemoveSuspension(state, key, leaseIssuedAtUtc), cancellationToken);

    /// <summary>
    /// A pairing the cloud verified after the suspension lifts it; a lease from the future lifts
    /// nothing.
    /// </summary>
    internal Task<bool> DeleteOperationalSuspensionForCloudVerifiedPairingAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset leaseIssuedAtUtc, DateTimeOffset nowUtc, CancellationToken cancellationToken) =>
        UpdateAsync(state => leaseIssuedAtUtc <= nowUtc ? RemoveSuspension(state, key, leaseIssuedAtUtc) : (state, false), cancellationToken);

    /// <summary>
    /// Renews the suspended principal's verifier until validUntilUtc with the new principal lease,
    /// lifts the suspension and starts a session. Null when the suspension changed, the verifier
    /// is gone or the window is empty.
    /// </summary>
    internal Task<HybridEdgeOfflineUserVerifierEntryV1?> RenewAndActivateAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key,
        Guid verifierId,
        HybridEdgeOfflineUserSuspensionV1 suspension,
        DateTimeOffset nowUtc,
        DateTimeOffset validUntilUtc,
        string principalLeaseToken,
        DateTimeOffset principalLeaseIssuedAtUtc,
        DateTimeOffset principalLeaseValidUntilUtc,
        CancellationToken cancellationToken) =>
        UpdateAsync<HybridEdgeOfflineUserVerifierEntryV1?>(state =>
        {
            var current = state.Verifiers.FirstOrDefault(entry => entry.Key == key && entry.VerifierId == verifierId && IsCurrent(entry, nowUtc));
            if (current is null || validUntilUtc <= nowUtc || SuspensionInForce(state, key, nowUtc) != suspension)
                return (state, null);
            var renewed = current with
            {
                ValidUntilUtc = validUntilUtc,
                PrincipalLeaseToken = principalLeaseToken,
                PrincipalLeaseIssuedAtUtc = principalLeaseIssuedAtUtc,
                PrincipalLeaseValidUntilUtc = principalLeaseValidUntilUtc,
            };
            // The session ended by the suspension carries the roster evidence it was started with.
            var ended = state.ActiveSessions.Where(session => session.PrincipalKey == key).MaxBy(session => session.ActivatedAtUtc);
            var session = new HybridEdgeOfflineUserActiveSessionV1(
                key, verifierId, renewed.RoleVersion, nowUtc, validUntilUtc,
                ended?.RosterVersionSha256 ?? string.Empty, ended?.BundleSnapshotVersion ?? string.Empty);
            return (WithSession(state with { Verifiers = WithVerifier(state, renewed) }, session), renewed);
        }, cancellationToken);

    /// <summary>Ends the principal's sessions that began before an online sign-in.</summary>
    internal Task<bool> EndActiveSessionAfterOnlineSignInAsync(
        HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset signedInAtUtc, CancellationToken cancellationToken) =>
        UpdateAsync(state =>
        {
            var sessions = state.ActiveSessions
                .Where(session => !(session.PrincipalKey == key && session.ActivatedAtUtc < signedInAtUtc && signedInAtUtc < session.ValidUntilUtc))
                .ToImmutableArray();
            return sessions.Length == state.ActiveSessions.Length
                ? (state, false)
                : (state with { ActiveSessions = sessions }, true);
        }, cancellationToken);

    internal Task<IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1>> ReadRosterLeasesAsync(
        int businessId, string nodeId, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1>>(state =>
            [.. state.RosterLeases.Where(lease => lease.BusinessId == businessId && lease.NodeId == nodeId)], cancellationToken);

    /// <summary>Replaces the business and node's roster leases with the given set.</summary>
    internal Task ReplaceRosterLeasesAsync(
        int businessId, string nodeId, ImmutableArray<HybridEdgeOfflineRosterLeaseEntryV1> leases, CancellationToken cancellationToken) =>
        UpdateAsync(state => (state with
        {
            RosterLeases = [.. state.RosterLeases.Where(lease => lease.BusinessId != businessId || lease.NodeId != nodeId), .. leases],
        }, true), cancellationToken);

    /// <summary>
    /// What this node holds for the cloud's verifier sync: one verifier a user, in the order sign-in
    /// prefers them, and the revision of the last sync.
    /// </summary>
    internal Task<HybridEdgeOfflineUserNodeVerifierSyncStateV1> ReadNodeVerifierSyncStateAsync(
        int businessId, string nodeId, CancellationToken cancellationToken) =>
        ReadAsync(state => new HybridEdgeOfflineUserNodeVerifierSyncStateV1(
            [.. NodeVerifiers(state, businessId, nodeId)
                .DistinctBy(node => node.UserId, StringComparer.Ordinal)
                .Select(node => new HybridEdgeOfflineUserHeldVerifierV1(node.UserId, node.VerifierId, node.RoleVersion))],
            state.NodeVerifierSyncRevision ?? string.Empty), cancellationToken);

    /// <summary>
    /// Applies one verifier sync of the node: a delivered verifier replaces the user's earlier one,
    /// a revoked verifier is removed, and the revision is kept. Roster verifiers are touched only
    /// when the cloud sent them. Returns the verifiers accepted and revoked.
    /// </summary>
    internal Task<HybridEdgeOfflineUserNodeVerifierSyncResultV1> ApplyNodeVerifierSyncAsync(
        int businessId,
        string nodeId,
        string revision,
        ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> verifiers,
        ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1>? rosterVerifiers,
        IReadOnlyCollection<(string UserId, string VerifierId)> revoked,
        CancellationToken cancellationToken) =>
        UpdateAsync(state =>
        {
            var revokedCount = 0;
            ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> Merge(
                ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> current,
                ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> delivered)
            {
                var users = delivered.Select(node => node.UserId).ToHashSet(StringComparer.Ordinal);
                var kept = current.Where(node => node.BusinessId != businessId || node.NodeId != nodeId
                    || !users.Contains(node.UserId)).ToArray();
                var remaining = kept.Where(node => node.BusinessId != businessId || node.NodeId != nodeId
                    || !revoked.Contains((node.UserId, node.VerifierId))).ToArray();
                revokedCount += kept.Length - remaining.Length;
                return [.. remaining, .. delivered];
            }

            var next = state with
            {
                NodeVerifiers = Merge(state.NodeVerifiers, verifiers),
                RosterVerifiers = Merge(state.RosterVerifiers, rosterVerifiers ?? []),
                NodeVerifierSyncRevision = revision,
            };
            return (next, new HybridEdgeOfflineUserNodeVerifierSyncResultV1(
                verifiers.Length + (rosterVerifiers?.Length ?? 0), revokedCount, 0));
        }, cancellationToken);

    /// <summary>Node verifiers first, then roster verifiers; PBKDF2 before bcrypt, newest first.</summary>
    private static IEnumerable<HybridEdgeOfflineUserNodeVerifierEntryV1> NodeVerifiers(
        HybridEdgeOfflineUserVerifierStateV1 state, int businessId, string nodeId) =>
        state.NodeVerifiers.Select(node => (Node: node, Rank: 0))
            .Concat(state.RosterVerifiers.Select(node => (Node: node, Rank: 1)))
            .Where(item => item.Node.BusinessId == businessId && item.Node.NodeId == nodeId)
            .OrderBy(item => item.Rank)
            .ThenBy(item => item.Node.IsBcrypt)
            .ThenByDescending(item => item.Node.IssuedAtUtc)
            .Select(item => item.Node);

    private static HybridEdgeOfflineUserSuspensionV1? SuspensionInForce(
        HybridEdgeOfflineUserVerifierStateV1 state, HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset nowUtc) =>
        state.Suspensions.FirstOrDefault(item => item.Key == key && nowUtc < item.ValidUntilUtc);

    private static (HybridEdgeOfflineUserVerifierStateV1, bool) RemoveSuspension(
        HybridEdgeOfflineUserVerifierStateV1 state, HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, DateTimeOffset issuedAfterUtc)
    {
        var kept = state.Suspensions.Where(item => item.Key != key || item.SuspendedAtUtc >= issuedAfterUtc).ToImmutableArray();
        return kept.Length == state.Suspensions.Length
            ? (state, false)
            : (state with { Suspensions = kept }, true);
    }

    /// <summary>The entry replaces the principal's earlier device verifiers.</summary>
    private static ImmutableArray<HybridEdgeOfflineUserVerifierEntryV1> WithVerifier(
        HybridEdgeOfflineUserVerifierStateV1 state, HybridEdgeOfflineUserVerifierEntryV1 entry) =>
        [.. state.Verifiers.Where(item => item.Key != entry.Key), entry];

    /// <summary>One session a device; the principal's suspension is lifted.</summary>
    private static HybridEdgeOfflineUserVerifierStateV1 WithSession(
        HybridEdgeOfflineUserVerifierStateV1 state, HybridEdgeOfflineUserActiveSessionV1 session) =>
        state with
        {
            ActiveSessions = [.. state.ActiveSessions.Where(item => !SameDevice(item.PrincipalKey, session.PrincipalKey)), session],
            Suspensions = [.. state.Suspensions.Where(item => item.Key != session.PrincipalKey)],
        };

    private static bool IsCurrent(HybridEdgeOfflineUserVerifierEntryV1 entry, DateTimeOffset nowUtc) =>
        entry.IssuedAtUtc <= nowUtc && nowUtc < entry.ValidUntilUtc;

    private static bool SameNode(HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, int businessId, string nodeId) =>
        key.BusinessId == businessId && string.Equals(key.NodeId, nodeId, StringComparison.Ordinal);

    private static bool SameDevice(HybridEdgeOfflineUserPrincipalDeviceKeyV1 key, HybridEdgeOfflineUserDeviceKeyV1 device) =>
        SameNode(key, device.BusinessId, device.NodeId) && string.Equals(key.DeviceId, device.DeviceId, StringComparison.Ordinal);

    private static bool SameDevice(HybridEdgeOfflineUserPrincipalDeviceKeyV1 left, HybridEdgeOfflineUserPrincipalDeviceKeyV1 right) =>
        SameNode(left, right.BusinessId, right.NodeId) && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal);

    private static string? DisplayName(string? fullName, string? username) =>
        !string.IsNullOrWhiteSpace(fullName) ? fullName.Trim()
        : !string.IsNullOrWhiteSpace(username) ? username.Trim()
        : null;

    private async Task<T> ReadAsync<T>(Func<HybridEdgeOfflineUserVerifierStateV1, T> read, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return read(await LoadAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies one change under the gate. A change that returns the same state writes nothing; a
    /// failed write leaves both the file and the loaded state as they were.
    /// </summary>
    private async Task<T> UpdateAsync<T>(
        Func<HybridEdgeOfflineUserVerifierStateV1, (HybridEdgeOfflineUserVerifierStateV1 State, T Result)> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var (next, result) = change(current);
            if (!ReferenceEquals(next, current))
            {
                await SaveAsync(next, cancellationToken).ConfigureAwait(false);
                _state = next;
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<HybridEdgeOfflineUserVerifierStateV1> LoadAsync(CancellationToken cancellationToken)
    {
        if (_state is not null)
            return _state;
        try
        {
            if (!File.Exists(_path))
                return _state = HybridEdgeOfflineUserVerifierStateV1.Empty;
            if (new FileInfo(_path).Length > MaximumFileBytes)
                throw new HybridEdgeOfflineUserStoreUnavailableException("The offline user store is too large.");
            await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var state = await JsonSerializer.DeserializeAsync<HybridEdgeOfflineUserVerifierStateV1>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (state is null || state.ContractVersion != HybridEdgeOfflineUserVerifierStateV1.Empty.ContractVersion)
                throw new HybridEdgeOfflineUserStoreUnavailableException("The offline user store has an unknown form.");
            return _state = Normalize(state);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            throw new HybridEdgeOfflineUserStoreUnavailableException("The offline user store could not be read.", exception);
        }
    }

    private async Task SaveAsync(HybridEdgeOfflineUserVerifierStateV1 state, CancellationToken cancellationToken)
    {
        var pending = _path + ".pending";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            File.Move(pending, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new HybridEdgeOfflineUserStoreUnavailableException("The offline user store could not be written.", exception);
        }
    }

    /// <summary>A collection missing from the file reads as empty.</summary>
    private static HybridEdgeOfflineUserVerifierStateV1 Normalize(HybridEdgeOfflineUserVerifierStateV1 state) =>
        state with
        {
            Verifiers = OrEmpty(state.Verifiers),
            Suspensions = OrEmpty(state.Suspensions),
            ConsumedProofNonces = OrEmpty(state.ConsumedProofNonces),
            ActiveSessions = OrEmpty(state.ActiveSessions),
            NodeVerifiers = OrEmpty(state.NodeVerifiers),
            RosterVerifiers = OrEmpty(state.RosterVerifiers),
            RosterLeases = OrEmpty(state.RosterLeases),
        };

    private static ImmutableArray<T> OrEmpty<T>(ImmutableArray<T> values) => values.IsDefault ? [] : values;
}
