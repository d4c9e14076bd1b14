/*
 * Gathers, from a pre-activation operation SQLite database, the evidence needed to decide whether
 * it may be discarded, and seals that evidence in one SHA-256 digest. ReadAsync opens a single
 * read transaction, runs an integrity check, fingerprints the schema and then counts rows in a
 * fixed set of tables through CountAsync. It adds three safety checks: tenant binding, in-flight
 * cloud exchanges and operation id form. A shared reason list runs through all these helpers;
 * CountAsync and AllOperationIdsAreCanonicalUuidsAsync add to it as a side effect when a needed
 * column is missing. Every digest is built by ComputeFieldsSha256 from length-prefixed fields that
 * lead with a domain tag and a version.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads what a pre-activation operation database holds before it may be discarded: counts of the
/// rows that would be lost, the schema it carries and the reasons that forbid discarding it. It
/// only reads; a table the database does not have counts as empty.
/// </summary>
internal static class HybridEdgeLegacyOperationDiscardEvidenceReader
{
    /// <summary>
    /// Reason codes are fed into the evidence digest in the order they are first added, so changing
    /// any of these strings changes evidenceSha256 for the same database.
    /// </summary>
    internal const string TenantBindingMismatchReason = "discard_tenant_binding_mismatch";
    internal const string InFlightCloudExchangeReason = "discard_inflight_cloud_exchange_present";
    internal const string OperationIdentityNotCurrentReason = "discard_operation_identity_not_current";
    internal const string LegacySchemaUnrecognizedReason = "discard_legacy_schema_unrecognized";
    internal const string DatabaseIntegrityReason = "discard_database_integrity_failed";

    /// <summary>
    /// These names are placed inside double quotes in the SQL that CountAsync and the operation id
    /// check build, so each must stay a literal free of quote characters.
    /// </summary>
    private const string JournalTable = "hybrid_edge_command_v2_journal";
    private const string DispatchClaimTable = "hybrid_edge_command_v2_dispatch_claims";
    private const string LegacySyncOutboxTable = "sync_outbox";
    private const string LegacySyncQuarantineTable = "hybrid_edge_legacy_sync_quarantine_v1";
    private const string LegacyCommandJournalTable = "hybrid_edge_command_journal";
    private const string LegacyLocalCommandsTable = "local_commands";
    private const string PrintJobTable = "hybrid_edge_local_operation_bound_print_jobs_v1";
    private const string LegacyConflictTable = "conflict_records";
    private const string ConflictRepairTable = "hybrid_edge_command_v2_conflict_repairs_v1";
    private const string LocalNodesTable = "local_nodes";

    /// <summary>
    /// Hashes the pinned file identity with a domain tag, so the stored value names one file
    /// instance without exposing its raw volume serial or file id.
    /// </summary>
    internal static string ComputeFileIdentitySha256(LocalNodeSecureFileIdentity identity)
    {
        // An invalid identity throws rather than hashing, so no digest is ever produced for an
        // unpinned file.
        if (!identity.IsValid)
        {
            throw new InvalidDataException("The legacy operation database file identity is invalid.");
        }

        // The volume serial is formatted with the invariant culture so the same number always
        // yields the same text, and therefore the same digest, on any machine.
        return ComputeFieldsSha256(
            "hybrid-edge-legacy-operation-file-identity",
            "1",
            identity.VolumeSerialNumber.ToString(CultureInfo.InvariantCulture),
            identity.FileId128);
    }

    /// <summary>
    /// Reads the evidence inside one deferred transaction, so every count comes from the same
    /// snapshot. The transaction only reads and is rolled back.
    /// </summary>
    internal static async Task<HybridEdgeLegacyOperationDiscardEvidence> ReadAsync(
        SqliteConnection connection,
        int businessId,
        string nodeId,
        string operationStoreIdentitySha256,
        string databasePath,
        string fileIdentitySha256,
        CancellationToken cancellationToken)
    {
        // All arguments are checked before a transaction is opened, so bad input throws without
        // touching the database.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationStoreIdentitySha256);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileIdentitySha256);
        // Zero or a negative id is refused because businessId is later bound as $businessId in the
        // tenant filters.
        if (businessId <= 0)
        {
            throw new InvalidDataException("The legacy operation discard business is invalid.");
        }

        // One list collects the reasons from every check; AddReason keeps each code at most once,
        // and insertion order fixes both the returned order and the digest.
        var unsafeReasons = new List<string>();
        // A deferred transaction takes no lock until its first statement. The quick_check below
        // therefore starts the read snapshot that all later counts share.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // A failed check is recorded, not thrown, so the counts and fingerprint are still
            // gathered for a damaged file.
            if (!await IsIntegrityOkAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
            {
                AddReason(unsafeReasons, DatabaseIntegrityReason);
            }

            string schemaFingerprint = await ComputeSchemaFingerprintAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            int legacySyncCount = await CountAsync(
                    connection, transaction, LegacySyncOutboxTable, null, unsafeReasons, cancellationToken)
                .ConfigureAwait(false);
            // Missing tables add 0, so a journal of 3 rows with no local_commands table gives 3.
            // checked makes an overflowing sum throw OverflowException instead of wrapping
            // negative.
            int legacyCommandCount = checked(
                await CountAsync(
                        connection, transaction, LegacyCommandJournalTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false)
                + await CountAsync(
                        connection, transaction, LegacyLocalCommandsTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false));
            int currentCommandCount = await CountAsync(
                    connection, transaction, JournalTable, null, unsafeReasons, cancellationToken)
                .ConfigureAwait(false);
            int printCount = await CountAsync(
                    connection, transaction, PrintJobTable, null, unsafeReasons, cancellationToken)
                .ConfigureAwait(false);
            int conflictCount = checked(
                await CountAsync(
                        connection, transaction, LegacyConflictTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false)
                + await CountAsync(
                        connection, transaction, ConflictRepairTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false));
            // Quarantined journal rows and every legacy quarantine row are summed. A journal
            // without transport_state contributes 0 and marks the schema as unrecognized.
            int quarantineCount = checked(
                await CountAsync(
                        connection,
                        transaction,
                        JournalTable,
                        new Predicate("transport_state", "transport_state = 'quarantined'"),
                        unsafeReasons,
                        cancellationToken)
                    .ConfigureAwait(false)
                + await CountAsync(
                        connection, transaction, LegacySyncQuarantineTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false));

            // A row that belongs to another business or node is not this node's attempt to throw
            // away.
            if (await CountAsync(
                        connection,
                        transaction,
                        LocalNodesTable,
                        new Predicate(
                            "business_id",
                            "(business_id IS NOT NULL AND business_id <> $businessId) OR node_id <> $nodeId",
                            "node_id"),
                        unsafeReasons,
                        cancellationToken,
                        businessId,
                        nodeId)
                    .ConfigureAwait(false) != 0
                || await CountAsync(
                        connection,
                        transaction,
                        JournalTable,
                        new Predicate("business_id", "business_id <> $businessId OR node_id <> $nodeId", "node_id"),
                        unsafeReasons,
                        cancellationToken,
                        businessId,
                        nodeId)
                    .ConfigureAwait(false) != 0)
            {
                // The || short-circuits, so once local_nodes mismatches, the journal query never
                // runs and cannot add its own schema reason. Rows whose business_id or node_id is
                // NULL make SQL <> yield NULL, so they are not counted.
                AddReason(unsafeReasons, TenantBindingMismatchReason);
            }

            // A command the cloud may be applying right now has an unknown outcome; discarding it
            // would lose the only local record of that exchange.
            if (await CountAsync(
                        connection,
                        transaction,
                        JournalTable,
                        new Predicate("transport_state", "transport_state IN ('dispatching', 'ack_uncertain')"),
                        unsafeReasons,
                        cancellationToken)
                    .ConfigureAwait(false) != 0
                || await CountAsync(
                        connection, transaction, DispatchClaimTable, null, unsafeReasons, cancellationToken)
                    .ConfigureAwait(false) != 0
                || await CountAsync(
                        connection,
                        transaction,
                        LegacySyncOutboxTable,
                        new Predicate("status", "status = 'in_progress'"),
                        unsafeReasons,
                        cancellationToken)
                    .ConfigureAwait(false) != 0)
            {
                // Any one of the three sources is enough. Every dispatch-claim row counts whatever
                // its content; the later sources are skipped once an earlier one is non-zero.
                AddReason(unsafeReasons, InFlightCloudExchangeReason);
            }

            if (!await AllOperationIdsAreCanonicalUuidsAsync(
                    connection, transaction, unsafeReasons, cancellationToken)
                .ConfigureAwait(false))
            {
                // A journal holding any id outside the canonical lowercase UUID form marks the
                // store's operation identities as not current.
                AddReason(unsafeReasons, OperationIdentityNotCurrentReason);
            }

            // The path is made absolute, stripped of a trailing separator and upper-cased, so
            // "c:\data\ops.db" and "C:\Data\ops.db" hash the same. A relative path resolves
            // against the current directory.
            string legacyDatabasePathSha256 = ComputeFieldsSha256(
                "hybrid-edge-legacy-operation-database-path",
                "1",
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(databasePath)).ToUpperInvariant());
            // The digest covers the caller's identities, the path and file digests, the
            // fingerprint, all six counts and then the reasons. Any change in a count or in reason
            // order gives a different value.
            string evidenceSha256 = ComputeFieldsSha256(
                [
                    "hybrid-edge-legacy-operation-discard-evidence",
                    "1",
                    businessId.ToString(CultureInfo.InvariantCulture),
                    nodeId,
                    operationStoreIdentitySha256,
                    legacyDatabasePathSha256,
                    fileIdentitySha256,
                    schemaFingerprint,
                    legacySyncCount.ToString(CultureInfo.InvariantCulture),
                    legacyCommandCount.ToString(CultureInfo.InvariantCulture),
                    currentCommandCount.ToString(CultureInfo.InvariantCulture),
                    printCount.ToString(CultureInfo.InvariantCulture),
                    conflictCount.ToString(CultureInfo.InvariantCulture),
                    quarantineCount.ToString(CultureInfo.InvariantCulture),
                    .. unsafeReasons,
                ]);
            // The reasons are returned as a read-only wrapper around the list built above.
            return new HybridEdgeLegacyOperationDiscardEvidence(
                businessId,
                nodeId,
                operationStoreIdentitySha256,
                legacyDatabasePathSha256,
                fileIdentitySha256,
                schemaFingerprint,
                evidenceSha256,
                legacySyncCount,
                legacyCommandCount,
                currentCommandCount,
                printCount,
                conflictCount,
                quarantineCount,
                unsafeReasons.AsReadOnly());
        }
        finally
        {
            // Nothing was written; rolling back releases the read snapshot on every exit.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A count filter: the columns it needs and its SQL condition, taken only from the fixed
    /// values in this file.
    /// </summary>
    private sealed record Predicate(string Column, string Condition, string? SecondColumn = null);

    /// <summary>
    /// Ordinal comparison keeps the codes exact; the list holds at most five entries, so a linear
    /// Contains is enough.
    /// </summary>
    private static void AddReason(List<string> reasons, string reason)
    {
        if (!reasons.Contains(reason, StringComparer.Ordinal))
        {
            reasons.Add(reason);
        }
    }

    /// <summary>
    /// Counts rows of a fixed table. A missing table counts 0; a table without a column the filter
    /// needs is an unrecognized legacy schema and also counts 0.
    /// </summary>
    private static async Task<int> CountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        Predicate? predicate,
        List<string> unsafeReasons,
        CancellationToken cancellationToken,
        int? businessId = null,
        string? nodeId = null)
    {
        // A missing table counts 0 and adds no reason, matching a database that never had that
        // feature.
        if (!await TableExistsAsync(connection, transaction, table, cancellationToken).ConfigureAwait(false))
        {
            return 0;
        }

        if (predicate is not null)
        {
            // Columns are checked before querying so the SQL cannot fail with "no such column".
            // The first missing column records the schema reason and returns 0.
            string[] columns = predicate.SecondColumn is null
                ? new[] { predicate.Column }
                : new[] { predicate.Column, predicate.SecondColumn };
            foreach (string column in columns)
            {
                if (!await ColumnExistsAsync(connection, transaction, table, column, cancellationToken)
                        .ConfigureAwait(false))
                {
                    AddReason(unsafeReasons, LegacySchemaUnrecognizedReason);
                    return 0;
                }
            }
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table names and conditions come from the constants above, never from input.
        command.CommandText = predicate is null
            ? $"SELECT COUNT(*) FROM \"{table}\";"
            : $"SELECT COUNT(*) FROM \"{table}\" WHERE {predicate.Condition};";
        // Parameters are bound only when supplied; both tenant predicates reference $businessId
        // and $nodeId, so those callers pass both.
        if (businessId is not null)
        {
            command.Parameters.AddWithValue("$businessId", businessId.Value);
        }

        if (nodeId is not null)
        {
            command.Parameters.AddWithValue("$nodeId", nodeId);
        }

        // SQLite returns COUNT(*) as a 64-bit integer. The checked cast throws OverflowException
        // above int.MaxValue rather than truncating.
        return checked((int)Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns false at the first non-canonical id. A missing journal returns true, while a journal
    /// without operation_id also returns true but records the schema reason.
    /// </summary>
    private static async Task<bool> AllOperationIdsAreCanonicalUuidsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        List<string> unsafeReasons,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, transaction, JournalTable, cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        if (!await ColumnExistsAsync(connection, transaction, JournalTable, "operation_id", cancellationToken)
                .ConfigureAwait(false))
        {
            AddReason(unsafeReasons, LegacySchemaUnrecognizedReason);
            return true;
        }

        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT operation_id FROM \"{JournalTable}\";";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // An id passes only if it is non-null text and parses in "D" form, which rejects
            // braces and missing hyphens. It must also be non-empty and match Guid's own lowercase
            // rendering. An uppercase hex digit therefore fails the round-trip, and a blob or
            // integer fails the type test.
            if (reader.IsDBNull(0)
                || reader.GetFieldType(0) != typeof(string)
                || !Guid.TryParseExact(reader.GetString(0), "D", out Guid operationId)
                || operationId == Guid.Empty
                || !string.Equals(reader.GetString(0), operationId.ToString("D"), StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private static async Task<bool> IsIntegrityOkAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // quick_check is SQLite's faster integrity check that skips verifying index contents. On
        // failure it returns one or more rows describing problems instead of "ok".
        command.CommandText = "PRAGMA quick_check;";
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // A healthy database answers with exactly one row reading "ok".
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            && !reader.IsDBNull(0)
            && string.Equals(reader.GetString(0), "ok", StringComparison.Ordinal)
            && !await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Hashes every schema object in a fixed order, so two databases with the same tables,
    /// indexes, views and triggers give the same fingerprint.
    /// </summary>
    private static async Task<string> ComputeSchemaFingerprintAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // The domain tag and version keep this digest distinct from the other digests built by
        // ComputeFieldsSha256.
        var fields = new List<string> { "hybrid-edge-legacy-operation-schema", "1" };
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Names beginning with sqlite_ are SQLite's own objects, such as sqlite_sequence and
        // automatic indexes, and are excluded. Ordering by type then name makes the row order
        // deterministic. COALESCE turns a NULL sql into "", so GetString never meets NULL.
        command.CommandText = """
            SELECT type, name, tbl_name, COALESCE(sql, '')
            FROM sqlite_schema
            WHERE name NOT LIKE 'sqlite_%'
            ORDER BY type, name;
            """;
        await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            fields.Add(reader.GetString(0));
            fields.Add(reader.GetString(1));
            fields.Add(reader.GetString(2));
            fields.Add(reader.GetString(3));
        }

        // Each object adds four fields, so an empty schema hashes only the two leading fields.
        return ComputeFieldsSha256([.. fields]);
    }

    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only type 'table' matches, so a view with the same name is treated as a missing table.
        command.CommandText = "SELECT COUNT(*) FROM sqlite_schema WHERE type = 'table' AND name = $name;";
        command.Parameters.AddWithValue("$name", table);
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture) == 1L;
    }

    private static async Task<bool> ColumnExistsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string table,
        string column,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column;";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$column", column);
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture) == 1L;
    }

    /// <summary>
    /// Each field is hashed as a 4-byte big-endian length and its UTF-8 bytes, so field
    /// boundaries cannot shift between two different field lists.
    /// </summary>
    private static string ComputeFieldsSha256(params string[] fields)
    {
        // For example, "ab","c" hashes as 00000002 'a' 'b' 00000001 'c', while "a","bc" hashes as
        // 00000001 'a' 00000002 'b' 'c'. The byte streams differ although the joined text is the
        // same.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> lengthBytes = stackalloc byte[sizeof(int)];
        foreach (string field in fields)
        {
            byte[] encoded = Encoding.UTF8.GetBytes(field);
            BinaryPrimitives.WriteInt32BigEndian(lengthBytes, encoded.Length);
            hash.AppendData(lengthBytes);
            hash.AppendData(encoded);
        }

        // The result is 64 lowercase hex characters, the form the caller-supplied digests are
        // expected to share.
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
}
