/*
 * Appends and reads audit receipts for discarding a legacy operation store, all kept in one SQLite
 * table reached through the identity database service. Receipts form a chain. A challenge receipt
 * comes first, an authorization receipt names it as parent, and the discarded and completion
 * receipts name the authorization as parent and copy its evidence, actor and hashes. Every insert
 * first builds the receipt through CreateReceipt, which validates the bindings and mints a random
 * id, then writes it through InsertAsync, which requires exactly one affected row. Every read goes
 * through ReadSingleAsync with a fixed predicate and one bound value; it returns null on no match
 * and throws on more than one. Each call opens and disposes its own connection, and the class
 * holds no state besides the table name.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeLegacyOperationDiscardAuditStore
{
    /// <summary>
    /// ReadSingleAsync interpolates this name into its SELECT, but the INSERT text and the NOT
    /// EXISTS subquery spell the same name out literally, so all three must change together.
    /// </summary>
    internal const string TableName = "hybrid_edge_legacy_operation_discard_receipts_v1";

    /// <summary>
    /// Starts a chain: the receipt has no parent and no request hash, its outcome is "issued", and
    /// it is the only kind in this class written with an expiry time.
    /// </summary>
    internal static async Task<HybridEdgeLegacyOperationDiscardAuditReceipt> InsertChallengeAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        HybridEdgeLegacyOperationDiscardActor actor,
        string cutoverOperationId,
        string challengeSha256,
        string scopeSha256,
        DateTimeOffset recordedAtUtc,
        DateTimeOffset expiresAtUtc,
        CancellationToken cancellationToken)
    {
        var receipt = CreateReceipt(
            receiptKind: "challenge",
            parentReceiptId: null,
            cutoverOperationId: cutoverOperationId,
            evidence: evidence,
            challengeSha256: challengeSha256,
            requestSha256: null,
            scopeSha256: scopeSha256,
            actor: actor,
            explicitDisposition: null,
            freshSchemaFingerprintSha256: null,
            lifecycleStatus: null,
            outcome: "issued",
            recordedAtUtc: recordedAtUtc,
            expiresAtUtc: expiresAtUtc);
        // CreateReceipt takes a disposition but does not place it on the receipt, so the
        // explicit_disposition column gets its value only from this argument; here it is null and
        // the column is written as SQL NULL.
        await InsertAsync(identityDatabase, receipt, explicitDisposition: null, cancellationToken)
            .ConfigureAwait(false);
        return receipt;
    }

    /// <summary>
    /// Records the accepted discard and links it to the challenge receipt by parent id. Because
    /// requestSha256 is non-null here, validation requires it to be 64 lowercase hex characters.
    /// ReadAuthorizationByRequestAsync later finds this row by that hash.
    /// </summary>
    internal static async Task<HybridEdgeLegacyOperationDiscardAuditReceipt> InsertAuthorizationAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        string challengeReceiptId,
        string cutoverOperationId,
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        HybridEdgeLegacyOperationDiscardActor actor,
        string challengeSha256,
        string requestSha256,
        string scopeSha256,
        DateTimeOffset recordedAtUtc,
        CancellationToken cancellationToken)
    {
        // Unlike a challenge, an authorization gets no expiry, so its expires_at_utc column is
        // NULL.
        var receipt = CreateReceipt(
            receiptKind: "authorization",
            parentReceiptId: challengeReceiptId,
            cutoverOperationId: cutoverOperationId,
            evidence: evidence,
            challengeSha256: challengeSha256,
            requestSha256: requestSha256,
            scopeSha256: scopeSha256,
            actor: actor,
            explicitDisposition: "discard accepted",
            freshSchemaFingerprintSha256: null,
            lifecycleStatus: null,
            outcome: "authorized",
            recordedAtUtc: recordedAtUtc,
            expiresAtUtc: null);
        await InsertAsync(identityDatabase, receipt, explicitDisposition: "discard accepted", cancellationToken)
            .ConfigureAwait(false);
        return receipt;
    }

    /// <summary>
    /// Records that the legacy artifacts are gone, copying every binding from the authorization so
    /// the row carries the same evidence, actor and hashes as its parent.
    /// </summary>
    internal static async Task<HybridEdgeLegacyOperationDiscardAuditReceipt>
        InsertArtifactsDiscardedAsync(
            LocalNodeIdentityDatabaseService identityDatabase,
            HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
            DateTimeOffset recordedAtUtc,
            CancellationToken cancellationToken)
    {
        var receipt = CreateReceipt(
            receiptKind: "discarded",
            parentReceiptId: authorization.ReceiptId,
            cutoverOperationId: authorization.CutoverOperationId,
            evidence: authorization.Evidence,
            challengeSha256: authorization.ChallengeSha256,
            requestSha256: authorization.RequestSha256
                ?? throw new InvalidDataException("The discard authorization request binding is unavailable."),
            scopeSha256: authorization.ScopeSha256,
            actor: authorization.Actor,
            explicitDisposition: "discard accepted",
            freshSchemaFingerprintSha256: null,
            lifecycleStatus: "artifacts_absent",
            outcome: "discarded",
            recordedAtUtc: recordedAtUtc,
            expiresAtUtc: null);
        await InsertAsync(identityDatabase, receipt, explicitDisposition: "discard accepted", cancellationToken)
            .ConfigureAwait(false);
        return receipt;
    }

    /// <summary>
    /// Closes the chain for an authorization. The fresh schema fingerprint is stored as given,
    /// because ValidateReceiptInput checks only the challenge, scope, request and permissions
    /// hashes. Once this row exists, ReadIncompleteAuthorizationAsync no longer returns the parent
    /// authorization.
    /// </summary>
    internal static async Task<HybridEdgeLegacyOperationDiscardAuditReceipt> InsertCompletionAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        HybridEdgeLegacyOperationDiscardAuditReceipt authorization,
        string freshSchemaFingerprintSha256,
        DateTimeOffset recordedAtUtc,
        CancellationToken cancellationToken)
    {
        var receipt = CreateReceipt(
            receiptKind: "completion",
            parentReceiptId: authorization.ReceiptId,
            cutoverOperationId: authorization.CutoverOperationId,
            evidence: authorization.Evidence,
            challengeSha256: authorization.ChallengeSha256,
            requestSha256: authorization.RequestSha256
                ?? throw new InvalidDataException("The discard authorization request binding is unavailable."),
            scopeSha256: authorization.ScopeSha256,
            actor: authorization.Actor,
            explicitDisposition: "discard accepted",
            freshSchemaFingerprintSha256: freshSchemaFingerprintSha256,
            lifecycleStatus: "bootstrap_ready",
            outcome: "completed",
            recordedAtUtc: recordedAtUtc,
            expiresAtUtc: null);
        await InsertAsync(identityDatabase, receipt, explicitDisposition: "discard accepted", cancellationToken)
            .ConfigureAwait(false);
        return receipt;
    }

    /// <summary>
    /// Looks up any kind of receipt by its generated id; null when the id is unknown.
    /// </summary>
    internal static Task<HybridEdgeLegacyOperationDiscardAuditReceipt?> ReadByIdAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        string receiptId,
        CancellationToken cancellationToken)
        => ReadSingleAsync(
            identityDatabase,
            "receipt_id = $value",
            receiptId,
            cancellationToken);

    /// <summary>
    /// Only authorization rows match, so a completion or discarded row that carries the same
    /// request hash is not returned. Two authorizations with one request hash throw as ambiguous.
    /// </summary>
    internal static Task<HybridEdgeLegacyOperationDiscardAuditReceipt?>
        ReadAuthorizationByRequestAsync(
            LocalNodeIdentityDatabaseService identityDatabase,
            string requestSha256,
            CancellationToken cancellationToken)
        => ReadSingleAsync(
            identityDatabase,
            "receipt_kind = 'authorization' AND request_sha256 = $value",
            requestSha256,
            cancellationToken);

    /// <summary>
    /// Finds the discarded child of an authorization; null means that step has not been recorded.
    /// </summary>
    internal static Task<HybridEdgeLegacyOperationDiscardAuditReceipt?>
        ReadArtifactsDiscardedByAuthorizationAsync(
            LocalNodeIdentityDatabaseService identityDatabase,
            string authorizationReceiptId,
            CancellationToken cancellationToken)
        => ReadSingleAsync(
            identityDatabase,
            "receipt_kind = 'discarded' AND parent_receipt_id = $value",
            authorizationReceiptId,
            cancellationToken);

    /// <summary>
    /// Finds the completion child of an authorization; null means the discard is not yet finished.
    /// </summary>
    internal static Task<HybridEdgeLegacyOperationDiscardAuditReceipt?>
        ReadCompletionByAuthorizationAsync(
            LocalNodeIdentityDatabaseService identityDatabase,
            string authorizationReceiptId,
            CancellationToken cancellationToken)
        => ReadSingleAsync(
            identityDatabase,
            "receipt_kind = 'completion' AND parent_receipt_id = $value",
            authorizationReceiptId,
            cancellationToken);

    /// <summary>
    /// Returns the authorization for a store identity that has no completion child. A discarded
    /// child does not count as finished. Inside the subquery, the unaliased table name refers to
    /// the outer row, because the inner table is aliased as completion. Two unfinished
    /// authorizations for one store throw as ambiguous.
    /// </summary>
    internal static Task<HybridEdgeLegacyOperationDiscardAuditReceipt?>
        ReadIncompleteAuthorizationAsync(
            LocalNodeIdentityDatabaseService identityDatabase,
            string operationStoreIdentitySha256,
            CancellationToken cancellationToken)
        => ReadSingleAsync(
            identityDatabase,
            """
            receipt_kind = 'authorization'
            AND operation_store_identity_sha256 = $value
            AND NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_legacy_operation_discard_receipts_v1 AS completion
                WHERE completion.receipt_kind = 'completion'
                  AND completion.parent_receipt_id = hybrid_edge_legacy_operation_discard_receipts_v1.receipt_id)
            """,
            operationStoreIdentitySha256,
            cancellationToken);

    /// <summary>
    /// Validates the bindings, then builds the receipt with a new id. The parent id, fresh
    /// fingerprint and lifecycle status pass through unchecked, and the disposition is not carried
    /// on the receipt at all.
    /// </summary>
    private static HybridEdgeLegacyOperationDiscardAuditReceipt CreateReceipt(
        string receiptKind,
        string? parentReceiptId,
        string cutoverOperationId,
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        string challengeSha256,
        string? requestSha256,
        string scopeSha256,
        HybridEdgeLegacyOperationDiscardActor actor,
        string? explicitDisposition,
        string? freshSchemaFingerprintSha256,
        string? lifecycleStatus,
        string outcome,
        DateTimeOffset recordedAtUtc,
        DateTimeOffset? expiresAtUtc)
    {
        ValidateReceiptInput(
            receiptKind,
            cutoverOperationId,
            evidence,
            challengeSha256,
            requestSha256,
            scopeSha256,
            actor,
            recordedAtUtc,
            expiresAtUtc);
        // The id is new on every call, so two calls with the same inputs produce two distinct
        // receipts. Validation has already required a zero offset, so ToUniversalTime keeps each
        // timestamp unchanged.
        return new HybridEdgeLegacyOperationDiscardAuditReceipt(
            CreateReceiptId(),
            receiptKind,
            parentReceiptId,
            cutoverOperationId,
            evidence,
            challengeSha256,
            requestSha256,
            scopeSha256,
            actor,
            freshSchemaFingerprintSha256,
            lifecycleStatus,
            outcome,
            recordedAtUtc.ToUniversalTime(),
            expiresAtUtc?.ToUniversalTime());
    }

    /// <summary>
    /// Writes one receipt row on its own connection, which is disposed when the method returns.
    /// Each VALUES parameter name must match a name added in AddReceiptParameters, otherwise the
    /// command fails when it executes.
    /// </summary>
    private static async Task InsertAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        HybridEdgeLegacyOperationDiscardAuditReceipt receipt,
        string? explicitDisposition,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identityDatabase);
        await using var connection = await identityDatabase.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The column list includes explicit_disposition, which the SELECT in ReadSingleAsync
        // leaves out, so column positions differ between writing and reading.
        command.CommandText = """
            INSERT INTO hybrid_edge_legacy_operation_discard_receipts_v1 (
                receipt_id,
                receipt_kind,
                parent_receipt_id,
                cutover_operation_id,
                business_id,
                node_id,
                operation_store_identity_sha256,
                legacy_database_path_sha256,
                legacy_file_identity_sha256,
                legacy_schema_fingerprint_sha256,
                legacy_evidence_sha256,
                legacy_sync_count,
                legacy_command_count,
                current_command_count,
                print_count,
                conflict_count,
                quarantine_count,
                challenge_sha256,
                request_sha256,
                scope_sha256,
                operator_device_id,
                operator_user_id,
                operator_role_version,
                operator_permissions_sha256,
                operator_lease_issued_at_utc,
                operator_lease_expires_at_utc,
                explicit_disposition,
                fresh_schema_fingerprint_sha256,
                lifecycle_status,
                outcome,
                recorded_at_utc,
                expires_at_utc)
            VALUES (
                $receiptId,
                $receiptKind,
                $parentReceiptId,
                $cutoverOperationId,
                $businessId,
                $nodeId,
                $operationStoreIdentity,
                $legacyDatabasePath,
                $legacyFileIdentity,
                $legacySchemaFingerprint,
                $legacyEvidence,
                $legacySyncCount,
                $legacyCommandCount,
                $currentCommandCount,
                $printCount,
                $conflictCount,
                $quarantineCount,
                $challengeSha256,
                $requestSha256,
                $scopeSha256,
                $operatorDeviceId,
                $operatorUserId,
                $operatorRoleVersion,
                $operatorPermissionsSha256,
                $operatorLeaseIssuedAtUtc,
                $operatorLeaseExpiresAtUtc,
                $explicitDisposition,
                $freshSchemaFingerprint,
                $lifecycleStatus,
                $outcome,
                $recordedAtUtc,
                $expiresAtUtc);
            """;
        AddReceiptParameters(command, receipt, explicitDisposition);
        // ExecuteNonQueryAsync returns the affected row count. Any count other than one is
        // reported as a failed append instead of being ignored.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            throw new InvalidDataException(
                "The legacy operation discard audit receipt was not appended exactly once.");
    }

    /// <summary>
    /// Only the value is bound as a parameter. The predicate is pasted into the SQL text, so each
    /// caller passes a fixed predicate that refers to $value. The method reads at most two rows:
    /// enough to return one receipt or to detect a duplicate.
    /// </summary>
    private static async Task<HybridEdgeLegacyOperationDiscardAuditReceipt?> ReadSingleAsync(
        LocalNodeIdentityDatabaseService identityDatabase,
        string predicate,
        string value,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identityDatabase);
        await using var connection = await identityDatabase.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = $"""
            SELECT
                receipt_id,
                receipt_kind,
                parent_receipt_id,
                cutover_operation_id,
                business_id,
                node_id,
                operation_store_identity_sha256,
                legacy_database_path_sha256,
                legacy_file_identity_sha256,
                legacy_schema_fingerprint_sha256,
                legacy_evidence_sha256,
                legacy_sync_count,
                legacy_command_count,
                current_command_count,
                print_count,
                conflict_count,
                quarantine_count,
                challenge_sha256,
                request_sha256,
                scope_sha256,
                operator_device_id,
                operator_user_id,
                operator_role_version,
                operator_permissions_sha256,
                operator_lease_issued_at_utc,
                operator_lease_expires_at_utc,
                fresh_schema_fingerprint_sha256,
                lifecycle_status,
                outcome,
                recorded_at_utc,
                expires_at_utc
            FROM {TableName}
            WHERE {predicate};
            """;
        // Each predicate uses $value exactly once, except the incomplete-authorization query,
        // whose correlated subquery needs no parameter.
        command.Parameters.AddWithValue("$value", value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // No matching row is a normal result and comes back as null, not as an error.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
        var receipt = ReadReceipt(reader);
        // A second row means the predicate matched more than one receipt, so the method throws
        // instead of picking one.
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            throw new InvalidDataException("The legacy operation discard audit receipt is ambiguous.");
        return receipt;
    }

    /// <summary>
    /// Maps a row by ordinal, so it depends on the exact column order of the SELECT in
    /// ReadSingleAsync; inserting a column there shifts every later index. Timestamps pass through
    /// ParseUtc, so a stored time that is not in round-trip UTC form fails the read.
    /// </summary>
    private static HybridEdgeLegacyOperationDiscardAuditReceipt ReadReceipt(SqliteDataReader reader)
    {
        // Ordinals 4 to 16 hold business id through quarantine count. The last argument is an
        // empty array because no list is stored in the table, so read-back evidence never carries
        // one.
        var evidence = new HybridEdgeLegacyOperationDiscardEvidence(
            reader.GetInt32(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetString(8),
            reader.GetString(9),
            reader.GetString(10),
            reader.GetInt32(11),
            reader.GetInt32(12),
            reader.GetInt32(13),
            reader.GetInt32(14),
            reader.GetInt32(15),
            reader.GetInt32(16),
            Array.Empty<string>());
        // The business and node ids are taken from the evidence because the table stores them only
        // once; ValidateReceiptInput required them to match when the row was written. Ordinals 20
        // to 25 are the operator columns.
        var actor = new HybridEdgeLegacyOperationDiscardActor(
            evidence.BusinessId,
            evidence.NodeId,
            reader.GetString(20),
            reader.GetString(21),
            reader.GetInt32(22),
            reader.GetString(23),
            ParseUtc(reader.GetString(24)),
            ParseUtc(reader.GetString(25)));
        // Ordinals 2, 18, 26, 27 and 30 are the nullable columns: parent and request are null on a
        // challenge, and the fingerprint, lifecycle status and expiry are null except on the kinds
        // that set them.
        return new HybridEdgeLegacyOperationDiscardAuditReceipt(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.GetString(3),
            evidence,
            reader.GetString(17),
            reader.IsDBNull(18) ? null : reader.GetString(18),
            reader.GetString(19),
            actor,
            reader.IsDBNull(26) ? null : reader.GetString(26),
            reader.IsDBNull(27) ? null : reader.GetString(27),
            reader.GetString(28),
            ParseUtc(reader.GetString(29)),
            reader.IsDBNull(30) ? null : ParseUtc(reader.GetString(30)));
    }

    /// <summary>
    /// Binds every receipt field to the parameter names in InsertAsync. Nullable values are cast to
    /// object and replaced with DBNull.Value so that the column receives SQL NULL.
    /// </summary>
    private static void AddReceiptParameters(
        SqliteCommand command,
        HybridEdgeLegacyOperationDiscardAuditReceipt receipt,
        string? explicitDisposition)
    {
        var evidence = receipt.Evidence;
        var actor = receipt.Actor;
        command.Parameters.AddWithValue("$receiptId", receipt.ReceiptId);
        command.Parameters.AddWithValue("$receiptKind", receipt.ReceiptKind);
        command.Parameters.AddWithValue("$parentReceiptId",
            (object?)receipt.ParentReceiptId ?? DBNull.Value);
        command.Parameters.AddWithValue("$cutoverOperationId", receipt.CutoverOperationId);
        command.Parameters.AddWithValue("$businessId", evidence.BusinessId);
        command.Parameters.AddWithValue("$nodeId", evidence.NodeId);
        command.Parameters.AddWithValue("$operationStoreIdentity",
            evidence.OperationStoreIdentitySha256);
        command.Parameters.AddWithValue("$legacyDatabasePath", evidence.LegacyDatabasePathSha256);
        command.Parameters.AddWithValue("$legacyFileIdentity", evidence.LegacyFileIdentitySha256);
        command.Parameters.AddWithValue("$legacySchemaFingerprint",
            evidence.LegacySchemaFingerprintSha256);
        command.Parameters.AddWithValue("$legacyEvidence", evidence.LegacyEvidenceSha256);
        command.Parameters.AddWithValue("$legacySyncCount", evidence.LegacySyncCount);
        command.Parameters.AddWithValue("$legacyCommandCount", evidence.LegacyCommandCount);
        command.Parameters.AddWithValue("$currentCommandCount", evidence.CurrentCommandCount);
        command.Parameters.AddWithValue("$printCount", evidence.PrintCount);
        command.Parameters.AddWithValue("$conflictCount", evidence.ConflictCount);
        command.Parameters.AddWithValue("$quarantineCount", evidence.QuarantineCount);
        command.Parameters.AddWithValue("$challengeSha256", receipt.ChallengeSha256);
        command.Parameters.AddWithValue("$requestSha256",
            (object?)receipt.RequestSha256 ?? DBNull.Value);
        command.Parameters.AddWithValue("$scopeSha256", receipt.ScopeSha256);
        command.Parameters.AddWithValue("$operatorDeviceId", actor.DeviceId);
        command.Parameters.AddWithValue("$operatorUserId", actor.UserId);
        command.Parameters.AddWithValue("$operatorRoleVersion", actor.RoleVersion);
        command.Parameters.AddWithValue("$operatorPermissionsSha256", actor.PermissionsSha256);
        // Lease times are written as round-trip "O" text in UTC, which ends in +00:00, so ParseUtc
        // accepts them when the row is read back.
        command.Parameters.AddWithValue(
            "$operatorLeaseIssuedAtUtc",
            actor.LeaseIssuedAtUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue(
            "$operatorLeaseExpiresAtUtc",
            actor.LeaseExpiresAtUtc.ToUniversalTime().ToString("O"));
        command.Parameters.AddWithValue("$explicitDisposition",
            (object?)explicitDisposition ?? DBNull.Value);
        command.Parameters.AddWithValue("$freshSchemaFingerprint",
            (object?)receipt.FreshSchemaFingerprintSha256 ?? DBNull.Value);
        command.Parameters.AddWithValue("$lifecycleStatus",
            (object?)receipt.LifecycleStatus ?? DBNull.Value);
        command.Parameters.AddWithValue("$outcome", receipt.Outcome);
        // The recorded time is also written as "O" text in UTC; ParseUtc parses it back with a
        // zero offset.
        command.Parameters.AddWithValue("$recordedAtUtc",
            receipt.RecordedAtUtc.ToUniversalTime().ToString("O"));
        // A missing expiry becomes NULL. The cast to object lets the string and DBNull share one
        // expression.
        command.Parameters.AddWithValue(
            "$expiresAtUtc",
            receipt.ExpiresAtUtc?.ToUniversalTime().ToString("O") ?? (object)DBNull.Value);
    }

    /// <summary>
    /// Checks every rule in one condition and throws one message for any failure, so the exception
    /// does not say which field was wrong. Only the challenge, scope, request and permissions
    /// hashes are checked here; the evidence hashes are not.
    /// </summary>
    private static void ValidateReceiptInput(
        string receiptKind,
        string cutoverOperationId,
        HybridEdgeLegacyOperationDiscardEvidence evidence,
        string challengeSha256,
        string? requestSha256,
        string scopeSha256,
        HybridEdgeLegacyOperationDiscardActor actor,
        DateTimeOffset recordedAtUtc,
        DateTimeOffset? expiresAtUtc)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(actor);
        // The kind must be one of four names, and the cutover id must be a non-empty GUID in
        // hyphenated "D" form, so braced or unhyphenated text fails. Because && binds tighter than
        // ||, the request-hash test is one alternative: a null request passes, and a non-null one
        // must be a valid hash.
        if (receiptKind is not ("challenge" or "authorization" or "discarded" or "completion")
            || !Guid.TryParseExact(cutoverOperationId, "D", out var validCutoverGuid)
            || validCutoverGuid == Guid.Empty
            || !IsSha256(challengeSha256)
            || !IsSha256(scopeSha256)
            || requestSha256 is not null && !IsSha256(requestSha256)
            || evidence.BusinessId != actor.BusinessId
            || !string.Equals(evidence.NodeId, actor.NodeId, StringComparison.Ordinal)
            || actor.RoleVersion <= 0
            || !IsSha256(actor.PermissionsSha256)
            || actor.LeaseIssuedAtUtc >= actor.LeaseExpiresAtUtc
            || recordedAtUtc.Offset != TimeSpan.Zero
            || expiresAtUtc is { Offset: { } offset } && offset != TimeSpan.Zero)
            throw new InvalidDataException(
                "The legacy operation discard audit receipt binding is invalid.");
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0 to 9 and a to f. A null value, an uppercase hex digit,
    /// or a 63-character string all return false.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(
            character => char.IsAsciiHexDigitLower(character));

    /// <summary>
    /// Sixteen random bytes become 32 hex digits, lowercased after ToHexString, behind the fixed
    /// prefix, giving a 38-character id.
    /// </summary>
    private static string CreateReceiptId()
    {
        Span<byte> bytes = stackalloc byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return "heodr_" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Requires the exact round-trip format and a zero offset. A stored value in any other format,
    /// or with a nonzero offset, throws InvalidDataException rather than being converted.
    /// </summary>
    private static DateTimeOffset ParseUtc(string value)
    {
        if (!DateTimeOffset.TryParseExact(
                value,
                "O",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed)
            || parsed.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException(
                "The legacy operation discard audit timestamp is invalid.");
        }
        return parsed;
    }
}
