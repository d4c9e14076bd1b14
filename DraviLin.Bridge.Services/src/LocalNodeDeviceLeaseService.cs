/*
 * Keeps the leases of paired POS terminals in one identity-database table and answers every
 * question asked of them. IssueAsync writes a row and hands back a random access token. Every
 * later call finds the row either by the SHA-256 hex of a presented token or by the business,
 * node, device and user identity. Each lookup re-reads the business and node binding from
 * configuration and refuses rows of another binding. Results are built by CreateResult, which
 * unprotects the principal token with a context rebuilt from the row. Writers that can race use
 * conditional UPDATEs, so a stale writer loses instead of overwriting.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The device leases of the POS terminals paired with this node, kept in the identity database.
/// A lease binds one device and one user to this business and node; its access token is stored
/// only as a SHA-256 digest, and the optional cloud principal lease token only DPAPI-protected
/// and bound to the lease identity.
/// </summary>
internal sealed class LocalNodeDeviceLeaseService
{
    internal const string TableName = "local_device_leases";
    /// <summary>
    /// Used when an issue request gives no duration, and by every renewal.
    /// </summary>
    internal static readonly TimeSpan DefaultLeaseDuration = TimeSpan.FromHours(12);
    /// <summary>
    /// Trimmed tokens longer than this are refused before hashing; tokens issued here are always 64
    /// hex characters.
    /// </summary>
    private const int MaximumAccessTokenLength = 512;
    /// <summary>
    /// Upper bound handed to the credential format check for roster and rotation tokens.
    /// </summary>
    private const int MaximumPrincipalLeaseTokenLength = 8192;
    /// <summary>Last-seen times are written at most this often per lease.</summary>
    private static readonly TimeSpan LastSeenWriteInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// ReadRowsAsync reads these columns by ordinal 0 to 13, so reordering them means changing
    /// every ordinal there. Callers append a filter that starts with whitespace. display_name is
    /// written on issue but never selected.
    /// </summary>
    private const string SelectColumns = """
        SELECT lease_id, business_id, node_id, device_id, user_id, role_version,
               role_snapshot_json, permissions_sha256, access_token_sha256, issued_at_utc,
               expires_at_utc, principal_lease_protected, principal_lease_expires_at_utc,
               last_seen_at_utc
        FROM local_device_leases
        """;

    private readonly ConfigurationService _configurationService;
    private readonly LocalNodeIdentityDatabaseService _identityDatabase;
    private readonly ILogger<LocalNodeDeviceLeaseService> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// One protector serves the whole service; Protect and TryUnprotect are always given contexts
    /// built from the same lease identity fields.
    /// </summary>
    private readonly HybridEdgePrincipalLeaseProtector _principalLeaseProtector = new();
    /// <summary>
    /// Serializes schema creation so concurrent first calls run the CREATE statements once.
    /// </summary>
    private readonly SemaphoreSlim _schemaGate = new(1, 1);
    /// <summary>
    /// Set only after the schema statements succeed, letting OpenAsync skip the gate; it lives per
    /// instance.
    /// </summary>
    private volatile bool _schemaReady;
    /// <summary>
    /// A single callback slot, null until registered; it is written and read with Volatile so reads
    /// on other threads see the latest registration.
    /// </summary>
    private Action? _expiredPrincipalRead;

    public LocalNodeDeviceLeaseService(
        ConfigurationService configurationService,
        LocalNodeIdentityDatabaseService identityDatabase,
        ILogger<LocalNodeDeviceLeaseService> logger,
        TimeProvider? timeProvider = null)
    {
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
        _identityDatabase = identityDatabase ?? throw new ArgumentNullException(nameof(identityDatabase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null provider falls back to the system clock; every expiry and last-seen time is taken
        // from this provider through UtcNow.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Issues the lease of a paired terminal, replacing any earlier lease of the same device and
    /// user. The access token is returned once, here, and never stored in clear.
    /// </summary>
    internal async Task<LocalNodeDeviceLeaseIssueResult> IssueAsync(
        LocalNodeDeviceLeaseIssueRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The normalized device id is what gets stored, logged and returned, so later identity
        // lookups must use the same form.
        if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(request.DeviceId, out var deviceId))
            throw new ArgumentException("The device id is invalid.", nameof(request));
        // The empty GUID is refused; the id is stored in "D" form, 36 characters, which the
        // table's length check requires.
        if (!Guid.TryParse(request.UserId, out var userGuid) || userGuid == Guid.Empty)
            throw new ArgumentException("The user id is invalid.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.RoleSnapshotJson))
            throw new ArgumentException("The role snapshot is required.", nameof(request));
        // A null duration becomes 12 hours; zero or negative durations are refused rather than
        // producing a lease that is already expired.
        var duration = request.LeaseDuration ?? DefaultLeaseDuration;
        if (duration <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(request), "The lease duration must be positive.");
        // The binding is read at issue time and written into the row, and every later lookup
        // compares against the then-current binding.
        if (!TryReadBinding(out var businessId, out var nodeId))
            throw new InvalidOperationException("The Local Node has no business or node binding.");

        var userId = userGuid.ToString("D");
        var now = UtcNow();
        var expiresAtUtc = now + duration;
        // The hash is stored with the lease and also goes into the principal protection context,
        // tying the protected token to this exact role snapshot.
        var permissionsSha256 = LocalNodeRoleSnapshotIntegrity.ComputeSha256(request.RoleSnapshotJson);
        HybridEdgePreparedPrincipalLease? principal = null;
        // A principal is stored only when all three parts are present and the role version is
        // positive; otherwise both principal columns are null and reads later report
        // principal_lease_missing.
        if (!string.IsNullOrWhiteSpace(request.PrincipalLeaseToken)
            && request.PrincipalLeaseExpiresAtUtc is { } principalExpiresAtUtc
            && request.RoleVersion is > 0)
        {
            // TryUnprotect rebuilds this context from the stored columns, so every value here,
            // including the UTC expiry, must equal what is written to the row.
            var context = new HybridEdgePrincipalLeaseProtectionContext(
                nodeId, deviceId, businessId, userId, request.RoleVersion.Value,
                principalExpiresAtUtc.ToUniversalTime(), permissionsSha256);
            principal = new HybridEdgePreparedPrincipalLease(
                _principalLeaseProtector.Protect(request.PrincipalLeaseToken.Trim(), context),
                principalExpiresAtUtc.ToUniversalTime());
        }

        // 32 random bytes give a 64-character lowercase hex token; only its hash is persisted, so
        // this return is the one chance to see it.
        var accessToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The delete and insert run in one transaction because the unique identity constraint
        // would reject the insert while the old row exists. Disposing without commit rolls both
        // back.
        await using var transaction = (SqliteTransaction)await connection
            .BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // Removing the earlier lease of the same identity also invalidates its access token and
        // drops its principal lease.
        await using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = """
                DELETE FROM local_device_leases
                WHERE business_id = $businessId AND node_id = $nodeId
                  AND device_id = $deviceId AND user_id = $userId;
                """;
            AddIdentity(delete, businessId, nodeId, deviceId, userId);
            await delete.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // last_seen_at_utc is bound to the issue time, so a fresh lease counts as just seen in
            // recent-device queries.
            insert.CommandText = """
                INSERT INTO local_device_leases (
                    lease_id, business_id, node_id, device_id, display_name, user_id, role_version,
                    role_snapshot_json, permissions_sha256, access_token_sha256, issued_at_utc,
                    expires_at_utc, principal_lease_protected, principal_lease_expires_at_utc,
                    last_seen_at_utc)
                VALUES (
                    $leaseId, $businessId, $nodeId, $deviceId, $displayName, $userId, $roleVersion,
                    $roleSnapshotJson, $permissionsSha256, $accessTokenSha256, $issuedAtUtc,
                    $expiresAtUtc, $principalProtected, $principalExpiresAtUtc, $issuedAtUtc);
                """;
            AddIdentity(insert, businessId, nodeId, deviceId, userId);
            // A new lease id on every issue changes the revision hash even when all other fields
            // repeat.
            insert.Parameters.AddWithValue("$leaseId", Guid.NewGuid().ToString("D"));
            // The column is NOT NULL, so a missing display name is stored as an empty string.
            insert.Parameters.AddWithValue("$displayName", request.DisplayName?.Trim() ?? string.Empty);
            // role_version may be null; such a lease can never hold a principal lease, because
            // protection and replacement both need a positive version.
            insert.Parameters.AddWithValue("$roleVersion", (object?)request.RoleVersion ?? DBNull.Value);
            insert.Parameters.AddWithValue("$roleSnapshotJson", request.RoleSnapshotJson);
            insert.Parameters.AddWithValue("$permissionsSha256", permissionsSha256);
            insert.Parameters.AddWithValue("$accessTokenSha256", HashAccessToken(accessToken));
            insert.Parameters.AddWithValue("$issuedAtUtc", Format(now));
            insert.Parameters.AddWithValue("$expiresAtUtc", Format(expiresAtUtc));
            insert.Parameters.AddWithValue("$principalProtected", (object?)principal?.ProtectedToken ?? DBNull.Value);
            // Both principal columns are null together or set together; ReadRowsAsync treats a row
            // with only one of them as having no principal.
            insert.Parameters.AddWithValue("$principalExpiresAtUtc",
                principal?.ExpiresAtUtc is { } principalExpiry ? Format(principalExpiry) : DBNull.Value);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        // Logging and the returned token come only after a successful commit.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Local Node device lease issued for device {DeviceId} until {ExpiresAtUtc:O}.", deviceId, expiresAtUtc);
        return new LocalNodeDeviceLeaseIssueResult(deviceId, accessToken, expiresAtUtc);
    }

    /// <summary>
    /// The lease a presented access token belongs to. A blank token is "missing_token"; an unknown,
    /// foreign or expired one is refused. The principal lease is resolved alongside: a missing,
    /// expired or unreadable one leaves the lease valid with a principal deny reason.
    /// </summary>
    internal async Task<LocalNodeDeviceLeaseValidationResult> ValidateAccessTokenAsync(
        string? accessToken,
        CancellationToken cancellationToken)
    {
        // Null or whitespace counts as missing, distinct from a present but wrong token.
        if (string.IsNullOrWhiteSpace(accessToken))
            return LocalNodeDeviceLeaseValidationResult.Invalid("missing_token");
        // The trimmed form is hashed here and again in RenewAsync, so surrounding whitespace never
        // changes the match.
        var token = accessToken.Trim();
        if (token.Length > MaximumAccessTokenLength)
            return LocalNodeDeviceLeaseValidationResult.Invalid("invalid_token");

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // access_token_sha256 is unique in the table, so this returns zero or one row; zero falls
        // through as invalid_token.
        var rows = await ReadRowsAsync(
                connection,
                " WHERE access_token_sha256 = $accessTokenSha256;",
                command => command.Parameters.AddWithValue("$accessTokenSha256", HashAccessToken(token)),
                cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count != 1)
            return LocalNodeDeviceLeaseValidationResult.Invalid("invalid_token");
        var row = rows[0];
        // An unbound node and a lease from another business or node both give
        // lease_binding_mismatch, so a token survives only while the configuration keeps its
        // binding.
        if (!TryReadBinding(out var businessId, out var nodeId)
            || row.BusinessId != businessId
            || !string.Equals(row.NodeId, nodeId, StringComparison.Ordinal))
        {
            return LocalNodeDeviceLeaseValidationResult.Invalid("lease_binding_mismatch");
        }

        var now = UtcNow();
        // Expiry is inclusive: a lease expiring exactly now is already expired.
        if (row.ExpiresAtUtc <= now)
            return LocalNodeDeviceLeaseValidationResult.Invalid("lease_expired");
        // Throttles writes: last seen 10:00:00 and now 10:00:29 writes nothing, while 10:00:30
        // updates the row. Expired leases never get here.
        if (now - row.LastSeenAtUtc >= LastSeenWriteInterval)
            await TouchAsync(connection, row.LeaseId, now, cancellationToken).ConfigureAwait(false);
        // Passes true, so reading a lease whose principal expired fires the roster-refresh
        // callback.
        return CreateResult(row, now, notifyExpiredPrincipal: true);
    }

    /// <summary>
    /// Renews the lease a valid access token belongs to: a new token replaces the presented one and
    /// the lease runs the default duration from now. The user, role snapshot, principal lease and
    /// issue time stay those of the pairing, so a renewal lifts no offline suspension.
    /// </summary>
    internal async Task<LocalNodeDeviceLeaseRenewResult> RenewAsync(
        string? accessToken,
        CancellationToken cancellationToken)
    {
        // Reuses full validation, which may touch last-seen and fire the expired-principal
        // callback before anything is renewed.
        var current = await ValidateAccessTokenAsync(accessToken, cancellationToken).ConfigureAwait(false);
        if (!current.IsValid || current.LeaseId is null || current.DeviceId is null)
            return LocalNodeDeviceLeaseRenewResult.Denied(current.DenyReason ?? "invalid_token");

        var now = UtcNow();
        // The new expiry always counts the default duration from now, whatever duration the lease
        // was issued with.
        var expiresAtUtc = now + DefaultLeaseDuration;
        var renewedToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Matching on the current hash as well as the lease id makes this a compare-and-swap; a
        // token already renewed matches no row.
        command.CommandText = """
            UPDATE local_device_leases
            SET access_token_sha256 = $renewedSha256, expires_at_utc = $expiresAtUtc, last_seen_at_utc = $nowUtc
            WHERE lease_id = $leaseId AND access_token_sha256 = $currentSha256;
            """;
        command.Parameters.AddWithValue("$renewedSha256", HashAccessToken(renewedToken));
        command.Parameters.AddWithValue("$expiresAtUtc", Format(expiresAtUtc));
        command.Parameters.AddWithValue("$nowUtc", Format(now));
        command.Parameters.AddWithValue("$leaseId", current.LeaseId);
        // Validation succeeded, so the token is non-blank here; it is trimmed and hashed as in
        // ValidateAccessTokenAsync.
        command.Parameters.AddWithValue("$currentSha256", HashAccessToken(accessToken!.Trim()));
        // A second renewal racing this one with the same token finds it already replaced.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            return LocalNodeDeviceLeaseRenewResult.Denied("invalid_token");
        _logger.LogInformation(
            "Local Node device lease renewed for device {DeviceId} until {ExpiresAtUtc:O}.", current.DeviceId, expiresAtUtc);
        // The plaintext of the new token leaves only in this result; the old token stops working
        // once the UPDATE commits.
        return LocalNodeDeviceLeaseRenewResult.Success(
            new LocalNodeDeviceLeaseIssueResult(current.DeviceId, renewedToken, expiresAtUtc));
    }

    /// <summary>
    /// The paired lease of a managed-LAN session's device and user on this node; null when there
    /// is none. Callers compare it field by field with the session.
    /// </summary>
    internal async Task<LocalNodeDeviceLeaseValidationResult?> ResolveCurrentPairedLeaseAsync(
        HybridEdgeLanPrincipalSessionBindingV1 session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // A binding mismatch gives null, the same as a missing lease, not an Invalid result.
        if (!TryReadBinding(out var businessId, out var nodeId)
            || session.BusinessId != businessId
            || !string.Equals(session.NodeId, nodeId, StringComparison.Ordinal))
        {
            return null;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await ReadRowsAsync(
                connection,
                """
                 WHERE business_id = $businessId AND node_id = $nodeId
                   AND device_id = $deviceId AND user_id = $userId;
                """,
                command => AddIdentity(command, businessId, nodeId, session.ClientDeviceId, session.UserId.ToString("D")),
                cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count != 1)
            return null;
        var now = UtcNow();
        // An expired lease yields Invalid("lease_expired") rather than null, so callers can tell
        // expired from missing. Unlike token validation, this path never updates last-seen.
        return rows[0].ExpiresAtUtc <= now
            ? LocalNodeDeviceLeaseValidationResult.Invalid("lease_expired")
            : CreateResult(rows[0], now, notifyExpiredPrincipal: true);
    }

    /// <summary>
    /// The managed-LAN cashier authority for local current payments: only when the session's
    /// paired lease is valid but its principal lease is denied (the cloud grant ran out). It is
    /// bounded by both the transport lease and the session and carries no principal token; a
    /// lease whose principal is usable gets null and goes through the ordinary paired path.
    /// </summary>
    internal async Task<LocalNodeDeviceLeaseValidationResult?> ResolveCurrentManagedLanLocalCurrentPaymentLeaseAsync(
        HybridEdgeLanPrincipalSessionBindingV1 session,
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // An empty session id never gets this authority.
        if (sessionId == Guid.Empty)
            return null;
        var paired = await ResolveCurrentPairedLeaseAsync(session, cancellationToken).ConfigureAwait(false);
        // Only a valid lease whose principal lease is denied, and whose role version equals the
        // session's, qualifies. An expired lease arrives as Invalid and falls out here.
        if (paired is not { IsValid: true, LeaseExpiresAtUtc: { } transportExpiresAtUtc }
            || paired.PrincipalLeaseDenyReason is null
            || paired.RoleVersion != session.RoleVersion)
        {
            return null;
        }

        var sessionExpiresAtUtc = session.ExpiresAtUtc.ToUniversalTime();
        return new LocalNodeDeviceLeaseValidationResult(
            true,
            paired.DeviceId,
            paired.UserId,
            transportExpiresAtUtc <= sessionExpiresAtUtc ? transportExpiresAtUtc : sessionExpiresAtUtc,
            null)
        {
            NodeId = paired.NodeId,
            BusinessId = paired.BusinessId,
            RoleSnapshotJson = paired.RoleSnapshotJson,
            RoleVersion = paired.RoleVersion,
            PermissionsHash = paired.PermissionsHash,
            PrincipalLeaseToken = null,
            PrincipalLeaseExpiresAtUtc = null,
            LeaseIssuedAtUtc = session.IssuedAtUtc.ToUniversalTime(),
            PrincipalLeaseDenyReason = paired.PrincipalLeaseDenyReason,
            LocalLeaseRevisionSha256 = paired.LocalLeaseRevisionSha256,
            LeaseId = paired.LeaseId,
            ManagedLanSessionBinding = session,
            ManagedLanSessionId = sessionId,
        };
    }

    /// <summary>
    /// Every unexpired paired lease of this business and node. A read that meets an expired
    /// principal lease asks for a roster refresh unless <paramref name="notifyExpiredPrincipal"/>
    /// is false.
    /// </summary>
    internal async Task<IReadOnlyList<LocalNodeDeviceLeaseValidationResult>> ResolveCurrentAuthorityLeasesAsync(
        CancellationToken cancellationToken,
        bool notifyExpiredPrincipal = true)
    {
        // With no binding there is nothing to match, so the result is empty rather than an error.
        if (!TryReadBinding(out var businessId, out var nodeId))
            return [];
        var now = UtcNow();
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await ReadRowsAsync(
                connection,
                """
                 WHERE business_id = $businessId AND node_id = $nodeId AND expires_at_utc > $nowUtc
                 ORDER BY last_seen_at_utc DESC, lease_id;
                """,
                command =>
                {
                    command.Parameters.AddWithValue("$businessId", businessId);
                    command.Parameters.AddWithValue("$nodeId", nodeId);
                    command.Parameters.AddWithValue("$nowUtc", Format(now));
                },
                cancellationToken)
            .ConfigureAwait(false);
        // Each row goes through CreateResult, so with notification on the callback can fire once
        // per row whose principal has expired.
        return rows.Select(row => CreateResult(row, now, notifyExpiredPrincipal)).ToArray();
    }

    /// <summary>
    /// Devices of this business and node seen within the window, newest first, at most
    /// <paramref name="limit"/>.
    /// </summary>
    internal async Task<IReadOnlyList<string>> ReadRecentPairedDeviceIdsAsync(
        int limit,
        TimeSpan window,
        CancellationToken cancellationToken)
    {
        // A non-positive limit or a missing binding returns an empty list without opening the
        // database.
        if (limit <= 0 || !TryReadBinding(out var businessId, out var nodeId))
            return [];
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A device with leases for several users appears once, ranked by its most recent sighting;
        // ties are ordered by device id so the result is stable.
        command.CommandText = """
            SELECT device_id, MAX(last_seen_at_utc) AS seen
            FROM local_device_leases
            WHERE business_id = $businessId AND node_id = $nodeId AND last_seen_at_utc >= $sinceUtc
            GROUP BY device_id
            ORDER BY seen DESC, device_id
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        // The cutoff is now minus the window, compared as a formatted string like every other
        // stored time.
        command.Parameters.AddWithValue("$sinceUtc", Format(UtcNow() - window));
        command.Parameters.AddWithValue("$limit", limit);
        var deviceIds = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            deviceIds.Add(reader.GetString(0));
        return deviceIds;
    }

    /// <summary>Called whenever a read meets a paired lease whose principal lease has expired.</summary>
    internal void OnExpiredPairedPrincipalRead(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Registering again replaces the earlier callback; only one is kept.
        Volatile.Write(ref _expiredPrincipalRead, callback);
    }

    /// <summary>
    /// Carries fresh principal lease tokens of the cloud's offline roster onto the paired leases
    /// of the same device, user and role version, where they run longer than the stored one.
    /// </summary>
    internal async Task RenewPairedPrincipalsFromRosterAsync(
        IReadOnlyList<HybridEdgeOfflineRosterLeaseEntryV1> entries,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty roster or a missing binding skips the database entirely.
        if (entries.Count == 0 || !TryReadBinding(out var businessId, out var nodeId))
            return;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var renewed = 0;
        foreach (var entry in entries)
        {
            // Entries for another binding, with a non-GUID user id, already expired against the
            // caller's nowUtc, or failing the credential format check are skipped rather than
            // failing the batch.
            if (entry.BusinessId != businessId
                || !string.Equals(entry.NodeId, nodeId, StringComparison.Ordinal)
                || !Guid.TryParse(entry.UserId, out var userGuid)
                || entry.ExpiresAtUtc <= nowUtc
                || !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                    entry.PrincipalLeaseToken, MaximumPrincipalLeaseTokenLength))
            {
                continue;
            }

            var rows = await ReadRowsAsync(
                    connection,
                    """
                     WHERE business_id = $businessId AND node_id = $nodeId
                       AND device_id = $deviceId AND user_id = $userId;
                    """,
                    command => AddIdentity(command, businessId, nodeId, entry.DeviceId, userGuid.ToString("D")),
                    cancellationToken)
                .ConfigureAwait(false);
            // The stored principal is kept unless the entry runs strictly longer: stored until
            // 16:00 with an entry until 15:00 or 16:00 is skipped, while 17:00 replaces it. A
            // lease with no principal always takes the entry.
            if (rows.Count != 1
                || rows[0].RoleVersion != entry.RoleVersion
                || (rows[0].PrincipalLeaseExpiresAtUtc is { } storedExpiry && storedExpiry >= entry.ExpiresAtUtc))
            {
                continue;
            }

            // Each entry is written on its own without a transaction; a false result means a
            // non-positive role version or a concurrent change, and the entry is not counted.
            if (await ReplacePrincipalAsync(
                    connection, rows[0], entry.PrincipalLeaseToken, entry.ExpiresAtUtc.ToUniversalTime(), cancellationToken)
                .ConfigureAwait(false))
            {
                renewed++;
            }
        }

        // Only the count is logged, never a token or identity.
        if (renewed > 0)
            _logger.LogInformation("Paired principal leases renewed from the offline roster: {Count}.", renewed);
    }

    /// <summary>
    /// Replaces the principal lease of one paired lease with the rotated token the cloud handed
    /// back, only while the stored token is still the one the rotation started from.
    /// </summary>
    internal async Task<LocalNodePrincipalLeaseRotationResult> TryRotatePrincipalLeaseAsync(
        LocalNodePrincipalLeaseRotationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Format and length are checked first, so a malformed token is refused before any
        // configuration or database access.
        if (!HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                request.PrincipalLeaseToken, MaximumPrincipalLeaseTokenLength))
        {
            return LocalNodePrincipalLeaseRotationResult.Denied("principal_lease_invalid");
        }

        // Expiry is judged against the caller's trusted time, while the lease expiry below uses
        // this service's clock.
        if (request.PrincipalLeaseExpiresAtUtc <= request.TrustedNowUtc)
            return LocalNodePrincipalLeaseRotationResult.Denied("principal_lease_expired");
        if (!TryReadBinding(out var businessId, out var nodeId)
            || request.BusinessId != businessId
            || !string.Equals(request.NodeId, nodeId, StringComparison.Ordinal)
            || !Guid.TryParse(request.UserId, out var userGuid))
        {
            return LocalNodePrincipalLeaseRotationResult.Denied("lease_binding_mismatch");
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var rows = await ReadRowsAsync(
                connection,
                """
                 WHERE business_id = $businessId AND node_id = $nodeId
                   AND device_id = $deviceId AND user_id = $userId;
                """,
                command => AddIdentity(command, businessId, nodeId, request.DeviceId, userGuid.ToString("D")),
                cancellationToken)
            .ConfigureAwait(false);
        // The unique identity constraint means any count other than one is a missing lease.
        if (rows.Count != 1)
            return LocalNodePrincipalLeaseRotationResult.Denied("lease_missing");
        var row = rows[0];
        if (row.ExpiresAtUtc <= UtcNow())
            return LocalNodePrincipalLeaseRotationResult.Denied("lease_expired");
        if (row.RoleVersion != request.RoleVersion)
            return LocalNodePrincipalLeaseRotationResult.Denied("principal_lease_role_version_mismatch");
        // The stored token is read even when it has just expired, so a rotation that raced the
        // expiry is not lost; only the token the rotation started from may be replaced.
        string? currentToken = null;
        // A missing, unreadable or different stored principal all report
        // principal_lease_superseded, so the caller cannot tell which of the three it was.
        if (row.PrincipalLeaseExpiresAtUtc is not { } currentExpiresAtUtc
            || !TryUnprotect(row, currentExpiresAtUtc, out currentToken)
            || !FixedTimeEquals(currentToken!, request.ExpectedCurrentPrincipalLeaseToken))
            return LocalNodePrincipalLeaseRotationResult.Denied("principal_lease_superseded");

        var expiresAtUtc = request.PrincipalLeaseExpiresAtUtc.ToUniversalTime();
        // ReplacePrincipalAsync also compares the stored blob, so a write landing between the read
        // above and this update still makes the rotation lose.
        return await ReplacePrincipalAsync(connection, row, request.PrincipalLeaseToken, expiresAtUtc, cancellationToken)
                .ConfigureAwait(false)
            ? LocalNodePrincipalLeaseRotationResult.Success(expiresAtUtc)
            : LocalNodePrincipalLeaseRotationResult.Denied("principal_lease_superseded");
    }

    /// <summary>
    /// Always reports the lease itself as valid; each caller has already checked lease expiry and
    /// binding before calling.
    /// </summary>
    private LocalNodeDeviceLeaseValidationResult CreateResult(LeaseRow row, DateTimeOffset now, bool notifyExpiredPrincipal)
    {
        var principal = ResolvePrincipal(row, now);
        // Only an expired principal fires the callback; missing or unreadable principals do not,
        // since a roster refresh carries fresh tokens with later expiries.
        if (notifyExpiredPrincipal && principal.DenyReason == "principal_lease_expired")
            Volatile.Read(ref _expiredPrincipalRead)?.Invoke();
        return new LocalNodeDeviceLeaseValidationResult(true, row.DeviceId, row.UserId, row.ExpiresAtUtc, null)
        {
            NodeId = row.NodeId,
            BusinessId = row.BusinessId,
            RoleSnapshotJson = row.RoleSnapshotJson,
            RoleVersion = row.RoleVersion,
            PermissionsHash = row.PermissionsSha256,
            PrincipalLeaseToken = principal.Token,
            PrincipalLeaseExpiresAtUtc = principal.ExpiresAtUtc,
            LeaseIssuedAtUtc = row.IssuedAtUtc,
            PrincipalLeaseDenyReason = principal.DenyReason,
            LocalLeaseRevisionSha256 = ComputeRevisionSha256(row),
            LeaseId = row.LeaseId,
        };
    }

    /// <summary>
    /// Checks run in order: missing columns, then expiry (inclusive), then unprotection, so an
    /// expired token is never unprotected.
    /// </summary>
    private HybridEdgeResolvedPrincipalLease ResolvePrincipal(LeaseRow row, DateTimeOffset now)
    {
        if (row.Principal is null || row.PrincipalLeaseExpiresAtUtc is not { } expiresAtUtc)
            return HybridEdgeResolvedPrincipalLease.Denied("principal_lease_missing");
        if (expiresAtUtc <= now)
            return HybridEdgeResolvedPrincipalLease.Denied("principal_lease_expired");
        return TryUnprotect(row, expiresAtUtc, out var token)
            ? HybridEdgeResolvedPrincipalLease.Verified(token!, expiresAtUtc)
            : HybridEdgeResolvedPrincipalLease.Denied("principal_lease_invalid");
    }

    /// <summary>
    /// Rebuilds the protection context from the stored principal's fields, the row's business id
    /// and the given expiry; a null or non-positive role version fails without calling the
    /// protector.
    /// </summary>
    private bool TryUnprotect(LeaseRow row, DateTimeOffset expiresAtUtc, out string? token)
    {
        token = null;
        var stored = row.Principal;
        return stored is { RoleVersion: > 0 }
               && _principalLeaseProtector.TryUnprotect(
                   stored.ProtectedToken,
                   new HybridEdgePrincipalLeaseProtectionContext(
                       stored.NodeId, stored.DeviceId, row.BusinessId, stored.UserId,
                       stored.RoleVersion.Value, expiresAtUtc, stored.PermissionSnapshotSha256),
                   out token);
    }

    /// <summary>
    /// Protects the new principal token for this lease and stores it only if the stored principal
    /// is still the one read; false when another writer got there first.
    /// </summary>
    private async Task<bool> ReplacePrincipalAsync(
        SqliteConnection connection,
        LeaseRow row,
        string principalLeaseToken,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken)
    {
        // Mirrors IssueAsync: a lease without a positive role version never stores a principal.
        if (row.RoleVersion is not > 0)
            return false;
        // The context uses the row's current identity and permissions hash, so TryUnprotect will
        // rebuild the same context from this row.
        var protectedToken = _principalLeaseProtector.Protect(
            principalLeaseToken.Trim(),
            new HybridEdgePrincipalLeaseProtectionContext(
                row.NodeId, row.DeviceId, row.BusinessId, row.UserId, row.RoleVersion.Value,
                expiresAtUtc, row.PermissionsSha256));
        await using var command = connection.CreateCommand();
        // IS rather than = lets a NULL previous value match a row that has no principal yet, which
        // = would never match in SQLite.
        command.CommandText = """
            UPDATE local_device_leases
            SET principal_lease_protected = $protected, principal_lease_expires_at_utc = $expiresAtUtc
            WHERE lease_id = $leaseId
              AND principal_lease_protected IS $previous;
            """;
        command.Parameters.AddWithValue("$protected", protectedToken);
        command.Parameters.AddWithValue("$expiresAtUtc", Format(expiresAtUtc));
        command.Parameters.AddWithValue("$leaseId", row.LeaseId);
        // The blob read earlier is the expected current value; a null principal binds DBNull so
        // the IS comparison matches an empty column.
        command.Parameters.AddWithValue("$previous", (object?)row.Principal?.ProtectedToken ?? DBNull.Value);
        // Exactly one updated row means this writer won; zero means the stored principal changed
        // since the read.
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Unconditional: it updates only last_seen_at_utc, which ComputeRevisionSha256 leaves out, so
    /// touching never changes a lease's revision.
    /// </summary>
    private static async Task TouchAsync(
        SqliteConnection connection, string leaseId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "UPDATE local_device_leases SET last_seen_at_utc = $nowUtc WHERE lease_id = $leaseId;";
        command.Parameters.AddWithValue("$nowUtc", Format(now));
        command.Parameters.AddWithValue("$leaseId", leaseId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<LeaseRow>> ReadRowsAsync(
        SqliteConnection connection,
        string filter,
        Action<SqliteCommand> bind,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The filter is appended as text while its values are always bound as parameters through
        // bind.
        command.CommandText = SelectColumns + filter;
        bind(command);
        var rows = new List<LeaseRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var nodeId = reader.GetString(2);
            var deviceId = reader.GetString(3);
            var userId = reader.GetString(4);
            // role_version is nullable, so it is read through IsDBNull rather than GetInt32 alone.
            int? roleVersion = reader.IsDBNull(5) ? null : reader.GetInt32(5);
            var permissionsSha256 = reader.GetString(7);
            // A principal exists only when both its blob and its expiry are present; either alone
            // is read as no principal.
            var principal = reader.IsDBNull(11) || reader.IsDBNull(12)
                ? null
                : new HybridEdgeStoredPrincipalLease(
                    nodeId, deviceId, userId, roleVersion, permissionsSha256,
                    (byte[])reader.GetValue(11), reader.GetString(12));
            rows.Add(new LeaseRow(
                reader.GetString(0),
                reader.GetInt32(1),
                nodeId,
                deviceId,
                userId,
                roleVersion,
                reader.GetString(6),
                permissionsSha256,
                reader.GetString(8),
                Parse(reader.GetString(9)),
                Parse(reader.GetString(10)),
                principal,
                principal is null ? null : Parse(principal.SerializedExpiry),
                Parse(reader.GetString(13))));
        }

        return rows;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // On success the caller owns and disposes the connection.
        var connection = await _identityDatabase.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_schemaReady)
                await EnsureSchemaAsync(connection, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Creates the lease table in the identity database once per process.</summary>
    private async Task EnsureSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Rechecks the flag under the gate because another caller may have created the schema
        // while this one waited.
        await _schemaGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_schemaReady)
                return;
            await using var command = connection.CreateCommand();
            // The length checks match the formats written here: 36-character "D" GUIDs and
            // 64-character SHA-256 hex. The unique identity constraint is why IssueAsync deletes
            // before inserting, and the unique token hash is why validation expects one row.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS local_device_leases (
                    lease_id TEXT NOT NULL PRIMARY KEY,
                    business_id INTEGER NOT NULL CHECK (business_id > 0),
                    node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 256),
                    device_id TEXT NOT NULL CHECK (length(device_id) BETWEEN 1 AND 128),
                    display_name TEXT NOT NULL,
                    user_id TEXT NOT NULL CHECK (length(user_id) = 36),
                    role_version INTEGER NULL,
                    role_snapshot_json TEXT NOT NULL,
                    permissions_sha256 TEXT NOT NULL CHECK (length(permissions_sha256) = 64),
                    access_token_sha256 TEXT NOT NULL UNIQUE CHECK (length(access_token_sha256) = 64),
                    issued_at_utc TEXT NOT NULL,
                    expires_at_utc TEXT NOT NULL,
                    principal_lease_protected BLOB NULL,
                    principal_lease_expires_at_utc TEXT NULL,
                    last_seen_at_utc TEXT NOT NULL,
                    UNIQUE (business_id, node_id, device_id, user_id));
                CREATE INDEX IF NOT EXISTS ix_local_device_leases_last_seen
                    ON local_device_leases(business_id, node_id, last_seen_at_utc);
                """;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Set only after the statements succeed, so a failure is retried on the next open.
            _schemaReady = true;
        }
        finally
        {
            _schemaGate.Release();
        }
    }

    /// <summary>
    /// Reads configuration on every call; a null business id becomes 0, and the out values are set
    /// even when the result is false.
    /// </summary>
    private bool TryReadBinding(out int businessId, out string nodeId)
    {
        var configuration = _configurationService.GetConfiguration();
        businessId = configuration.BusinessId ?? 0;
        nodeId = configuration.LocalNode?.NodeId ?? string.Empty;
        return businessId > 0 && !string.IsNullOrWhiteSpace(nodeId);
    }

    /// <summary>
    /// Every time taken here is normalized to UTC so formatting and comparisons share one offset.
    /// </summary>
    private DateTimeOffset UtcNow() => _timeProvider.GetUtcNow().ToUniversalTime();

    /// <summary>
    /// These four parameter names are shared by every identity query and by the delete and insert
    /// in IssueAsync.
    /// </summary>
    private static void AddIdentity(SqliteCommand command, int businessId, string nodeId, string deviceId, string userId)
    {
        command.Parameters.AddWithValue("$businessId", businessId);
        command.Parameters.AddWithValue("$nodeId", nodeId);
        command.Parameters.AddWithValue("$deviceId", deviceId);
        command.Parameters.AddWithValue("$userId", userId);
    }

    /// <summary>
    /// UTF-8 SHA-256 in lowercase hex, 64 characters, matching the table's length check; callers
    /// trim before hashing.
    /// </summary>
    private static string HashAccessToken(string accessToken)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accessToken)));

    /// <summary>
    /// Changes whenever the lease is reissued or its principal lease is replaced, so a caller can
    /// tell that the lease it authorized is no longer the stored one.
    /// </summary>
    private static string ComputeRevisionSha256(LeaseRow row)
    {
        // The principal enters the revision through a hash of its protected bytes, so any
        // replacement changes the revision even when the expiry is unchanged.
        var principalSha256 = row.Principal is null
            ? string.Empty
            : Convert.ToHexStringLower(SHA256.HashData(row.Principal.ProtectedToken));
        // Last-seen time, display name and the raw role snapshot are left out; renewal changes
        // both the token hash and the expiry, so it changes the revision.
        var text = string.Join(
            '\n',
            row.LeaseId,
            row.AccessTokenSha256,
            Format(row.IssuedAtUtc),
            Format(row.ExpiresAtUtc),
            row.RoleVersion?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            row.PermissionsSha256,
            row.PrincipalLeaseExpiresAtUtc is { } principalExpiry ? Format(principalExpiry) : string.Empty,
            principalSha256);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Hashing first gives both sides equal length, since FixedTimeEquals returns false immediately
    /// when lengths differ; the byte comparison then takes the same time whatever the contents.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
        => CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(Encoding.UTF8.GetBytes(left)),
            SHA256.HashData(Encoding.UTF8.GetBytes(right)));

    /// <summary>
    /// Converting to UTC before the "O" format gives every stored time the same offset and width,
    /// which the SQL text comparisons rely on.
    /// </summary>
    private static string Format(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the stored offset, and the result is normalized to UTC like UtcNow.
    /// </summary>
    private static DateTimeOffset Parse(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    /// <summary>
    /// One table row in SelectColumns order, except that the principal expiry is taken from the
    /// stored principal and is null whenever the principal is.
    /// </summary>
    private sealed record LeaseRow(
        string LeaseId,
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserId,
        int? RoleVersion,
        string RoleSnapshotJson,
        string PermissionsSha256,
        string AccessTokenSha256,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        HybridEdgeStoredPrincipalLease? Principal,
        DateTimeOffset? PrincipalLeaseExpiresAtUtc,
        DateTimeOffset LastSeenAtUtc);
}
