/*
 * Replaces the delete-guard triggers on four operation-admission tables so that a delete is rolled
 * back unless local_node_metadata marks a tenant reset as in progress. The main admission table
 * also permits prune deletes of receipted rows that no head still points to. ApplyAsync runs the
 * trigger scripts, records the migration id and validates the stored trigger text inside one
 * immediate transaction, rolling all of it back on any failure. HasInstalledMarkerAsync and
 * IsCompatibleTenantResetDeleteGuard check for the recorded marker and recognise these triggers by
 * type, name and text.
 */
namespace DraviLin.Bridge.Services;

/// <summary>
/// Allows tenant reset to clear the operation-admission ledger
/// without weakening ordinary delete protection.
/// </summary>
internal static class HybridEdgeOperationAdmissionTenantResetDeleteGuardMigrationV3
{
    /// <summary>
    /// Key written to schema_migrations, and the value HasInstalledMarkerAsync looks up.
    /// </summary>
    internal const string MigrationId =
        "20260822_2350_hybrid_edge_operation_admission_tenant_reset_delete_guards_v3";

    /// <summary>
    /// Must match the literal inside every trigger script, because validation and the compatibility
    /// check both look for this exact text in the stored trigger SQL.
    /// </summary>
    private const string TenantResetMetadataKey =
        "hybrid_edge_tenant_reset_in_progress_v1";

    /// <summary>
    /// Names of the triggers created by TriggerSql, kept in step with the scripts so that
    /// ValidateAsync checks each one.
    /// </summary>
    private static readonly HashSet<string> TriggerNames =
    [
        "trg_hybrid_edge_operation_admission_v3_active_delete_guard",
        "trg_hybrid_edge_operation_admission_v3_head_delete_guard",
        "trg_hybrid_edge_operation_admission_v3_activation_delete_guard",
        "trg_hybrid_edge_operation_admission_v3_delete_guard"
    ];

    /// <summary>
    /// Each script drops and recreates one trigger, so applying it twice leaves a single current
    /// definition. RAISE(ROLLBACK) aborts the delete and rolls back the caller's whole transaction,
    /// not just the statement. In the last script a delete passes when the tenant-reset flag is
    /// '1', or when the retention-prune flag is '1', a compact receipt exists for the row's
    /// operation_id and no head's latest hash equals its admission hash.
    /// </summary>
    private static readonly string[] TriggerSql =
    [
        """
DROP TRIGGER IF EXISTS trg_hybrid_edge_operation_admission_v3_active_delete_guard;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_active_delete_guard
BEFORE DELETE ON hybrid_edge_operation_admission_v3_active_generation
WHEN NOT EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission active generation cannot be deleted');
END;
""",
        """
DROP TRIGGER IF EXISTS trg_hybrid_edge_operation_admission_v3_head_delete_guard;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_head_delete_guard
BEFORE DELETE ON hybrid_edge_operation_admission_v3_heads
WHEN NOT EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission head cannot be deleted');
END;
""",
        """
DROP TRIGGER IF EXISTS trg_hybrid_edge_operation_admission_v3_activation_delete_guard;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_activation_delete_guard
BEFORE DELETE ON hybrid_edge_operation_admission_v3_activations
WHEN NOT EXISTS (
    SELECT 1 FROM local_node_metadata
    WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1')
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission activation cannot be deleted');
END;
""",
        """
DROP TRIGGER IF EXISTS trg_hybrid_edge_operation_admission_v3_delete_guard;
CREATE TRIGGER trg_hybrid_edge_operation_admission_v3_delete_guard
BEFORE DELETE ON hybrid_edge_operation_admission_v3
WHEN NOT (
    EXISTS (
        SELECT 1 FROM local_node_metadata
        WHERE key = 'hybrid_edge_tenant_reset_in_progress_v1'
          AND value = '1')
    OR (
        EXISTS (
            SELECT 1
            FROM local_node_metadata
            WHERE key = 'hybrid_edge_retention_prune_in_progress_v1'
              AND value = '1')
        AND EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_compact_receipts AS receipt
            WHERE receipt.operation_id = OLD.operation_id)
        AND NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_operation_admission_v3_heads AS head
            WHERE head.latest_admission_record_sha256 =
                OLD.admission_record_sha256)))
BEGIN
    SELECT RAISE(
        ROLLBACK,
        'hybrid edge operation admission proof cannot be deleted');
END;
"""
    ];

    internal static async Task ApplyAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // An immediate transaction takes the write lock up front, so no other writer can
        // interleave between the drops and creates.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            foreach (var sql in TriggerSql)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // This is an upsert, so re-running the migration refreshes applied_at_utc instead of
            // failing on the existing id.
            await using var recordCommand = connection.CreateCommand();
            recordCommand.Transaction = transaction;
            recordCommand.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($id, $now)
ON CONFLICT(id) DO UPDATE SET
    applied_at_utc = excluded.applied_at_utc;
""";
            recordCommand.Parameters.AddWithValue("$id", MigrationId);
            recordCommand.Parameters.AddWithValue(
                "$now",
                DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
            await recordCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // Validation runs before commit, so a trigger missing the reset key throws and the
            // catch undoes every drop, create and marker write.
            await ValidateAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None ensures the rollback still runs when the failure was itself a
            // cancellation.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    internal static async Task<bool> HasInstalledMarkerAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(*)
FROM schema_migrations
WHERE id = $id;
""";
        command.Parameters.AddWithValue("$id", MigrationId);

        // Returns true only when exactly one row carries the id. The upsert's ON CONFLICT(id)
        // needs a unique constraint on id, so the count is 0 or 1.
        return Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 1L;
    }

    /// <summary>
    /// All three tests are ordinal and case-sensitive. For example, a listed trigger whose SQL
    /// lacks the reset key returns false, and so does an object type of "TRIGGER".
    /// </summary>
    internal static bool IsCompatibleTenantResetDeleteGuard(
        string objectName,
        string objectType,
        string actualSql) =>
        string.Equals(objectType, "trigger", StringComparison.Ordinal) &&
        TriggerNames.Contains(objectName) &&
        actualSql.Contains(TenantResetMetadataKey, StringComparison.Ordinal);

    private static async Task ValidateAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        foreach (var name in TriggerNames)
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT sql
FROM sqlite_master
WHERE type = 'trigger' AND name = $name;
""";
            command.Parameters.AddWithValue("$name", name);
            // If no row matches, the scalar is null and Convert.ToString yields an empty string,
            // so a missing trigger fails the whitespace check below.
            var sql = Convert.ToString(
                await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
            if (string.IsNullOrWhiteSpace(sql) ||
                !sql.Contains(TenantResetMetadataKey, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The operation-admission tenant reset delete guard migration is invalid.");
            }
        }
    }
}
