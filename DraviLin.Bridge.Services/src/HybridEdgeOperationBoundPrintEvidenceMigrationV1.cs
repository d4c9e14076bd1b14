/*
 * Creates the print evidence table and a trigger that blocks updates to it, then records the
 * migration id in schema_migrations. All three statements run as one command inside one
 * transaction, and ApplyCurrentSchemaAsync simply delegates to ApplyAsync.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Creates the fixed operation-bound print evidence table.
/// </summary>
internal static class HybridEdgeOperationBoundPrintEvidenceMigrationV1
{
    internal const string MigrationId = "20260806_0065_operation_bound_print_evidence_v1";
    internal const string TableName = "hybrid_edge_operation_bound_print_evidence_v1";

    internal static Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken) => ApplyAsync(connection, cancellationToken);

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // BeginTransaction needs an already open connection, and either all three statements apply
        // or none do.
        await using var transaction = connection.BeginTransaction();
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // IF NOT EXISTS and INSERT OR IGNORE make a rerun a no-op. schema_migrations must
            // already exist or the command fails and rolls back. Rows can be deleted, including by
            // cascade from the journal, but never updated.
            command.CommandText = """
CREATE TABLE IF NOT EXISTS
    hybrid_edge_operation_bound_print_evidence_v1 (
        operation_id TEXT PRIMARY KEY,
        business_id INTEGER NOT NULL CHECK (business_id > 0),
        node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
        local_device_id TEXT NOT NULL CHECK (length(local_device_id) BETWEEN 1 AND 128),
        cloud_bridge_device_id TEXT NOT NULL CHECK (length(cloud_bridge_device_id) = 36),
        evidence_json TEXT NOT NULL CHECK (length(evidence_json) BETWEEN 2 AND 524288),
        evidence_sha256 TEXT NOT NULL CHECK (
            length(evidence_sha256) = 64 AND
            evidence_sha256 = lower(evidence_sha256) AND
            evidence_sha256 NOT GLOB '*[^0-9a-f]*'),
        created_at_utc TEXT NOT NULL,
        FOREIGN KEY (operation_id)
            REFERENCES hybrid_edge_command_v2_journal(operation_id)
            ON DELETE CASCADE
    );

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_operation_bound_print_evidence_immutable
BEFORE UPDATE ON hybrid_edge_operation_bound_print_evidence_v1
BEGIN
    SELECT RAISE(ABORT, 'operation-bound print evidence is immutable');
END;

INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            command.Parameters.AddWithValue("$migrationId", MigrationId);
            // Stored as a round-trip "O" UTC string.
            command.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback complete even after the caller's token was
            // cancelled, and the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
