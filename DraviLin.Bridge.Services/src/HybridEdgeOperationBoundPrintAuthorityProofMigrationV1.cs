/*
 * Creates, in one SQLite transaction, a table that holds one proof row per journaled operation.
 * Each row pins the user identity, the identity and printer settings bundles (generation, snapshot
 * version, payload hash) and a proof hash. Triggers tie each insert to a matching command-journal
 * row, block updates, and block deletes unless a tenant reset flag is set in node metadata. The
 * same batch records the migration id, and each statement uses IF NOT EXISTS or OR IGNORE, so a
 * rerun leaves existing objects and the first timestamp as they are.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOperationBoundPrintAuthorityProofMigrationV1
{
    /// <summary>
    /// Key written to schema_migrations to mark this step as applied.
    /// </summary>
    internal const string MigrationId =
        "20260813_0082_operation_bound_print_authority_proof_v1";

    /// <summary>
    /// The SQL below writes this table name out in full and does not read it from this constant.
    /// </summary>
    internal const string TableName =
        "hybrid_edge_operation_bound_print_authority_proof_v1";

    /// <summary>
    /// Brings the schema up to date by running the single migration step below.
    /// </summary>
    internal static Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        return ApplyAsync(connection, cancellationToken);
    }

    /// <summary>
    /// The connection must already be open. The final INSERT fails unless schema_migrations exists,
    /// and that failure rolls back the whole batch.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The DDL and the migration record commit or roll back together, so a failure can't leave
        // the table without its triggers or record an id for a half-built schema.
        await using var transaction = connection.BeginTransaction();

        try
        {
            await using var command = connection.CreateCommand();

            // Microsoft.Data.Sqlite requires commands on a connection with an active transaction
            // to be enlisted in it, or execution throws.
            command.Transaction = transaction;
            // Hash and generation columns must hold exactly 64 lowercase hex characters: lower()
            // rejects uppercase and NOT GLOB '*[^0-9a-f]*' rejects anything else, so 'AB…' and
            // 'zz…' both fail. An insert aborts unless the journal has a row with the same
            // operation id, one of five order or payment command types, a null branch, and equal
            // business, node, device (local_device_id against device_id), cloud bridge device,
            // user, scope hash and role version. The delete guard fires when no metadata row has
            // the reset key set to '1'.
            command.CommandText = @"CREATE TABLE IF NOT EXISTS
    hybrid_edge_operation_bound_print_authority_proof_v1 (
        operation_id TEXT PRIMARY KEY,
        business_id INTEGER NOT NULL CHECK (business_id > 0),
        node_id TEXT NOT NULL
            CHECK (length(node_id) BETWEEN 1 AND 128),
        local_device_id TEXT NOT NULL
            CHECK (length(local_device_id) BETWEEN 1 AND 128),
        cloud_bridge_device_id TEXT NOT NULL
            CHECK (length(cloud_bridge_device_id) = 36),
        user_id TEXT NOT NULL CHECK (length(user_id) = 36),
        user_scope_sha256 TEXT NOT NULL CHECK (
            length(user_scope_sha256) = 64 AND
            user_scope_sha256 = lower(user_scope_sha256) AND
            user_scope_sha256 NOT GLOB '*[^0-9a-f]*'),
        role_version INTEGER NOT NULL CHECK (role_version > 0),
        identity_bundle_type TEXT NOT NULL CHECK (
            identity_bundle_type =
                'pos-identity-settings-read-v1'),
        identity_generation_id TEXT NOT NULL CHECK (
            length(identity_generation_id) = 64 AND
            identity_generation_id =
                lower(identity_generation_id) AND
            identity_generation_id NOT GLOB '*[^0-9a-f]*'),
        identity_snapshot_version TEXT NOT NULL CHECK (
            length(identity_snapshot_version)
                BETWEEN 1 AND 128),
        identity_payload_sha256 TEXT NOT NULL CHECK (
            length(identity_payload_sha256) = 64 AND
            identity_payload_sha256 =
                lower(identity_payload_sha256) AND
            identity_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
        printer_bundle_type TEXT NOT NULL CHECK (
            printer_bundle_type =
                'pos-printer-settings-read-v1'),
        printer_generation_id TEXT NOT NULL CHECK (
            length(printer_generation_id) = 64 AND
            printer_generation_id =
                lower(printer_generation_id) AND
            printer_generation_id NOT GLOB '*[^0-9a-f]*'),
        printer_snapshot_version TEXT NOT NULL CHECK (
            length(printer_snapshot_version)
                BETWEEN 1 AND 128),
        printer_payload_sha256 TEXT NOT NULL CHECK (
            length(printer_payload_sha256) = 64 AND
            printer_payload_sha256 =
                lower(printer_payload_sha256) AND
            printer_payload_sha256 NOT GLOB '*[^0-9a-f]*'),
        proof_sha256 TEXT NOT NULL CHECK (
            length(proof_sha256) = 64 AND
            proof_sha256 = lower(proof_sha256) AND
            proof_sha256 NOT GLOB '*[^0-9a-f]*'),
        created_at_utc TEXT NOT NULL,
        FOREIGN KEY (operation_id)
            REFERENCES hybrid_edge_command_v2_journal(
                operation_id)
            ON DELETE CASCADE
    );

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_operation_bound_print_authority_bound
BEFORE INSERT ON
    hybrid_edge_operation_bound_print_authority_proof_v1
WHEN NOT EXISTS (
    SELECT 1
    FROM hybrid_edge_command_v2_journal journal
    WHERE journal.operation_id = NEW.operation_id
      AND journal.command_type IN (
          'order.created',
          'order.item-added',
          'order.item-cancelled',
          'payment.manual-created',
          'payment.cash-created')
      AND journal.business_id = NEW.business_id
      AND journal.branch_id IS NULL
      AND journal.node_id = NEW.node_id
      AND journal.device_id = NEW.local_device_id
      AND journal.cloud_bridge_device_id =
          NEW.cloud_bridge_device_id
      AND journal.user_id = NEW.user_id
      AND journal.user_scope_sha256 =
          NEW.user_scope_sha256
      AND journal.role_version = NEW.role_version)
BEGIN
    SELECT RAISE(
        ABORT,
        'operation-bound print authority binding mismatch');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_operation_bound_print_authority_immutable
BEFORE UPDATE ON
    hybrid_edge_operation_bound_print_authority_proof_v1
BEGIN
    SELECT RAISE(
        ABORT,
        'operation-bound print authority proof is immutable');
END;

CREATE TRIGGER IF NOT EXISTS
    trg_hybrid_edge_operation_bound_print_authority_delete_guard
BEFORE DELETE ON
    hybrid_edge_operation_bound_print_authority_proof_v1
WHEN EXISTS (
    SELECT 1
    FROM local_node_metadata
    WHERE key =
        'hybrid_edge_tenant_reset_in_progress_v1'
      AND value = '1') = 0
BEGIN
    SELECT RAISE(
        ABORT,
        'operation-bound print authority proof is immutable');
END;

CREATE INDEX IF NOT EXISTS
    ix_hybrid_edge_operation_bound_print_authority_tenant
ON hybrid_edge_operation_bound_print_authority_proof_v1 (
    business_id, node_id, local_device_id);

INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);";

            // The timestamp uses the "O" round-trip format, so it is ISO 8601 UTC text such as
            // 2024-01-02T03:04:05.0000000+00:00.
            command.Parameters.AddWithValue("$migrationId", MigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O")
            );

            // Microsoft.Data.Sqlite runs every statement in the command text, in order, so the
            // table exists before its triggers and index are created.
            await command
                .ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // Commit uses the caller's token, and a cancellation here is handled by the catch
            // below.
            await transaction
                .CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // Rollback ignores cancellation, so a cancelled or failed run still undoes the partial
            // batch. The bare throw that follows keeps the original exception and its stack.
            await transaction
                .RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);

            throw;
        }
    }
}
