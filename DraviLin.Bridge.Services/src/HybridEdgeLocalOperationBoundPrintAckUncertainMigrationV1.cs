using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Preserves ACK-history rows stranded by the legacy manual-disposition state.
/// </summary>
internal static class HybridEdgeLocalOperationBoundPrintAckUncertainMigrationV1
{
    /// <summary>
    /// Written to schema_migrations with INSERT OR IGNORE on both paths, so running the migration
    /// again never adds a second row for this id.
    /// </summary>
    internal const string MigrationId =
        "20260824_0110_local_operation_bound_print_ack_uncertain_v1";

    /// <summary>
    /// The legacy CREATE SQL must contain this value in quotes exactly twice; the transform swaps
    /// both occurrences for CurrentState.
    /// </summary>
    internal const string LegacyState = "manual_disposition_required";
    internal const string CurrentState = "print_ack_uncertain";

    private const string JobTableName =
        "hybrid_edge_local_operation_bound_print_jobs_v1";

    /// <summary>
    /// The staging table gets the job table name plus a suffix. RebuildAsync refuses to start if a
    /// table with this name already exists.
    /// </summary>
    private const string TemporaryTableName =
        JobTableName + "_ack_migration";

    /// <summary>
    /// Order matters: read the schema, transform it, disable foreign keys, rebuild in a
    /// transaction, restore foreign keys, run the job migration, then check foreign keys.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var createSql = await ReadCreateTableSqlAsync(connection, cancellationToken)
            .ConfigureAwait(false);

        // Already-migrated schema: only the migration id is recorded, so repeated runs are no-ops
        // apart from that insert.
        if (HasCurrentStateContract(createSql))
        {
            await RecordMigrationAsync(connection, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Transforming before any change means a schema that does not match the exact legacy shape
        // throws while the database is still untouched.
        var transformedCreateSql = TransformLegacyCreateTableSql(createSql);
        var foreignKeysEnabled = await ReadForeignKeysEnabledAsync(connection, cancellationToken)
            .ConfigureAwait(false);
        if (foreignKeysEnabled)
        {
            await SetForeignKeysAsync(connection, enabled: false, cancellationToken)
                .ConfigureAwait(false);
        }

        try
        {
            await RebuildAsync(connection, transformedCreateSql, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The restore uses CancellationToken.None so that a cancelled or failed rebuild cannot
            // leave foreign keys disabled on this connection.
            if (foreignKeysEnabled)
            {
                await SetForeignKeysAsync(
                            connection,
                        enabled: true,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        // Runs only after foreign keys are back on, against the renamed table.
        await HybridEdgeLocalOperationBoundPrintJobMigrationV1.ApplyCurrentSchemaAsync(
                connection,
                cancellationToken)
            .ConfigureAwait(false);
        // The rebuild has already committed by now, so a violation found here throws but does not
        // undo the swap.
        await RequireForeignKeysCleanAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pure text transform with checks before and after. The input must name the job table exactly
    /// once, hold the quoted legacy state exactly twice and not hold the quoted current state. The
    /// output must then name the staging table once, hold the quoted current state twice and
    /// contain no legacy text at all, even unquoted.
    /// </summary>
    internal static string TransformLegacyCreateTableSql(string createSql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(createSql);
        // Example: if the job table name also appeared in a REFERENCES clause, the count would be
        // 2, and renaming would redirect that reference too, so the method throws instead.
        if (CountOccurrences(createSql, JobTableName) != 1
            || CountOccurrences(createSql, "'" + LegacyState + "'") != 2
            || createSql.Contains("'" + CurrentState + "'", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The legacy print ACK state schema is not exact.");
        }

        var transformed = createSql
            .Replace(JobTableName, TemporaryTableName, StringComparison.Ordinal)
            .Replace(
                "'" + LegacyState + "'",
                "'" + CurrentState + "'",
                StringComparison.Ordinal);
        if (CountOccurrences(transformed, TemporaryTableName) != 1
            || CountOccurrences(transformed, "'" + CurrentState + "'") != 2
            || transformed.Contains(LegacyState, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The current print ACK state schema was not derived exactly.");
        }

        return transformed;
    }

    /// <summary>
    /// Exactly two quoted current values and no legacy text anywhere. A schema with neither value
    /// fails this test and then fails TransformLegacyCreateTableSql, which throws.
    /// </summary>
    private static bool HasCurrentStateContract(string createSql) =>
        CountOccurrences(createSql, "'" + CurrentState + "'") == 2
        && !createSql.Contains(LegacyState, StringComparison.Ordinal);

    private static async Task RebuildAsync(
        SqliteConnection connection,
        string transformedCreateSql,
        CancellationToken cancellationToken)
    {
        // This check runs before the transaction, so a leftover staging table stops the migration
        // instead of being written into.
        if (await TableExistsAsync(connection, TemporaryTableName, cancellationToken)
            .ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The print ACK state migration staging table already exists.");
        }

        // Every step below shares this transaction, and any exception rolls it back, so the old
        // table stays in place unless the whole swap succeeds.
        await using var transaction = connection.BeginTransaction();
        try
        {
            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                // One batch drops the named triggers and indexes, then runs the transformed CREATE
                // TABLE for the staging table. Nothing in this file recreates the dropped triggers
                // or indexes.
                create.CommandText = "DROP TRIGGER IF EXISTS\n"
                    + "    trg_print_manual_operator_receipt_job_binding;\n"
                    + "DROP TRIGGER IF EXISTS\n"
                    + "    trg_local_operation_bound_print_job_source_binding;\n"
                    + "DROP TRIGGER IF EXISTS\n"
                    + "    trg_local_operation_bound_print_job_identity_immutable;\n"
                    + "DROP TRIGGER IF EXISTS\n"
                    + "    trg_local_operation_bound_print_job_cloud_binding_guard;\n"
                    + "DROP TRIGGER IF EXISTS\n"
                    + "    trg_local_operation_bound_print_job_state_transition;\n"
                    + "DROP TRIGGER IF EXISTS\n"
                    + "    trg_local_operation_bound_print_job_delete_guard;\n"
                    + "DROP INDEX IF EXISTS\n"
                    + "    ix_local_operation_bound_print_job_pending;\n"
                    + "DROP INDEX IF EXISTS\n"
                    + "    ix_local_operation_bound_print_job_tenant;"
                    + transformedCreateSql;
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // The same fixed column list names both the INSERT targets and the SELECT sources, so
            // columns line up by position. Only "state" is rewritten in the SELECT.
            var columns = ReadExactColumns();
            // Example: a row whose state is the legacy value is inserted with the current value,
            // and a row in any other state is copied unchanged.
            var transformedSelectColumns = columns.Select(column =>
                    string.Equals(column, "state", StringComparison.Ordinal)
                        ? "CASE state WHEN '" + LegacyState + "' THEN '"
                          + CurrentState + "' ELSE state END AS state"
                        : column)
                .ToArray();
            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                create.CommandText =
                    "INSERT INTO " + TemporaryTableName + " (\n    "
                    + string.Join(", ", columns) + ")\nSELECT "
                    + string.Join(", ", transformedSelectColumns) + "\nFROM " + JobTableName + ";";
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // Both counts are read inside the transaction. A row-count mismatch or any legacy
            // state left in staging aborts the transaction.
            var sourceCount = await CountRowsAsync(connection, transaction, JobTableName, cancellationToken)
                .ConfigureAwait(false);
            var targetCount = await CountRowsAsync(
                    connection,
                    transaction,
                    TemporaryTableName,
                    cancellationToken)
                .ConfigureAwait(false);
            if (sourceCount != targetCount
                || await CountLegacyRowsAsync(connection, transaction, TemporaryTableName, cancellationToken)
                    .ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException(
                    "The print ACK state migration did not preserve every job.");
            }

            await using (var create = connection.CreateCommand())
            {
                create.Transaction = transaction;
                // The drop, the rename and the migration record run in one batch inside the
                // transaction, so the migration id is recorded only if the swap commits.
                create.CommandText = "DROP TABLE\n    " + JobTableName + ";\nALTER TABLE "
                    + TemporaryTableName + " RENAME TO\n    " + JobTableName + ";\n\n"
                    + "INSERT OR IGNORE INTO schema_migrations (\n    id,\n    applied_at_utc)\n"
                    + "VALUES ($migrationId, $appliedAtUtc);";
                create.Parameters.AddWithValue("$migrationId", MigrationId);
                create.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(DateTimeOffset.UtcNow));
                await create.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs after cancellation. The bare
            // throw rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The column names are joined straight into SQL text. The validation therefore requires a
    /// non-empty list, exactly one "state" column, no duplicates, and only ASCII letters, digits or
    /// underscores in every name.
    /// </summary>
    private static string[] ReadExactColumns()
    {
        var columns = (
                "local_job_id, lineage_receipt_id, source_operation_id, business_id, node_id, "
                + "local_device_id, cloud_bridge_device_id, user_id, user_scope_sha256, "
                + "role_version, bridge_token_id, parent_principal_lease_id, cash_shift_id, "
                + "cash_shift_sync_id, cash_shift_version, cash_shift_is_open, "
                + "device_session_revision, runtime_policy_revision, full_offline_profile_id, "
                + "full_offline_profile_tuple_sha256, command_type, command_contract_version, "
                + "engine_version, shift_authority_payload_sha256, "
                + "shift_authority_signing_key_id, shift_authority_issued_at_utc, "
                + "shift_authority_not_before_utc, shift_authority_expires_at_utc, "
                + "print_authority_proof_sha256, evidence_sha256, job_type, kind, "
                + "target_stable_id, printer_id, route_key, target_printer_name, copy_ordinal, "
                + "canonical_payload_json, canonical_payload_sha256, state, process_instance_id, "
                + "execution_attempt_id, claimed_at_utc, printed_at_utc, "
                + "reconciled_cloud_job_id, reconciled_cloud_execution_attempt_id, "
                + "cloud_bound_at_utc, reconciled_at_utc, last_error_code, created_at_utc, "
                + "updated_at_utc")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (columns.Length == 0
            || columns.Count(column => string.Equals(column, "state", StringComparison.Ordinal)) != 1
            || columns.Distinct(StringComparer.Ordinal).Count() != columns.Length
            || columns.Any(column => column.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch != '_')))
        {
            throw new InvalidDataException("The print job migration column contract is invalid.");
        }

        return columns;
    }

    private static async Task<string> ReadCreateTableSqlAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // LIMIT 2 lets the method tell a single definition from a duplicate. It needs exactly one
        // row with non-null sql.
        command.CommandText = "SELECT sql\n"
            + "FROM sqlite_schema\n"
            + "WHERE type = 'table'\n"
            + "  AND name = $tableName\n"
            + "LIMIT 2;";
        command.Parameters.AddWithValue("$tableName", JobTableName);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.IsDBNull(0))
        {
            throw new InvalidDataException("The operation-bound print job schema is unavailable.");
        }

        var sql = reader.GetString(0);
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("The operation-bound print job schema is ambiguous.");
        }
        return sql;
    }

    private static async Task RecordMigrationAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)\n"
            + "VALUES ($migrationId, $appliedAtUtc);";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(DateTimeOffset.UtcNow));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> ReadForeignKeysEnabledAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys;";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1L;
    }

    private static async Task SetForeignKeysAsync(
        SqliteConnection connection,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = enabled ? "PRAGMA foreign_keys = ON;" : "PRAGMA foreign_keys = OFF;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// foreign_key_check returns one row per violation, so reading any row at all is treated as a
    /// failure.
    /// </summary>
    private static async Task RequireForeignKeysCleanAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_key_check;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        if (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException("The print ACK state migration broke a foreign-key binding.");
        }
    }

    /// <summary>
    /// True only for a count of exactly 1.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        SqliteConnection connection,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*)\nFROM sqlite_schema\n"
            + "WHERE type = 'table' AND name = $tableName;";
        command.Parameters.AddWithValue("$tableName", tableName);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture) == 1L;
    }

    /// <summary>
    /// The table name is concatenated, not bound as a parameter. Callers pass only the class's
    /// table-name constants.
    /// </summary>
    private static async Task<long> CountRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM " + tableName + ";";
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static async Task<long> CountLegacyRowsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(*) FROM " + tableName
            + " WHERE state = $legacyState;";
        command.Parameters.AddWithValue("$legacyState", LegacyState);
        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches by advancing past each hit. Example: "aaaa" with "aa"
    /// counts 2, and "aaa" with "aa" counts 1.
    /// </summary>
    private static int CountOccurrences(string value, string candidate)
    {
        var count = 0;
        var index = 0;
        while ((index = value.IndexOf(candidate, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += candidate.Length;
        }
        return count;
    }
}
