/*
 * Installs and verifies the single-aggregate overlay schema in SQLite. The schema consists of a
 * table of sealed per-command payloads keyed by journal operation, a scope index, and a trigger
 * that discards overlays when their journal command ends in a terminal rejection. ApplyAsync hands
 * off to the multi-aggregate migration when that one is recorded. Otherwise it checks the
 * schema_migrations marker and, when it is absent, creates the schema and the marker in one
 * immediate transaction. ValidateAsync compares the DDL stored in sqlite_master, after whitespace
 * normalization, with the constants, and throws InvalidDataException on any difference.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class
    HybridEdgeAggregateOverlayMigrationV2
{
    /// <summary>
    /// Row id written to and counted in schema_migrations; exactly one such row means this
    /// migration has run.
    /// </summary>
    internal const string MigrationId =
        "20260805_0074_hybrid_edge_aggregate_overlay_v2";

    private const string TableName =
        "hybrid_edge_aggregate_overlays";
    private const string TerminalDiscardTriggerName =
        "trg_hybrid_edge_aggregate_overlay_terminal_discard";

    /// <summary>
    /// The text matters beyond creation, because ValidateAsync compares it with what SQLite stored,
    /// so any edit other than whitespace makes existing databases fail validation. Rows
    /// cascade-delete with their journal operation, each overlay advances an aggregate by exactly
    /// one version, and the composite UNIQUE allows one overlay per resulting version within a
    /// business, node and aggregate. STRICT makes SQLite enforce the declared column types.
    /// </summary>
    private const string TableSql = """
CREATE TABLE hybrid_edge_aggregate_overlays (
    operation_id TEXT PRIMARY KEY,
    receipt_id TEXT NOT NULL UNIQUE,
    local_sequence INTEGER NOT NULL UNIQUE,
    business_id INTEGER NOT NULL,
    node_id TEXT NOT NULL,
    aggregate_type TEXT NOT NULL,
    aggregate_id TEXT NOT NULL,
    command_type TEXT NOT NULL,
    previous_aggregate_version INTEGER NOT NULL,
    resulting_aggregate_version INTEGER NOT NULL,
    command_sha256 TEXT NOT NULL,
    result_sha256 TEXT NOT NULL,
    payload_kind TEXT NOT NULL,
    payload_sha256 TEXT NOT NULL,
    protection_key_id TEXT NOT NULL,
    protected_payload_sha256 TEXT NOT NULL,
    protected_payload_blob BLOB NOT NULL,
    state TEXT NOT NULL DEFAULT 'active',
    created_at_utc TEXT NOT NULL,
    updated_at_utc TEXT NOT NULL,
    UNIQUE (
        business_id,
        node_id,
        aggregate_type,
        aggregate_id,
        resulting_aggregate_version),
    FOREIGN KEY (operation_id)
        REFERENCES hybrid_edge_command_v2_journal(operation_id)
        ON DELETE CASCADE,
    CHECK (local_sequence > 0),
    CHECK (business_id > 0),
    CHECK (length(node_id) BETWEEN 1 AND 128),
    CHECK (length(aggregate_type) BETWEEN 1 AND 64),
    CHECK (length(aggregate_id) BETWEEN 1 AND 128),
    CHECK (length(command_type) BETWEEN 1 AND 128),
    CHECK (previous_aggregate_version >= 0),
    CHECK (resulting_aggregate_version =
        previous_aggregate_version + 1),
    CHECK (length(command_sha256) = 64),
    CHECK (length(result_sha256) = 64),
    CHECK (length(payload_kind) BETWEEN 1 AND 128),
    CHECK (length(payload_sha256) = 64),
    CHECK (length(protection_key_id) BETWEEN 1 AND 128),
    CHECK (length(protected_payload_sha256) = 64),
    CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
    CHECK (state IN ('active', 'discarded', 'canonicalized'))
) STRICT;
""";

    /// <summary>
    /// Leads with aggregate scope and state, so rows of one aggregate in one state can be read in
    /// local_sequence order from the index.
    /// </summary>
    private const string IndexSql = """
CREATE INDEX ix_hybrid_edge_aggregate_overlays_scope_sequence
ON hybrid_edge_aggregate_overlays (
    business_id,
    node_id,
    aggregate_type,
    aggregate_id,
    state,
    local_sequence
);
""";

    /// <summary>
    /// When a journal command moves to rejected, dependency_rejected or quarantined, its active
    /// overlay rows for the same business and node become discarded and take the journal row's
    /// updated_at_utc; discarded and canonicalized rows are left unchanged.
    /// </summary>
    private const string TriggerSql = """
CREATE TRIGGER trg_hybrid_edge_aggregate_overlay_terminal_discard
AFTER UPDATE OF transport_state
ON hybrid_edge_command_v2_journal
WHEN NEW.transport_state IN (
    'rejected',
    'dependency_rejected',
    'quarantined')
BEGIN
    UPDATE hybrid_edge_aggregate_overlays
    SET state = 'discarded',
        updated_at_utc = NEW.updated_at_utc
    WHERE operation_id = NEW.operation_id
      AND business_id = NEW.business_id
      AND node_id = NEW.node_id
      AND state = 'active';
END;
""";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Checked without a transaction; a recorded multi-aggregate migration takes precedence
        // even when this migration's marker is absent.
        if (await HybridEdgeMultiAggregateOverlayMigrationV2
                .IsAppliedAsync(
                    connection,
                    transaction: null,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            // Once the multi-aggregate migration is recorded, delegate to it
            // so that its schema is applied and validated as a whole.
            await HybridEdgeMultiAggregateOverlayMigrationV2
                .ApplyAsync(connection, cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // This first read runs outside any transaction, so the already-applied path takes no write
        // lock.
        int markerCount = await ReadMarkerCountAsync(
            connection,
            transaction: null,
            cancellationToken).ConfigureAwait(false);
        if (markerCount == 1)
        {
            await ValidateAsync(
                connection,
                transaction: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // Two or more rows with this id cannot be resolved to one state, so they are refused.
        if (markerCount != 0)
        {
            throw new InvalidDataException(
                "The Hybrid Edge aggregate overlay migration marker is ambiguous.");
        }
        // deferred: false takes the write lock at BEGIN, so concurrent appliers are serialized
        // here rather than racing to create the table.
        await using SqliteTransaction transaction =
            connection.BeginTransaction(deferred: false);
        try
        {
            // Re-read under the lock, because another connection may have applied the migration
            // after the first read; in that case only validation and commit remain.
            markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            if (markerCount == 1)
            {
                await ValidateAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(
                    cancellationToken).ConfigureAwait(false);
                return;
            }
            if (markerCount != 0)
            {
                throw new InvalidDataException(
                    "The Hybrid Edge aggregate overlay migration marker is ambiguous.");
            }
            await using SqliteCommand command =
                connection.CreateCommand();
            command.Transaction = transaction;
            // Table, index, trigger and marker insert run as one multi-statement command inside
            // the transaction, so they commit or roll back together; the index must come after the
            // table it covers.
            command.CommandText = TableSql + Environment.NewLine +
                IndexSql + Environment.NewLine + TriggerSql +
                Environment.NewLine + """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            command.Parameters.AddWithValue(
                "$migrationId",
                MigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // Validating before commit means a schema that SQLite stores differently from the
            // constants is rolled back instead of leaving a marker behind.
            await ValidateAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the rollback from being cancelled when the failure was
            // itself a cancellation; the original exception is then rethrown.
            await transaction.RollbackAsync(
                CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Requires exactly one marker and all three objects with matching DDL; a missing object reads
    /// as null and fails the comparison. It uses the caller's transaction, or none, so it sees the
    /// uncommitted DDL from ApplyAsync.
    /// </summary>
    private static async Task ValidateAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        int count = await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        if (count != 1)
        {
            throw new InvalidDataException(
                "The Hybrid Edge aggregate overlay migration marker is invalid.");
        }
        string? tableSql = await ReadSqlAsync(
            connection,
            transaction,
            "table",
            TableName,
            cancellationToken).ConfigureAwait(false);
        string? triggerSql = await ReadSqlAsync(
            connection,
            transaction,
            "trigger",
            TerminalDiscardTriggerName,
            cancellationToken).ConfigureAwait(false);
        string? indexSql = await ReadSqlAsync(
            connection,
            transaction,
            "index",
            "ix_hybrid_edge_aggregate_overlays_scope_sequence",
            cancellationToken).ConfigureAwait(false);
        if (!SqlEquals(tableSql, TableSql) ||
            !SqlEquals(indexSql, IndexSql) ||
            !SqlEquals(triggerSql, TriggerSql))
        {
            throw new InvalidDataException(
                "The Hybrid Edge aggregate overlay schema is invalid.");
        }
    }

    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command =
            connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM schema_migrations
WHERE id = $migrationId;
""";
        command.Parameters.AddWithValue(
            "$migrationId",
            MigrationId);
        object? value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        // COUNT(*) comes back from SQLite as a 64-bit integer, which is narrowed to int here.
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Returns null both when no row matches and when the sql column is NULL, since DBNull is not a
    /// string.
    /// </summary>
    private static async Task<string?> ReadSqlAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string type,
        string name,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand command =
            connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = $type
  AND name = $name
LIMIT 1;
""";
        command.Parameters.AddWithValue("$type", type);
        command.Parameters.AddWithValue("$name", name);
        object? value = await command.ExecuteScalarAsync(
            cancellationToken).ConfigureAwait(false);
        return value as string;
    }

    /// <summary>
    /// A null actual, meaning the object was not found, never equals the expected text.
    /// </summary>
    private static bool SqlEquals(
        string? actual,
        string expected)
        => actual is not null &&
            string.Equals(
                NormalizeSql(actual),
                NormalizeSql(expected),
                StringComparison.Ordinal);

    /// <summary>
    /// Example: "END;\n" becomes "END;" after collapsing whitespace and Trim, then "END" after
    /// TrimEnd. That matches sqlite_master, which stores the CREATE text without its final
    /// semicolon. Inner semicolons, such as the one after state = 'active', are kept on both sides.
    /// </summary>
    private static string NormalizeSql(string value)
        => Regex.Replace(value, @"\s+", " ")
            .Trim()
            .TrimEnd(';');
}
