/*
 * Creates, in one transaction, the SQLite table that holds one Cloud print claim per local source
 * operation. It also adds triggers that reject every update and reject deletes unless a
 * tenant-reset flag is set, an index for tenant lookups, and a row in schema_migrations that
 * records this migration. ApplyCurrentSchemaAsync only delegates to ApplyAsync. Each DDL statement
 * uses IF NOT EXISTS, so a rerun does not fail on objects that already exist.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns the immutable table that maps a local operation ID to one Cloud claim.
/// </summary>
internal static class HybridEdgeLocalOperationBoundPrintCloudClaimMigrationV1
{
    /// <summary>
    /// Written to schema_migrations.id by ApplyAsync; changing it would record this migration again
    /// under a new id on a database that already has it.
    /// </summary>
    internal const string MigrationId =
        "20260820_0103_local_operation_bound_cloud_print_claims_v1";

    /// <summary>
    /// Must match the table name written literally in the SQL below, since that SQL does not read
    /// this constant.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_local_operation_bound_cloud_print_claims_v1";

    internal static Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        return ApplyAsync(connection, cancellationToken);
    }

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Passing false asks for a non-deferred transaction, so the table, triggers, index and
        // migration row commit or roll back as one unit.
        var transaction = connection.BeginTransaction(false);

        try
        {
            var command = connection.CreateCommand();
            await using (command.ConfigureAwait(false))
            {
                command.Transaction = transaction;
                // Microsoft.Data.Sqlite runs every statement in this text in one ExecuteNonQuery
                // call. The checks reject empty or padded ids: ' A1' fails because it differs from
                // trim(' A1'). The three GUID columns must be 36-character lowercase text, the
                // hyphenated GUID form. The delete trigger fires only when no local_node_metadata
                // row has that reset key with value '1', so deletes succeed only while a tenant
                // reset is flagged. schema_migrations must already exist, or the insert fails and
                // the whole batch rolls back.
                command.CommandText = """
                CREATE TABLE IF NOT EXISTS
                    hybrid_edge_local_operation_bound_cloud_print_claims_v1 (
                        source_operation_id TEXT PRIMARY KEY CHECK (
                            length(source_operation_id) BETWEEN 1 AND 160 AND
                            source_operation_id = trim(source_operation_id)),
                        business_id INTEGER NOT NULL CHECK (business_id > 0),
                        node_id TEXT NOT NULL CHECK (
                            length(node_id) BETWEEN 1 AND 128 AND
                            node_id = trim(node_id)),
                        cloud_bridge_device_id TEXT NOT NULL CHECK (
                            length(cloud_bridge_device_id) = 36 AND
                            cloud_bridge_device_id =
                                lower(cloud_bridge_device_id)),
                        first_cloud_job_id INTEGER NOT NULL CHECK (
                            first_cloud_job_id > 0),
                        first_lineage_receipt_id TEXT NOT NULL CHECK (
                            length(first_lineage_receipt_id) = 36 AND
                            first_lineage_receipt_id =
                                lower(first_lineage_receipt_id)),
                        first_cloud_execution_attempt_id TEXT NOT NULL CHECK (
                            length(first_cloud_execution_attempt_id) = 36 AND
                            first_cloud_execution_attempt_id =
                                lower(first_cloud_execution_attempt_id)),
                        claimed_at_utc TEXT NOT NULL
                    );

                CREATE TRIGGER IF NOT EXISTS
                    trg_local_operation_bound_cloud_print_claim_immutable
                BEFORE UPDATE ON
                    hybrid_edge_local_operation_bound_cloud_print_claims_v1
                BEGIN
                    SELECT RAISE(
                        ABORT,
                        'operation-bound Cloud print claim is immutable');
                END;

                CREATE TRIGGER IF NOT EXISTS
                    trg_local_operation_bound_cloud_print_claim_delete_guard
                BEFORE DELETE ON
                    hybrid_edge_local_operation_bound_cloud_print_claims_v1
                WHEN EXISTS (
                    SELECT 1
                    FROM local_node_metadata
                    WHERE key =
                        'hybrid_edge_tenant_reset_in_progress_v1'
                      AND value = '1') = 0
                BEGIN
                    SELECT RAISE(
                        ABORT,
                        'operation-bound Cloud print claim is immutable');
                END;

                CREATE INDEX IF NOT EXISTS
                    ix_local_operation_bound_cloud_print_claim_tenant
                ON hybrid_edge_local_operation_bound_cloud_print_claims_v1 (
                    business_id, node_id, cloud_bridge_device_id);

                INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
                VALUES ($migrationId, $appliedAtUtc);
                """;
                command.Parameters.AddWithValue(
                    "$migrationId",
                    MigrationId);
                // The round-trip "O" format keeps the offset and sub-second precision in the
                // stored text.
                command.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                await command
                    .ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token caused the
            // failure; the original exception is then rethrown.
            await transaction
                .RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs after either commit or rollback.
            await transaction.DisposeAsync().ConfigureAwait(false);
        }
    }
}
