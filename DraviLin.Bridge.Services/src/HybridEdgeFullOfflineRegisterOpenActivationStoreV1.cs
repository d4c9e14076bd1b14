/*
 * Keeps two SQLite tables, created on demand, that record consumed register-open authorities and
 * the provisional shift activations they produced. The only writer is the nested side effect,
 * which the command journal applies inside the accepted Open's own transaction: it checks that the
 * authority is bound to the Open command, records the consumption under the authority id, then
 * stores the activation as canonical JSON together with its SHA-256 digest. Each read opens its
 * own connection through OpenAsync, which ensures the schema first. Lookups then check the stored
 * digest, the time window and every principal field. The conditional baseline check joins
 * activations against the command journal to see whether earlier register epochs have a Close.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Records which register-open authorities accepted Opens consumed, and the provisional shift
/// activation each Open made, so an authority opens at most one shift and the principal's current
/// shift can be found offline.
/// </summary>
internal sealed class HybridEdgeFullOfflineRegisterOpenActivationStoreV1
{
    /// <summary>
    /// Holds the same table name that SchemaSql and the queries spell out literally, so a rename
    /// has to change every one of them.
    /// </summary>
    internal const string ActivationsTableName = "hybrid_edge_full_offline_provisional_shift_activations_v1";
    /// <summary>
    /// Like ActivationsTableName, this name must match the literal table name in SchemaSql and in
    /// every SQL string below.
    /// </summary>
    internal const string ConsumptionsTableName = "hybrid_edge_full_offline_register_open_consumptions_v1";

    /// <summary>
    /// One activation per authority and per Open operation; the open-register lookup index is the
    /// one the register-open proof migration keeps current.
    /// </summary>
    internal const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS hybrid_edge_full_offline_provisional_shift_activations_v1 (
            authority_id TEXT NOT NULL PRIMARY KEY,
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            local_device_id TEXT NOT NULL CHECK (length(local_device_id) BETWEEN 1 AND 128),
            user_id TEXT NOT NULL,
            register_stable_sync_id TEXT NOT NULL,
            reserved_register_epoch INTEGER NOT NULL CHECK (reserved_register_epoch > 0),
            cash_shift_stable_sync_id TEXT NOT NULL,
            source_operation_id TEXT NOT NULL UNIQUE,
            is_open INTEGER NOT NULL CHECK (is_open IN (0, 1)),
            activated_at_utc TEXT NOT NULL,
            authority_expires_at_utc TEXT NOT NULL,
            activation_json TEXT NOT NULL,
            activation_sha256 TEXT NOT NULL CHECK (length(activation_sha256) = 64)
        ) STRICT;

        CREATE INDEX IF NOT EXISTS ix_provisional_shift_register_proofs_v1
        ON hybrid_edge_full_offline_provisional_shift_activations_v1 (
            business_id, node_id, local_device_id,
            register_stable_sync_id)
        WHERE is_open = 1;

        CREATE TABLE IF NOT EXISTS hybrid_edge_full_offline_register_open_consumptions_v1 (
            authority_id TEXT NOT NULL PRIMARY KEY,
            payload_sha256 TEXT NOT NULL CHECK (length(payload_sha256) = 64),
            operation_id TEXT NOT NULL UNIQUE,
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            local_device_id TEXT NOT NULL CHECK (length(local_device_id) BETWEEN 1 AND 128),
            user_id TEXT NOT NULL,
            admission_scope_json TEXT NOT NULL,
            consumed_at_utc TEXT NOT NULL
        ) STRICT;
        """;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// the scope on insert and deserialize it in ReadConsumptionAsync, so the stored JSON
    /// round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions ScopeJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each call opens and disposes its own connection from this service; no connection is kept
    /// between calls.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;

    public HybridEdgeFullOfflineRegisterOpenActivationStoreV1(LocalNodeDatabaseService database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so repeated calls are harmless. A null transaction runs
    /// outside any transaction, while the side effect passes the journal's transaction so that
    /// schema creation joins it.
    /// </summary>
    internal static async Task EnsureSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SchemaSql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The journal side effect of an accepted register Open: it consumes the authority for this
    /// operation and records the provisional shift activation, in the command's own transaction.
    /// </summary>
    internal IHybridEdgeCommandJournalV2TransactionalSideEffect CreateOpenSideEffect(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        string deterministicResultSha256,
        DateTimeOffset observedAtUtc)
    {
        // observedAtUtc is not checked here; ApplyAsync checks it against the authority's lifetime
        // when the journal runs the side effect.
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentException.ThrowIfNullOrWhiteSpace(deterministicResultSha256);
        // The returned object only captures its arguments; nothing touches the database until the
        // journal calls ApplyAsync.
        return new OpenSideEffect(authority, deterministicResultSha256, observedAtUtc);
    }

    /// <summary>
    /// The newest activation of this principal that is open and current at the trusted time, or
    /// null.
    /// </summary>
    internal async Task<FullOfflineProvisionalShiftActivationV1?> LoadCurrentForPrincipalAsync(
        HybridEdgeFullOfflineProvisionalShiftPrincipalScopeV1 principal,
        DateTimeOffset trustedNowUtc,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(principal);
        // OpenAsync has already run EnsureSchemaAsync, so on a fresh database this query finds
        // empty tables instead of failing.
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Timestamps are stored in round-trip "O" form at a UTC offset, which has a fixed width,
        // so sorting the text is chronological and the newest activation comes first; ties fall
        // back to authority_id.
        command.CommandText = """
            SELECT activation_json, activation_sha256
            FROM hybrid_edge_full_offline_provisional_shift_activations_v1
            WHERE business_id = $businessId AND node_id = $nodeId
              AND local_device_id = $localDeviceId AND user_id = $userId AND is_open = 1
            ORDER BY activated_at_utc DESC, authority_id;
            """;
        command.Parameters.AddWithValue("$businessId", principal.BusinessId);
        command.Parameters.AddWithValue("$nodeId", principal.NodeId);
        command.Parameters.AddWithValue("$localDeviceId", principal.LocalDeviceId);
        // Guids are written and compared in "D" form everywhere in this store, so the text
        // equality in the WHERE clause matches.
        command.Parameters.AddWithValue("$userId", principal.UserId.ToString("D"));
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Rows are walked in order and the first one that passes every check is returned, so an
        // older activation is chosen only when each newer row fails a check.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A row whose JSON no longer matches its stored digest throws InvalidDataException.
            // Nothing here catches it, so the whole lookup fails rather than skipping that row.
            var activation = ParseActivation(reader.GetString(0), reader.GetString(1));
            // The window is half-open. For example, with an activation at 10:00 and expiry at
            // 18:00, a trusted time of 17:59 matches and 18:00 does not. IsOpen is read again from
            // the hashed JSON, so the indexed is_open column alone does not decide the result.
            if (activation.IsOpen &&
                activation.ActivatedAtUtc <= trustedNowUtc &&
                trustedNowUtc < activation.AuthorityExpiresAtUtc &&
                MatchesPrincipal(activation, principal))
            {
                return activation;
            }
        }

        // Returns null when there are no rows, or when every row fails the window or principal
        // checks.
        return null;
    }

    /// <summary>
    /// An authority id is single use: once any Open consumed it, it counts as consumed whatever
    /// payload it is offered with again.
    /// </summary>
    internal async Task<bool> IsAuthorityConsumedAsync(
        Guid authorityId,
        string payloadSha256,
        CancellationToken cancellationToken)
    {
        // Only the authority id takes part in the query; the payload digest is checked just for
        // being non-blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadSha256);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM hybrid_edge_full_offline_register_open_consumptions_v1
                WHERE authority_id = $authorityId);
            """;
        command.Parameters.AddWithValue("$authorityId", authorityId.ToString("D"));
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SELECT EXISTS yields the integer 0 or 1, so any nonzero value means a consumption row
        // already holds this authority id.
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// The authority this operation already consumed for the same principal, or null.
    /// </summary>
    internal async Task<HybridEdgeConsumedRegisterOpenAuthorityV1?> FindConsumedAuthorityForOperationAsync(
        HybridEdgeFullOfflineRegisterOpenAuthorityExpectationV1 expectation,
        string operationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectation);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationId);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // operation_id is UNIQUE in the consumptions table, so at most one row is found. A row
        // whose business, user, node or device differs from the expectation returns null instead
        // of throwing.
        return await ReadConsumptionAsync(connection, null, operationId, cancellationToken)
                .ConfigureAwait(false) is { } consumed &&
            consumed.AdmissionScope.BusinessId == expectation.BusinessId &&
            consumed.AdmissionScope.UserId == expectation.UserId &&
            string.Equals(consumed.AdmissionScope.NodeId, expectation.NodeId, StringComparison.Ordinal) &&
            string.Equals(consumed.AdmissionScope.LocalDeviceId, expectation.LocalDeviceId, StringComparison.Ordinal)
            ? consumed
            : null;
    }

    /// <summary>
    /// A conditional permit may open its register only once every earlier activation on that
    /// register (a lower reserved epoch) has a journaled Close. An unconditional authority has no
    /// baseline to wait for.
    /// </summary>
    internal async Task<bool> HasClosedConditionalBaselineAsync(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        // Only a conditional permit has a baseline to wait for, so any authority without one
        // passes at once.
        if (authority.ConditionalPermit is null) return true;
        // The same fallback is used in ApplyAsync, so the baseline is checked against the same
        // scope that the consumption will record.
        var scope = authority.ConditionalAdmissionScope ?? authority.Scope;
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // A lifecycle command with an expected version above zero is a Close; an Open always
        // starts from version zero.
        command.CommandText = """
            SELECT EXISTS (
                SELECT 1
                FROM hybrid_edge_full_offline_provisional_shift_activations_v1 AS activation
                WHERE activation.business_id = $businessId
                  AND activation.node_id = $nodeId
                  AND activation.local_device_id = $localDeviceId
                  AND activation.register_stable_sync_id = $registerStableSyncId
                  AND activation.is_open = 1
                  AND activation.reserved_register_epoch < $reservedRegisterEpoch
                  AND NOT EXISTS (
                      SELECT 1 FROM hybrid_edge_command_v2_journal AS journal
                      WHERE journal.business_id = activation.business_id
                        AND journal.node_id = activation.node_id
                        AND journal.command_type = 'cash-shift.lifecycle'
                        AND journal.aggregate_id = activation.cash_shift_stable_sync_id
                        AND journal.expected_aggregate_version > 0
                        AND journal.transport_state NOT IN ('rejected', 'dependency_rejected')));
            """;
        // The query finds an open activation on the same register with a lower epoch that has no
        // non-rejected Close in the journal. For example, an open epoch 3 with no Close blocks an
        // authority for epoch 4.
        command.Parameters.AddWithValue("$businessId", scope.BusinessId);
        command.Parameters.AddWithValue("$nodeId", scope.NodeId);
        command.Parameters.AddWithValue("$localDeviceId", scope.LocalDeviceId);
        // The register id is compared as "D" text, in the same form that ApplyAsync writes into
        // register_stable_sync_id.
        command.Parameters.AddWithValue("$registerStableSyncId", scope.RegisterStableSyncId.ToString("D"));
        command.Parameters.AddWithValue("$reservedRegisterEpoch", scope.ReservedRegisterEpoch);
        var openBaseline = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // EXISTS returns 1 when some earlier epoch is still unclosed, so the baseline counts as
        // closed only when the result is 0.
        return Convert.ToInt64(openBaseline, CultureInfo.InvariantCulture) == 0;
    }

    /// <summary>
    /// The caller owns the connection that is returned and must dispose it; every caller here does
    /// this with await using.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Schema creation runs on every open, so the read methods work even before any Open has
        // been journaled.
        try
        {
            await EnsureSchemaAsync(connection, null, cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            // If schema creation fails, the connection is disposed before the exception is
            // rethrown, so no open connection leaks to the caller.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Pass the journal transaction when this runs inside ApplyAsync, so the read sees rows written
    /// earlier in that same transaction; pass null for a standalone read.
    /// </summary>
    private static async Task<HybridEdgeConsumedRegisterOpenAuthorityV1?> ReadConsumptionAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string operationId,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT authority_id, payload_sha256, admission_scope_json
            FROM hybrid_edge_full_offline_register_open_consumptions_v1
            WHERE operation_id = $operationId;
            """;
        command.Parameters.AddWithValue("$operationId", operationId);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // No row means this operation has consumed nothing, and the method returns null.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
        // A stored JSON literal of null deserializes to null and is reported as invalid data
        // instead of yielding a consumption with no scope.
        var scope = JsonSerializer.Deserialize<FullOfflineRegisterOpenAuthorityScopeV1>(reader.GetString(2), ScopeJson)
            ?? throw new InvalidDataException("The consumed register-open scope is invalid.");
        // The authority id was written in "D" form, so ParseExact with "D" reads it back; any
        // other text throws FormatException.
        return new HybridEdgeConsumedRegisterOpenAuthorityV1(
            Guid.ParseExact(reader.GetString(0), "D"),
            reader.GetString(1),
            scope,
            operationId);
    }

    /// <summary>
    /// Parses the stored JSON and checks it against the stored digest. A mismatch throws
    /// InvalidDataException, and a parse failure propagates.
    /// </summary>
    private static FullOfflineProvisionalShiftActivationV1 ParseActivation(string json, string sha256)
    {
        // The UTF-8 copy is cleared in the finally block whether parsing succeeds or throws.
        var utf8 = Encoding.UTF8.GetBytes(json);
        try
        {
            var activation = FullOfflineProvisionalShiftActivationV1.Parse(utf8);
            // The digest the parsed activation computes must equal the stored hex string exactly,
            // compared ordinally and so case-sensitively.
            if (!string.Equals(activation.ComputeCanonicalSha256(), sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The provisional shift activation digest does not match.");
            }

            return activation;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>
    /// Every principal field must be equal, with ordinal string comparison. The profile tuple
    /// digest is compared in fixed time, and the length test first avoids building byte arrays for
    /// lengths that already differ.
    /// </summary>
    private static bool MatchesPrincipal(
        FullOfflineProvisionalShiftActivationV1 activation,
        HybridEdgeFullOfflineProvisionalShiftPrincipalScopeV1 principal) =>
        activation.BusinessId == principal.BusinessId &&
        activation.UserId == principal.UserId &&
        string.Equals(activation.NodeId, principal.NodeId, StringComparison.Ordinal) &&
        string.Equals(activation.LocalDeviceId, principal.LocalDeviceId, StringComparison.Ordinal) &&
        activation.CloudBridgeDeviceId == principal.CloudBridgeDeviceId &&
        activation.BridgeTokenId == principal.BridgeTokenId &&
        activation.ParentPrincipalLeaseId == principal.ParentPrincipalLeaseId &&
        activation.RoleVersion == principal.RoleVersion &&
        activation.DeviceSessionRevision == principal.DeviceSessionRevision &&
        activation.RuntimePolicyRevision == principal.RuntimePolicyRevision &&
        string.Equals(activation.FullOfflineProfileId, principal.FullOfflineProfileId, StringComparison.Ordinal) &&
        activation.FullOfflineProfileTupleSha256.Length == principal.FullOfflineProfileTupleSha256.Length &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(activation.FullOfflineProfileTupleSha256),
            Encoding.ASCII.GetBytes(principal.FullOfflineProfileTupleSha256));

    /// <summary>
    /// Produces the fixed-width "O" text at a zero offset that makes activated_at_utc sort
    /// chronologically in LoadCurrentForPrincipalAsync.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Applied inside the accepted Open's journal transaction; an exact duplicate only proves the
    /// earlier consumption is stored.
    /// </summary>
    private sealed class OpenSideEffect(
        HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 authority,
        string deterministicResultSha256,
        DateTimeOffset observedAtUtc) : IHybridEdgeCommandJournalV2TransactionalSideEffect
    {
        /// <summary>
        /// Runs in a fixed order: check the binding, ensure the schema, look for an earlier
        /// consumption, insert the consumption, then insert the activation. All of it uses the
        /// supplied transaction, so both rows commit together with the journal entry.
        /// </summary>
        public async ValueTask ApplyAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeCommandJournalV2TransactionalWriteContext context,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(transaction);
            ArgumentNullException.ThrowIfNull(context);
            cancellationToken.ThrowIfCancellationRequested();
            // The journal's command carries the type, version, aggregate, user, node, device and
            // operation that the authority must match.
            var command = context.Command;
            // A conditional admission scope, when present, replaces the base scope for the binding
            // checks and for every column written below.
            var scope = authority.ConditionalAdmissionScope ?? authority.Scope;
            // The authority must belong to this exact Open: the same principal, a cash shift id in
            // "D" form and an observation inside the authority's lifetime.
            if (!ReferenceEquals(transaction.Connection, connection) ||
                command.CommandType != FullOfflineRegisterOpenAuthorityProfileV1.CommandType ||
                command.CommandContractVersion != FullOfflineRegisterOpenAuthorityProfileV1.CommandContractVersion ||
                command.ExpectedAggregateVersion is not 0 ||
                command.BusinessId != scope.BusinessId ||
                !string.Equals(command.NodeId, scope.NodeId, StringComparison.Ordinal) ||
                !string.Equals(command.DeviceId, scope.LocalDeviceId, StringComparison.Ordinal) ||
                !Guid.TryParseExact(command.UserId, "D", out var userId) ||
                userId != scope.UserId ||
                !Guid.TryParseExact(command.AggregateId, "D", out var cashShiftStableSyncId) ||
                cashShiftStableSyncId == Guid.Empty ||
                observedAtUtc < authority.IssuedAtUtc ||
                observedAtUtc >= authority.ExpiresAtUtc)
            {
                throw new InvalidDataException("The register-open authority is not bound to this Open.");
            }

            // Creating the schema inside the journal transaction ensures both tables exist before
            // the inserts, even if no read has opened the store yet.
            await EnsureSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The lookup is by operation id, so it finds what this same Open recorded earlier,
            // whichever authority that was.
            var existing = await ReadConsumptionAsync(connection, transaction, command.OperationId, cancellationToken)
                .ConfigureAwait(false);
            // There are three outcomes. An exact duplicate with a matching stored consumption
            // returns without writing anything. An existing row that names a different authority
            // or payload throws. A duplicate with no stored row also throws.
            if (existing is not null || context.IsExactDuplicate)
            {
                // A replay of the same Open finds its own consumption; anything else is a second
                // use of one operation.
                if (existing is null ||
                    existing.AuthorityId != authority.AuthorityId ||
                    !string.Equals(existing.PayloadSha256, authority.PayloadSha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The register-open authority consumption does not match.");
                }

                return;
            }

            // Reaching this point means the operation id is unused in this transaction, so a
            // constraint failure is expected from the authority id.
            await using (var consume = connection.CreateCommand())
            {
                consume.Transaction = transaction;
                consume.CommandText = """
                    INSERT INTO hybrid_edge_full_offline_register_open_consumptions_v1 (
                        authority_id, payload_sha256, operation_id, business_id, node_id,
                        local_device_id, user_id, admission_scope_json, consumed_at_utc)
                    VALUES (
                        $authorityId, $payloadSha256, $operationId, $businessId, $nodeId,
                        $localDeviceId, $userId, $scope, $consumedAtUtc);
                    """;
                // The authority id is stored in "D" form, which ReadConsumptionAsync later reads
                // back with Guid.ParseExact.
                consume.Parameters.AddWithValue("$authorityId", authority.AuthorityId.ToString("D"));
                consume.Parameters.AddWithValue("$payloadSha256", authority.PayloadSha256);
                consume.Parameters.AddWithValue("$operationId", command.OperationId);
                consume.Parameters.AddWithValue("$businessId", scope.BusinessId);
                consume.Parameters.AddWithValue("$nodeId", scope.NodeId);
                consume.Parameters.AddWithValue("$localDeviceId", scope.LocalDeviceId);
                consume.Parameters.AddWithValue("$userId", scope.UserId.ToString("D"));
                // The scope is saved whole as JSON so that FindConsumedAuthorityForOperationAsync
                // can compare business, user, node and device without extra columns.
                consume.Parameters.AddWithValue("$scope", JsonSerializer.Serialize(scope, ScopeJson));
                // The consumption time is the observation instant, already checked to lie inside
                // the authority's lifetime.
                consume.Parameters.AddWithValue("$consumedAtUtc", FormatTimestamp(observedAtUtc));
                // Code 19 is SQLite's constraint result, and it is turned into
                // InvalidDataException so the journal write fails as a whole.
                try
                {
                    await consume.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
                {
                    // The primary key refuses an authority that another Open already consumed.
                    throw new InvalidDataException("The register-open authority was already consumed.", exception);
                }
            }

            // A new activation always starts open at cash shift version 1, is activated at the
            // observation instant and expires with the authority. The same values fill the indexed
            // columns below.
            var activation = new FullOfflineProvisionalShiftActivationV1(
                authority.AuthorityId,
                authority.PayloadSha256,
                scope.BusinessId,
                scope.UserId,
                scope.NodeId,
                scope.LocalDeviceId,
                scope.CloudBridgeDeviceId,
                scope.BridgeTokenId,
                scope.ParentPrincipalLeaseId,
                scope.RoleVersion,
                scope.SourceLifecycleLeaseId,
                scope.DeviceSessionRevision,
                scope.RuntimePolicyRevision,
                scope.FullOfflineProfileId,
                scope.FullOfflineProfileTupleSha256,
                scope.RegisterStableSyncId,
                scope.ReservedRegisterEpoch,
                cashShiftStableSyncId,
                cashShiftVersion: 1,
                isOpen: true,
                context.ReceiptId,
                deterministicResultSha256,
                observedAtUtc,
                authority.ExpiresAtUtc);
            // Both the stored JSON text and its digest come from these same bytes, so
            // ParseActivation can later recompute the digest and compare it with what is stored.
            var json = activation.GetCanonicalJsonUtf8();
            // The finally block clears the canonical bytes even when the insert throws.
            try
            {
                await using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
                    INSERT INTO hybrid_edge_full_offline_provisional_shift_activations_v1 (
                        authority_id, business_id, node_id, local_device_id, user_id,
                        register_stable_sync_id, reserved_register_epoch, cash_shift_stable_sync_id,
                        source_operation_id, is_open, activated_at_utc, authority_expires_at_utc,
                        activation_json, activation_sha256)
                    VALUES (
                        $authorityId, $businessId, $nodeId, $localDeviceId, $userId,
                        $registerStableSyncId, $reservedRegisterEpoch, $cashShiftStableSyncId,
                        $operationId, 1, $activatedAtUtc, $expiresAtUtc,
                        $json, $sha256);
                    """;
                // Every Guid column is written in "D" form to match the parameters used by the
                // lookup and baseline queries.
                insert.Parameters.AddWithValue("$authorityId", activation.AuthorityId.ToString("D"));
                insert.Parameters.AddWithValue("$businessId", activation.BusinessId);
                insert.Parameters.AddWithValue("$nodeId", activation.NodeId);
                insert.Parameters.AddWithValue("$localDeviceId", activation.LocalDeviceId);
                insert.Parameters.AddWithValue("$userId", activation.UserId.ToString("D"));
                insert.Parameters.AddWithValue("$registerStableSyncId", activation.RegisterStableSyncId.ToString("D"));
                insert.Parameters.AddWithValue("$reservedRegisterEpoch", activation.ReservedRegisterEpoch);
                insert.Parameters.AddWithValue("$cashShiftStableSyncId", activation.CashShiftStableSyncId.ToString("D"));
                insert.Parameters.AddWithValue("$operationId", command.OperationId);
                insert.Parameters.AddWithValue("$activatedAtUtc", FormatTimestamp(activation.ActivatedAtUtc));
                insert.Parameters.AddWithValue("$expiresAtUtc", FormatTimestamp(activation.AuthorityExpiresAtUtc));
                // The stored text is the canonical UTF-8 decoded once, so reading it back and
                // re-encoding it yields the same bytes that were hashed.
                insert.Parameters.AddWithValue("$json", Encoding.UTF8.GetString(json));
                // The hex digest fills the 64-character activation_sha256 column, whose CHECK
                // constraint requires exactly that length.
                insert.Parameters.AddWithValue("$sha256", CanonicalJsonV1.ComputeSha256Hex(json));
                await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Clears the canonical JSON bytes once they have been written, whether the insert
                // succeeded or threw.
                CryptographicOperations.ZeroMemory(json);
            }
        }
    }
}
