/*
 * Migrates the SQLite command journal so that terminal ACK evidence no longer keeps plaintext
 * response bodies, then scrubs the freed space from disk. ApplyAsync first requires three earlier
 * migration rows, then branches on its own marker row. When the marker is absent, it turns foreign
 * keys off and, inside one immediate transaction, validates the existing ACK evidence, rebuilds
 * the journal through a staging copy with canonical_response_body nulled, re-creates indexes and
 * triggers, writes the marker and revalidates before commit. After commit, or on a rerun that
 * finds the marker, a separate cleanup step runs secure_delete, VACUUM and WAL checkpoints and
 * records a second marker. ValidateAsync is the shared post-condition check used before and after
 * that cleanup.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Stateless: every method takes the connection (and, where needed, the transaction) from the
/// caller, so the caller owns the connection's lifetime.
/// </summary>
internal static class HybridEdgeCommandJournalV2ProtectedAckMigration
{
    /// <summary>
    /// Row id written to schema_migrations inside the rebuild transaction. Exactly one row means
    /// the rebuild committed; any other nonzero count is rejected as corrupt.
    /// </summary>
    internal const string MigrationId =
        "20260805_0075_hybrid_edge_v2_protected_ack";

    /// <summary>
    /// Second schema_migrations row, written only after VACUUM and checkpoints succeed. Keeping it
    /// separate from MigrationId lets a run that committed the rebuild but stopped before cleanup
    /// finish the cleanup on the next call.
    /// </summary>
    private const string CleanupMarkerId =
        "20260805_0075_hybrid_edge_v2_protected_ack_cleanup_complete";

    private const string AdmissionColumn = "operation_admission_state";

    private const string JournalTableName = "hybrid_edge_command_v2_journal";

    /// <summary>
    /// Column definition spliced into the staging table only when the live journal already has this
    /// column, so the copy keeps its values. The CHECK accepts NULL or one of the two listed
    /// states.
    /// </summary>
    private const string AdmissionColumnSql = """
        operation_admission_state TEXT NULL
            CHECK (operation_admission_state IS NULL OR
                   operation_admission_state IN (
                       'legacy_no_proof_quarantined',
                       'admitted_v3'))
        """;

    /// <summary>
    /// Returns the digest as 64 lowercase hex characters, because the hex is lowered after
    /// conversion.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// Compares two hex digests in constant time over their decoded bytes. Both must decode to
    /// exactly SHA256.HashSizeInBytes (32) bytes, so a 64-character hex string passes the length
    /// test and a 62-character one returns false. Hex case does not matter because the bytes are
    /// compared, not the strings.
    /// </summary>
    private static bool FixedTimeSha256Equals(string left, string right)
    {
        byte[]? decodedLeft = null;
        byte[]? decodedRight = null;
        try
        {
            // Odd-length or non-hex input throws FormatException here, which the catch turns into
            // false.
            decodedLeft = Convert.FromHexString(left);
            decodedRight = Convert.FromHexString(right);
            // The length checks run first and short-circuit, so FixedTimeEquals only ever sees two
            // 32-byte buffers.
            return decodedLeft.Length == SHA256.HashSizeInBytes
                && decodedRight.Length == SHA256.HashSizeInBytes
                && CryptographicOperations.FixedTimeEquals(
                    decodedLeft,
                    decodedRight);
        }
        catch (FormatException)
        {
            // Malformed hex is treated as a mismatch rather than raised to the caller.
            return false;
        }
        finally
        {
            // Runs on every path, including the false returns, so decoded digest bytes do not stay
            // in memory; Zero tolerates the null left when decoding failed.
            Zero(decodedLeft);
            Zero(decodedRight);
        }
    }

    /// <summary>
    /// Makes stored and expected SQL comparable as text: every whitespace run becomes one space,
    /// the ends are trimmed, trailing semicolons go, and a double-quoted journal table name loses
    /// its quotes. For example "CREATE TRIGGER\n    t\nBEFORE UPDATE ON
    /// \"hybrid_edge_command_v2_journal\" ...;" becomes "CREATE TRIGGER t BEFORE UPDATE ON
    /// hybrid_edge_command_v2_journal ...". Null normalizes to an empty string.
    /// </summary>
    private static string NormalizeSql(string? value)
    {
        // Trimming whitespace comes before TrimEnd(';'), so a statement ending in ";\n" still
        // loses its semicolon.
        return Regex.Replace(value ?? string.Empty, @"\s+", " ")
            .Trim()
            .TrimEnd(';')
            .Replace(
                "\"hybrid_edge_command_v2_journal\"",
                "hybrid_edge_command_v2_journal",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any embedded quote, so a name such as a"b becomes
    /// "a""b" and is read by SQLite as one identifier.
    /// </summary>
    private static string QuoteIdentifier(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Skips null and empty arrays, so callers can pass buffers that were never assigned.
    /// </summary>
    private static void Zero(byte[]? value)
    {
        if (value is { Length: > 0 })
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// Requires all three listed migration ids to be present in schema_migrations; a count other
    /// than 3, such as 2 when one earlier migration is missing, stops the migration before anything
    /// is changed.
    /// </summary>
    private static async Task ValidatePrerequisitesAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var matching = connection.CreateCommand();
        try
        {
            // The ids are bound as parameters, so the query text stays fixed whatever the values
            // are.
            matching.CommandText =
                """
                SELECT COUNT(*)
                FROM schema_migrations
                WHERE id IN ($descriptorFence, $aggregateOverlay, $terminalAck);
                """;
            matching.Parameters.AddWithValue(
                "$descriptorFence",
                "20260805_0073_hybrid_edge_v2_payment_reversal_descriptor_fence");
            matching.Parameters.AddWithValue(
                "$aggregateOverlay",
                "20260805_0074_hybrid_edge_aggregate_overlay_v2");
            matching.Parameters.AddWithValue(
                "$terminalAck",
                "20260804_0048_hybrid_edge_command_v2_terminal_ack_evidence");
            if (Convert.ToInt64(
                    await matching.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false)) != 3)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 protected ACK migration prerequisites are invalid.");
            }
        }
        finally
        {
            if (matching is not null)
            {
                await matching.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Scrubs deleted plaintext from the database file and WAL, at most once per database. A marker
    /// count of 1 returns at once, 0 runs the cleanup, and anything else throws. It runs without a
    /// transaction because SQLite refuses VACUUM inside one, which is why ApplyAsync calls it only
    /// after the rebuild has committed.
    /// </summary>
    private static async Task EnsurePhysicalCleanupCompletedAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Uses the transactionless marker reader, since this step always runs outside the rebuild
        // transaction.
        long cleanupMarkerCount = await ReadSpecificMarkerCountAsync(
            connection,
            CleanupMarkerId,
            cancellationToken).ConfigureAwait(false);
        if (cleanupMarkerCount == 1)
        {
            return;
        }
        if (cleanupMarkerCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 plaintext ACK cleanup marker is invalid.");
        }

        // With secure_delete on, SQLite overwrites deleted content instead of only unlinking it;
        // the setting applies to this connection and stays set after this method returns.
        await ExecuteAsync(
                connection,
                null,
                "PRAGMA secure_delete = ON;",
                cancellationToken)
            .ConfigureAwait(false);
        // Checkpointing before VACUUM moves pending WAL frames, which may still hold the old
        // journal rows, into the main file and truncates the WAL, so VACUUM works on the full
        // current content.
        await RequireSuccessfulCheckpointAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        // VACUUM rewrites the whole database into fresh pages, so free pages that held the nulled
        // response bodies are not carried over.
        await ExecuteAsync(connection, null, "VACUUM;", cancellationToken)
            .ConfigureAwait(false);
        // The rewritten pages pass through the WAL in WAL mode; this checkpoint copies them into
        // the main file and truncates the log.
        await RequireSuccessfulCheckpointAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // The marker is written only after both checkpoints succeed. If the process stops before
        // this insert, the marker count stays 0 and the next ApplyAsync run repeats the whole
        // cleanup.
        var marker = connection.CreateCommand();
        try
        {
            marker.CommandText =
                """
                INSERT INTO schema_migrations (id, applied_at_utc)
                VALUES ($id, $appliedAtUtc);
                """;
            marker.Parameters.AddWithValue("$id", CleanupMarkerId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 plaintext ACK cleanup marker was not written exactly once.");
            }
        }
        finally
        {
            if (marker is not null)
            {
                await marker.DisposeAsync().ConfigureAwait(false);
            }
        }

        // A final checkpoint pushes the marker insert itself out of the WAL, leaving the log
        // truncated when the method returns.
        await RequireSuccessfulCheckpointAsync(connection, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Same count query as ReadMarkerCountAsync but for any id and without a transaction; it is
    /// used for the cleanup marker.
    /// </summary>
    private static async Task<long> ReadSpecificMarkerCountAsync(
        SqliteConnection connection,
        string migrationId,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.CommandText =
                "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
            command.Parameters.AddWithValue("$id", migrationId);
            return Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false));
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task RequireSuccessfulCheckpointAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var checkpoint = connection.CreateCommand();
        try
        {
            checkpoint.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            var reader = await checkpoint.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                if (!await reader.ReadAsync(cancellationToken)
                        .ConfigureAwait(false)
                    || reader.GetInt64(0) != 0)
                {
                    throw new InvalidDataException(
                        "The Hybrid Edge V2 plaintext ACK cleanup could not checkpoint safely.");
                }
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (checkpoint is not null)
            {
                await checkpoint.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task EnsureNoForeignKeyViolationAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA foreign_key_check;";
            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 protected ACK migration has a foreign-key violation.");
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task SetForeignKeysAsync(
        SqliteConnection connection,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await ExecuteAsync(
                connection,
                null,
                enabled ? "PRAGMA foreign_keys = ON;" : "PRAGMA foreign_keys = OFF;",
                cancellationToken)
            .ConfigureAwait(false);
        var verify = connection.CreateCommand();
        try
        {
            verify.CommandText = "PRAGMA foreign_keys;";
            if (Convert.ToInt64(
                    await verify.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false))
                != (enabled ? 1 : 0))
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 protected ACK foreign-key mode is invalid.");
            }
        }
        finally
        {
            if (verify is not null)
            {
                await verify.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Entry point. A marker count of 1 means the rebuild committed earlier, so only validation and
    /// cleanup run; 0 runs the full rebuild; any other count throws. Each path ends with
    /// ValidateAsync after cleanup, so a successful return means the marker, schema, trigger and
    /// ACK evidence all passed on the committed and scrubbed database.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        HybridEdgeCommandDispatchResponseVerifierV2 responseVerifier,
        CancellationToken cancellationToken,
        IHybridEdgeCommandJournalV2Protector? protector = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A protector supplied by the caller replaces the default used for both validation passes.
        protector ??= new HybridEdgeCommandJournalV2Protector();
        // Runs before the marker is read, so even a rerun of an applied migration fails when a
        // prerequisite row is missing.
        await ValidatePrerequisitesAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        long markerCount =
            await ReadMarkerCountAsync(connection, null, cancellationToken)
                .ConfigureAwait(false);
        // The first ValidateAsync proves the committed state is intact before VACUUM touches the
        // file; the second proves the cleanup left it intact.
        if (markerCount == 1)
        {
            await ValidateAsync(
                    connection,
                    null,
                    responseVerifier,
                    protector,
                    cancellationToken)
                .ConfigureAwait(false);
            await EnsurePhysicalCleanupCompletedAsync(
                    connection,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateAsync(
                    connection,
                    null,
                    responseVerifier,
                    protector,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Counts above 1 mean duplicate marker rows, which cannot be told apart from a partly
        // applied state, so the migration stops.
        if (markerCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 protected ACK migration marker is invalid.");
        }

        await SetForeignKeysAsync(connection, false, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // deferred: false starts an immediate transaction, taking the write lock up front so
            // no other writer can change the journal between validation and the rebuild.
            await using var transaction = connection.BeginTransaction(false);
            try
            {
                // Passing true lets rows that still carry the legacy plaintext body through this
                // pre-check; the post-rebuild check in ValidateAsync passes false once the bodies
                // are gone.
                await ValidateProtectedTerminalAttemptsAsync(
                        connection,
                        transaction,
                        responseVerifier,
                        protector,
                        true,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Read inside the transaction so the staging table is built with the same column
                // set as the live journal.
                bool hasAdmissionColumn =
                    await HasColumnAsync(
                            connection,
                            transaction,
                            AdmissionColumn,
                            cancellationToken)
                        .ConfigureAwait(false);
                // Captured before the rebuild because dropping the journal removes its indexes and
                // triggers; this list is the only source for re-creating them.
                IReadOnlyList<SchemaObject> dependentObjects =
                    await ReadJournalSchemaObjectsAsync(
                            connection,
                            transaction,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The marker is inserted in the same transaction as the rebuild, so both commit
                // together or neither does.
                await RebuildJournalAsync(
                        connection,
                        transaction,
                        dependentObjects,
                        hasAdmissionColumn,
                        cancellationToken)
                    .ConfigureAwait(false);
                await InsertMarkerAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Runs on the uncommitted state; any failure throws into the catch below and rolls
                // the rebuild back.
                await ValidateAsync(
                        connection,
                        transaction,
                        responseVerifier,
                        protector,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // CancellationToken.None ensures a cancelled caller token cannot stop the
                // rollback. The original exception is rethrown after it.
                await transaction.RollbackAsync(
                        CancellationToken.None)
                    .ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // Restore after both success and rollback to avoid returning the
            // original connection with foreign-key enforcement disabled.
            await SetForeignKeysAsync(
                    connection,
                    true,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }

        // Runs only after commit and after foreign keys are back on. A failure here leaves a
        // committed rebuild without the cleanup marker, which the markerCount == 1 path finishes
        // on the next call.
        await EnsurePhysicalCleanupCompletedAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        await ValidateAsync(
                connection,
                null,
                responseVerifier,
                protector,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True only for exactly one main marker row. It does not look at the cleanup marker, so it can
    /// be true while physical cleanup is still pending.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        return await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) == 1;
    }

    /// <summary>
    /// Rebuilds the journal table in place: create a staging table from the expected schema, drop
    /// the captured indexes and triggers, copy every row with canonical_response_body set to NULL,
    /// swap the tables, re-create the captured objects, then add the new write-once trigger.
    /// </summary>
    private static async Task RebuildJournalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<SchemaObject> dependentObjects,
        bool hasAdmissionColumn,
        CancellationToken cancellationToken)
    {
        // Single throws unless exactly one required schema object has the journal's name, so a
        // missing or duplicated definition stops the rebuild inside the transaction.
        string baselineSql = HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects
            .Single(schemaObject =>
                string.Equals(
                    schemaObject.Name,
                    JournalTableName,
                    StringComparison.Ordinal))
            .Sql;
        // Keeps the staging table's columns aligned with the live table, so the INSERT column list
        // below matches on both sides.
        string stagedSql = hasAdmissionColumn
            ? ExpandWithAdmissionColumn(baselineSql)
            : baselineSql;
        const string stagingTable =
            "hybrid_edge_command_v2_journal_protected_ack_new";
        // Ordinal Replace renames every occurrence of the table name in the CREATE TABLE text, so
        // the statement creates the staging table instead of colliding with the live one.
        string stagingSql = stagedSql.Replace(
            JournalTableName,
            stagingTable,
            StringComparison.Ordinal);
        // Removes any staging table left by an earlier attempt, so the CREATE that follows does
        // not fail on an existing name.
        await ExecuteAsync(
                connection,
                transaction,
                $"DROP TABLE IF EXISTS {stagingTable};",
                cancellationToken)
            .ConfigureAwait(false);
        await ExecuteAsync(
                connection,
                transaction,
                stagingSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Drop dependent indexes and triggers before copying or replacing
        // the table.
        await DropDependentObjectsAsync(
                connection,
                transaction,
                dependentObjects,
                cancellationToken)
            .ConfigureAwait(false);
        // The column list comes from the expected schema, not from the live table, so the copy
        // fails if the live table is missing one of those columns.
        string[] allColumns = HybridEdgeCommandJournalV2Schema.JournalColumns
            .Concat(hasAdmissionColumn ? [AdmissionColumn] : [])
            .ToArray();
        // Replaces only the body column with a NULL literal aliased to the same name; every other
        // column is copied as is. This is the step that discards the plaintext response bodies.
        IEnumerable<string> selectedColumns = allColumns.Select(column =>
            string.Equals(
                    column,
                    "canonical_response_body",
                    StringComparison.Ordinal)
                ? "NULL AS canonical_response_body"
                : column);
        // The same allColumns order is used for the target list and the select list, so each value
        // lands in its own column; rows are inserted in local_sequence order.
        await ExecuteAsync(
                connection,
                transaction,
                $"""
                INSERT INTO {stagingTable} (
                    {string.Join(", ", allColumns)})
                SELECT
                    {string.Join(", ", selectedColumns)}
                FROM {JournalTableName}
                ORDER BY local_sequence;
                """,
                cancellationToken)
            .ConfigureAwait(false);
        // Dropping the old table also removes anything still attached to it; the captured objects
        // were already dropped explicitly above.
        await ExecuteAsync(
                connection,
                transaction,
                $"DROP TABLE {JournalTableName};",
                cancellationToken)
            .ConfigureAwait(false);
        // After the rename the staging table carries the journal name, so the captured index and
        // trigger SQL, which names the journal, applies to it unchanged.
        await ExecuteAsync(
                connection,
                transaction,
                $"ALTER TABLE {stagingTable} RENAME TO {JournalTableName};",
                cancellationToken)
            .ConfigureAwait(false);
        // Indexes sort before triggers; OrderBy is stable, so within each group the name order
        // from ReadJournalSchemaObjectsAsync is kept.
        foreach (SchemaObject schemaObject in dependentObjects
            .OrderBy(schemaObject =>
                string.Equals(schemaObject.Type, "index", StringComparison.Ordinal)
                    ? 0
                    : 1))
        {
            // The terminal guard is recreated below with the exact ACK columns.
            if (string.Equals(
                    schemaObject.Name,
                    "trg_hybrid_edge_command_v2_journal_terminal_ack_write_once",
                    StringComparison.Ordinal))
            {
                continue;
            }
            // Recreate all indexes and non-terminal triggers verbatim.
            await ExecuteAsync(
                    connection,
                    transaction,
                    schemaObject.Sql,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        // This text must stay word for word equal, after NormalizeSql, to the expected trigger in
        // ValidateAsync, or every later validation throws. It fires only when the old row is
        // 'acked' and a listed column changes; IS NOT treats two NULLs as equal, so a NULL-to-NULL
        // write passes while NULL to 'x' on last_error_code raises and rolls back the whole
        // transaction.
        await ExecuteAsync(
                connection,
                transaction,
                """
                CREATE TRIGGER
                    trg_hybrid_edge_command_v2_journal_terminal_ack_write_once
                BEFORE UPDATE ON hybrid_edge_command_v2_journal
                WHEN OLD.transport_state = 'acked' AND (
                     NEW.transport_state IS NOT OLD.transport_state
                  OR NEW.response_sha256 IS NOT OLD.response_sha256
                  OR NEW.response_signing_key_id
                        IS NOT OLD.response_signing_key_id
                  OR NEW.response_signature IS NOT OLD.response_signature
                  OR NEW.canonical_response_body
                        IS NOT OLD.canonical_response_body
                  OR NEW.cloud_receipt_id IS NOT OLD.cloud_receipt_id
                  OR NEW.server_watermark IS NOT OLD.server_watermark
                  OR NEW.acked_at_utc IS NOT OLD.acked_at_utc
                  OR NEW.last_error_code IS NOT OLD.last_error_code
                  OR NEW.next_attempt_at_utc IS NOT OLD.next_attempt_at_utc)
                BEGIN
                    SELECT RAISE(
                        ROLLBACK,
                        'hybrid edge V2 terminal ACK journal evidence is write-once');
                END;
                """,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Drops each captured object by its quoted name, triggers before indexes. IF EXISTS keeps the
    /// step from failing on an object that is already gone.
    /// </summary>
    private static async Task DropDependentObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<SchemaObject> dependentObjects,
        CancellationToken cancellationToken)
    {
        foreach (SchemaObject schemaObject in dependentObjects
            .OrderBy(schemaObject =>
                string.Equals(schemaObject.Type, "trigger", StringComparison.Ordinal)
                    ? 0
                    : 1))
        {
            // Only index and trigger types are expected from the capture query; anything else
            // throws instead of building a DROP for an unknown type.
            string typeKeyword = schemaObject.Type switch
            {
                "index" => "INDEX",
                "trigger" => "TRIGGER",
                _ => throw new InvalidDataException(
                    "The Hybrid Edge V2 dependent schema object is invalid.")
            };
            await ExecuteAsync(
                    connection,
                    transaction,
                    $"DROP {typeKeyword} IF EXISTS {QuoteIdentifier(schemaObject.Name)};",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Splices AdmissionColumnSql into the baseline CREATE TABLE text just before the first table
    /// constraint. The inserted text ends with its own comma and newline, so "..., last_col TEXT,
    /// UNIQUE (a)" becomes "..., last_col TEXT, operation_admission_state ... , UNIQUE (a)".
    /// </summary>
    private static string ExpandWithAdmissionColumn(string baselineSql)
    {
        // The first "UNIQUE (" is taken as the start of the table constraints; the foreign key
        // clause is the fallback anchor when no such text exists.
        int before = baselineSql.IndexOf("UNIQUE (", StringComparison.Ordinal);
        if (before < 0)
        {
            before = baselineSql.IndexOf(
                "FOREIGN KEY (predecessor_operation_id)",
                StringComparison.Ordinal);
        }
        if (before < 0)
        {
            // With neither anchor the column position cannot be placed, so the rebuild stops
            // rather than guessing.
            throw new InvalidDataException(
                "The Hybrid Edge V2 journal schema cannot be expanded exactly.");
        }
        return baselineSql.Insert(
            before,
            AdmissionColumnSql + "," + Environment.NewLine);
    }

    /// <summary>
    /// Returns the SQL of every index on the journal and every trigger whose text mentions the
    /// journal name, indexes first, then by name. Rows with NULL sql, such as SQLite's automatic
    /// indexes for UNIQUE constraints, are excluded; those return with the CREATE TABLE statement
    /// itself.
    /// </summary>
    private static async Task<IReadOnlyList<SchemaObject>> ReadJournalSchemaObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var result = new List<SchemaObject>();
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            // Triggers are matched by their text rather than by tbl_name, so a trigger on another
            // table that refers to the journal is captured and re-created too.
            command.CommandText =
                """
                SELECT type, name, sql
                FROM sqlite_master
                WHERE (
                          (tbl_name = $tableName AND type = 'index')
                       OR (type = 'trigger' AND sql LIKE $tableReference)
                      )
                  AND sql IS NOT NULL
                ORDER BY CASE type WHEN 'index' THEN 0 ELSE 1 END, name;
                """;
            command.Parameters.AddWithValue(
                "$tableName",
                JournalTableName);
            command.Parameters.AddWithValue(
                "$tableReference",
                "%" + JournalTableName + "%");
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    result.Add(new SchemaObject(
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2)));
                }
                return result;
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Post-condition check shared by every path of ApplyAsync. In order it requires one marker
    /// row, zero non-NULL canonical_response_body values, the exact write-once trigger, the exact
    /// journal schema, valid protected ACK rows with no legacy body allowed, and no foreign-key
    /// violations. The first failure throws.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandDispatchResponseVerifierV2 responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        CancellationToken cancellationToken)
    {
        // Passing the transaction lets this read the uncommitted marker during the rebuild.
        if (await ReadMarkerCountAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 protected ACK migration marker is invalid.");
        }
        var plaintext = connection.CreateCommand();
        try
        {
            plaintext.Transaction = transaction;
            // Any non-NULL body counts, in any row, so a single leftover plaintext value fails
            // validation.
            plaintext.CommandText =
                """
                SELECT COUNT(*)
                FROM hybrid_edge_command_v2_journal
                WHERE canonical_response_body IS NOT NULL;
                """;
            if (Convert.ToInt64(
                    await plaintext.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false))
                != 0)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 journal contains plaintext ACK evidence.");
            }
        }
        finally
        {
            if (plaintext is not null)
            {
                await plaintext.DisposeAsync().ConfigureAwait(false);
            }
        }
        // A missing trigger yields null, which NormalizeSql turns into an empty string, so the
        // comparison below fails and throws.
        string? triggerSql = await ReadTriggerSqlAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Whitespace, trailing semicolons and quoting of the journal name are ignored; any other
        // difference, including a changed column in the WHEN clause, fails. Keep this text in step
        // with the CREATE TRIGGER in RebuildJournalAsync.
        if (!string.Equals(
                NormalizeSql(triggerSql),
                NormalizeSql(
                    """
                    CREATE TRIGGER
                        trg_hybrid_edge_command_v2_journal_terminal_ack_write_once
                    BEFORE UPDATE ON hybrid_edge_command_v2_journal
                    WHEN OLD.transport_state = 'acked' AND (
                         NEW.transport_state IS NOT OLD.transport_state
                      OR NEW.response_sha256 IS NOT OLD.response_sha256
                      OR NEW.response_signing_key_id
                            IS NOT OLD.response_signing_key_id
                      OR NEW.response_signature IS NOT OLD.response_signature
                      OR NEW.canonical_response_body
                            IS NOT OLD.canonical_response_body
                      OR NEW.cloud_receipt_id IS NOT OLD.cloud_receipt_id
                      OR NEW.server_watermark IS NOT OLD.server_watermark
                      OR NEW.acked_at_utc IS NOT OLD.acked_at_utc
                      OR NEW.last_error_code IS NOT OLD.last_error_code
                      OR NEW.next_attempt_at_utc IS NOT OLD.next_attempt_at_utc)
                    BEGIN
                        SELECT RAISE(
                            ROLLBACK,
                            'hybrid edge V2 terminal ACK journal evidence is write-once');
                    END;
                    """),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Hybrid Edge V2 terminal ACK journal write-once trigger is invalid for protected evidence.");
        }
        await ValidateJournalTableSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // false here rejects legacy plaintext bodies that the pre-rebuild check in ApplyAsync
        // tolerated.
        await ValidateProtectedTerminalAttemptsAsync(
                connection,
                transaction,
                responseVerifier,
                protector,
                false,
                cancellationToken)
            .ConfigureAwait(false);
        // Inside the rebuild this runs before commit, with enforcement still off, and is the only
        // foreign-key guard for that transaction.
        await EnsureNoForeignKeyViolationAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the stored CREATE TABLE text with the expected baseline. With the admission column
    /// present, the comparison is delegated to IsExactJournalTableExpansion; otherwise the two
    /// normalized texts must be equal.
    /// </summary>
    private static async Task ValidateJournalTableSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        bool hasAdmissionColumn = await HasColumnAsync(
                connection,
                transaction,
                AdmissionColumn,
                cancellationToken)
            .ConfigureAwait(false);
        string baselineSql = HybridEdgeCommandJournalV2Schema.RequiredSchemaObjects
            .Single(schemaObject =>
                string.Equals(
                    schemaObject.Name,
                    JournalTableName,
                    StringComparison.Ordinal))
            .Sql;
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT sql
                FROM sqlite_master
                WHERE type = 'table' AND name = $tableName;
                """;
            command.Parameters.AddWithValue(
                "$tableName",
                JournalTableName);
            string? actual = await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) as string;
            // A missing table gives actual == null: the first branch then returns false, and the
            // second compares an empty string with the baseline, so both branches throw.
            bool matches = hasAdmissionColumn
                ? actual is not null &&
                  HybridEdgeOperationAdmissionV3Migration
                      .IsExactJournalTableExpansion(actual, baselineSql)
                : string.Equals(
                    NormalizeSql(actual),
                    NormalizeSql(baselineSql),
                    StringComparison.Ordinal);
            if (!matches)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 protected ACK journal schema is invalid.");
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Thin pass-through to the terminal ACK reader; the flag decides whether rows still carrying a
    /// legacy journal body are accepted.
    /// </summary>
    private static async Task ValidateProtectedTerminalAttemptsAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        HybridEdgeCommandDispatchResponseVerifierV2 responseVerifier,
        IHybridEdgeCommandJournalV2Protector protector,
        bool allowLegacyJournalBody,
        CancellationToken cancellationToken)
    {
        await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ValidateAllAsync(
                connection,
                transaction,
                responseVerifier,
                protector,
                allowLegacyJournalBody,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the main marker inside the rebuild transaction and requires exactly one affected
    /// row; the timestamp is UTC in round-trip "O" format.
    /// </summary>
    private static async Task InsertMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                INSERT INTO schema_migrations (id, applied_at_utc)
                VALUES ($id, $appliedAtUtc);
                """;
            command.Parameters.AddWithValue("$id", MigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge V2 protected ACK marker was not written exactly once.");
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    private static async Task<bool> HasColumnAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string columnName,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText =
                "PRAGMA table_info(\"hybrid_edge_command_v2_journal\");";
            var reader = await command.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            try
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Returns at the first match; the reader is still disposed by the finally
                    // block.
                    if (string.Equals(
                        reader.GetString(1),
                        columnName,
                        StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                await reader.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Counts rows for MigrationId, optionally inside a transaction so uncommitted inserts are
    /// seen. Callers treat 1 as applied, 0 as not applied and any other count as invalid.
    /// </summary>
    private static async Task<long> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
            command.Parameters.AddWithValue("$id", MigrationId);
            return Convert.ToInt64(
                await command.ExecuteScalarAsync(cancellationToken)
                    .ConfigureAwait(false));
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns the stored CREATE TRIGGER text of the write-once trigger, or null when no trigger
    /// has that name.
    /// </summary>
    private static async Task<string?> ReadTriggerSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText =
                """
                SELECT sql
                FROM sqlite_master
                WHERE type = 'trigger' AND name = $name;
                """;
            command.Parameters.AddWithValue(
                "$name",
                "trg_hybrid_edge_command_v2_journal_terminal_ack_write_once");
            return await command.ExecuteScalarAsync(cancellationToken)
                .ConfigureAwait(false) as string;
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs one statement and ignores the affected-row count; callers that need exactly one row use
    /// their own command instead.
    /// </summary>
    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        try
        {
            command.Transaction = transaction;
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (command is not null)
            {
                await command.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// One captured row from sqlite_master: Type is "index" or "trigger", and Sql is the statement
    /// replayed to re-create the object.
    /// </summary>
    private sealed record SchemaObject(string Type, string Name, string Sql);
}
