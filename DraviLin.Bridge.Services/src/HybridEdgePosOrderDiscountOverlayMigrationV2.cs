/*
 * Creates the SQLite table that holds protected discount overlays for journaled commands, an index
 * for lookups by order scope, and a trigger that discards active overlays when their journal entry
 * reaches a terminal rejection state. CurrentSchemaSql holds the schema text, and ApplyAsync runs
 * the same DDL in one transaction while recording MigrationId in schema_migrations. Every
 * statement uses IF NOT EXISTS or INSERT OR IGNORE, so running ApplyAsync again on a migrated
 * database changes nothing.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderDiscountOverlayMigrationV2
{
    /// <summary>
    /// Row key in schema_migrations. Because the insert is INSERT OR IGNORE, a repeat run keeps the
    /// first applied_at_utc.
    /// </summary>
    internal const string MigrationId =
        "20260804_0050_hybrid_edge_order_discount_overlay_v2";

    /// <summary>
    /// Each overlay advances exactly one order version, so previous 4 requires resulting 5. The
    /// UNIQUE constraint on business, node, order and resulting version allows only one overlay per
    /// step. Hash columns must be 64 characters and the order sync id exactly 36. STRICT makes
    /// SQLite enforce the declared column types. When SQLite foreign-key enforcement is on,
    /// deleting a journal row cascades to its overlay.
    /// </summary>
    internal const string CurrentSchemaSql =
        """
        CREATE TABLE IF NOT EXISTS hybrid_edge_order_discount_overlays (
            operation_id TEXT PRIMARY KEY,
            receipt_id TEXT NOT NULL UNIQUE,
            local_sequence INTEGER NOT NULL UNIQUE,
            business_id INTEGER NOT NULL,
            node_id TEXT NOT NULL,
            order_stable_sync_id TEXT NOT NULL,
            command_type TEXT NOT NULL,
            previous_order_version INTEGER NOT NULL,
            resulting_order_version INTEGER NOT NULL,
            command_sha256 TEXT NOT NULL,
            result_sha256 TEXT NOT NULL,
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
                order_stable_sync_id,
                resulting_order_version),
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_journal(operation_id)
                ON DELETE CASCADE,
            CHECK (local_sequence > 0),
            CHECK (business_id > 0),
            CHECK (length(node_id) BETWEEN 1 AND 128),
            CHECK (length(order_stable_sync_id) = 36),
            CHECK (command_type IN (
                'order.discount-applied',
                'order.discount-reversed')),
            CHECK (previous_order_version >= 0),
            CHECK (resulting_order_version =
                previous_order_version + 1),
            CHECK (length(command_sha256) = 64),
            CHECK (length(result_sha256) = 64),
            CHECK (length(payload_sha256) = 64),
            CHECK (length(protection_key_id) BETWEEN 1 AND 128),
            CHECK (length(protected_payload_sha256) = 64),
            CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
            CHECK (state IN ('active', 'discarded', 'canonicalized'))
        ) STRICT;

        CREATE INDEX IF NOT EXISTS
            ix_hybrid_edge_order_discount_overlays_scope_order_sequence
        ON hybrid_edge_order_discount_overlays (
            business_id,
            node_id,
            order_stable_sync_id,
            state,
            local_sequence
        );

        CREATE TRIGGER IF NOT EXISTS
            trg_hybrid_edge_order_discount_overlay_terminal_discard
        AFTER UPDATE OF transport_state
        ON hybrid_edge_command_v2_journal
        WHEN NEW.transport_state IN (
            'rejected',
            'dependency_rejected',
            'quarantined')
        BEGIN
            UPDATE hybrid_edge_order_discount_overlays
            SET state = 'discarded',
                updated_at_utc = NEW.updated_at_utc
            WHERE operation_id = NEW.operation_id
              AND business_id = NEW.business_id
              AND node_id = NEW.node_id
              AND state = 'active';
        END;
        """;

    /// <summary>
    /// Applies the migration atomically: the table, index, trigger and migration record are either
    /// all committed or all rolled back.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Passing false requests a non-deferred transaction, so SQLite takes the write lock at
        // BEGIN rather than on first write.
        await using var transaction = connection.BeginTransaction(false);
        try
        {
            // One command carries several statements. Microsoft.Data.Sqlite runs them in order
            // within the same transaction.
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The trigger fires when a journal row's transport_state becomes rejected,
            // dependency_rejected or quarantined. Only overlays that are still active and match
            // the operation, business and node become discarded, taking the journal's
            // updated_at_utc. Canonicalized or already discarded rows stay untouched. The $$ raw
            // string treats single braces and $ names literally, so $migrationId and $appliedAtUtc
            // remain SQLite parameters.
            command.CommandText =
                $$"""
                CREATE TABLE IF NOT EXISTS hybrid_edge_order_discount_overlays (
                    operation_id TEXT PRIMARY KEY,
                    receipt_id TEXT NOT NULL UNIQUE,
                    local_sequence INTEGER NOT NULL UNIQUE,
                    business_id INTEGER NOT NULL,
                    node_id TEXT NOT NULL,
                    order_stable_sync_id TEXT NOT NULL,
                    command_type TEXT NOT NULL,
                    previous_order_version INTEGER NOT NULL,
                    resulting_order_version INTEGER NOT NULL,
                    command_sha256 TEXT NOT NULL,
                    result_sha256 TEXT NOT NULL,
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
                        order_stable_sync_id,
                        resulting_order_version),
                    FOREIGN KEY (operation_id)
                        REFERENCES hybrid_edge_command_v2_journal(operation_id)
                        ON DELETE CASCADE,
                    CHECK (local_sequence > 0),
                    CHECK (business_id > 0),
                    CHECK (length(node_id) BETWEEN 1 AND 128),
                    CHECK (length(order_stable_sync_id) = 36),
                    CHECK (command_type IN (
                        'order.discount-applied',
                        'order.discount-reversed')),
                    CHECK (previous_order_version >= 0),
                    CHECK (resulting_order_version =
                        previous_order_version + 1),
                    CHECK (length(command_sha256) = 64),
                    CHECK (length(result_sha256) = 64),
                    CHECK (length(payload_sha256) = 64),
                    CHECK (length(protection_key_id) BETWEEN 1 AND 128),
                    CHECK (length(protected_payload_sha256) = 64),
                    CHECK (length(protected_payload_blob) BETWEEN 1 AND 1052672),
                    CHECK (state IN ('active', 'discarded', 'canonicalized'))
                ) STRICT;

                CREATE INDEX IF NOT EXISTS
                    ix_hybrid_edge_order_discount_overlays_scope_order_sequence
                ON hybrid_edge_order_discount_overlays (
                    business_id,
                    node_id,
                    order_stable_sync_id,
                    state,
                    local_sequence
                );

                CREATE TRIGGER IF NOT EXISTS
                    trg_hybrid_edge_order_discount_overlay_terminal_discard
                AFTER UPDATE OF transport_state
                ON hybrid_edge_command_v2_journal
                WHEN NEW.transport_state IN (
                    'rejected',
                    'dependency_rejected',
                    'quarantined')
                BEGIN
                    UPDATE hybrid_edge_order_discount_overlays
                    SET state = 'discarded',
                        updated_at_utc = NEW.updated_at_utc
                    WHERE operation_id = NEW.operation_id
                      AND business_id = NEW.business_id
                      AND node_id = NEW.node_id
                      AND state = 'active';
                END;

                INSERT OR IGNORE INTO schema_migrations (
                    id,
                    applied_at_utc
                ) VALUES (
                    $migrationId,
                    $appliedAtUtc
                );
                """;
            // Bound as parameters rather than placed in the SQL text.
            command.Parameters.AddWithValue("$migrationId", MigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled caller token cannot stop it, and
            // the bare throw rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }
}
