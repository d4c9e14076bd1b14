/*
 * Creates, inside the caller's transaction, a STRICT SQLite table holding one identity row per
 * compact receipt, plus two triggers on it. The row is keyed by operation_id, and a cascading
 * foreign key ties it to the receipts table. One trigger rolls back any update. The other rolls
 * back an insert whose identity fields do not all equal those of the receipt row with the same
 * operation_id. ApplyCurrentSchemaAsync runs the schema script and then writes the migration
 * marker, both through ExecuteAsync on one transaction.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Adds the immediate operational compact identity foundation used by every
/// accepted Edge-first receipt.
/// </summary>
internal static class HybridEdgeCompactOperationalIdentityMigrationV1
{
    internal const string MigrationId =
        "20260831_0124_compact_operational_identity_v1";

    internal const string TableName =
        "hybrid_edge_command_v2_compact_operational_identities_v1";

    internal const string ImmutableTriggerName =
        "trg_he_compact_operational_identity_immutable_v1";

    internal const string InsertValidationTriggerName =
        "trg_he_compact_operational_identity_validate_v1";

    /// <summary>
    /// Names the three objects that CurrentSchemaSql creates: the table and its two triggers.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        TableName,
        ImmutableTriggerName,
        InsertValidationTriggerName
    ];

    /// <summary>
    /// Ordinal comparison makes membership checks case-sensitive and culture-independent.
    /// </summary>
    internal static readonly IReadOnlySet<string>
        UpgradeBoundaryObjectNames =
        RequiredSchemaObjects.ToHashSet(StringComparer.Ordinal);

    internal static readonly IReadOnlySet<string>
        UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            MigrationId
        };

    /// <summary>
    /// IF NOT EXISTS makes a rerun leave existing objects untouched, including an existing table
    /// with a different definition. RAISE(ROLLBACK) aborts the whole enclosing transaction, not
    /// just the statement. The GLOB test rejects any character outside 0-9a-f, so with the length
    /// check the hash must be exactly 64 lowercase hex digits. The insert trigger does not compare
    /// the envelope hash, so that column is checked only by its own constraints. Deletes are not
    /// blocked, and a receipt delete cascades here when SQLite foreign-key enforcement is on.
    /// </summary>
    internal const string CurrentSchemaSql = """
        CREATE TABLE IF NOT EXISTS
            hybrid_edge_command_v2_compact_operational_identities_v1 (
            operation_id TEXT NOT NULL PRIMARY KEY
                CHECK (
                    length(operation_id) = 36 AND
                    operation_id = lower(operation_id)),
            idempotency_key TEXT NOT NULL UNIQUE
                CHECK (length(idempotency_key) BETWEEN 1 AND 160),
            operational_envelope_sha256 TEXT NOT NULL
                CHECK (
                    length(operational_envelope_sha256) = 64 AND
                    operational_envelope_sha256 =
                        lower(operational_envelope_sha256) AND
                    operational_envelope_sha256
                        NOT GLOB '*[^0-9a-f]*'),
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL
                CHECK (length(node_id) BETWEEN 1 AND 128),
            receipt_id TEXT NOT NULL UNIQUE
                CHECK (length(receipt_id) BETWEEN 16 AND 128),
            local_sequence INTEGER NOT NULL UNIQUE
                CHECK (local_sequence > 0),
            FOREIGN KEY (operation_id)
                REFERENCES hybrid_edge_command_v2_compact_receipts(operation_id)
                ON DELETE CASCADE
        ) STRICT;

        CREATE TRIGGER IF NOT EXISTS
            trg_he_compact_operational_identity_immutable_v1
        BEFORE UPDATE ON
            hybrid_edge_command_v2_compact_operational_identities_v1
        BEGIN
            SELECT RAISE(
                ROLLBACK,
                'compact operational command identity is immutable');
        END;

        CREATE TRIGGER IF NOT EXISTS
            trg_he_compact_operational_identity_validate_v1
        BEFORE INSERT ON
            hybrid_edge_command_v2_compact_operational_identities_v1
        BEGIN
            SELECT CASE WHEN NOT EXISTS (
                SELECT 1
                FROM hybrid_edge_command_v2_compact_receipts AS receipt
                WHERE receipt.operation_id = NEW.operation_id
                  AND receipt.idempotency_key = NEW.idempotency_key
                  AND receipt.business_id = NEW.business_id
                  AND receipt.node_id = NEW.node_id
                  AND receipt.receipt_id = NEW.receipt_id
                  AND receipt.local_sequence = NEW.local_sequence)
            THEN RAISE(
                ROLLBACK,
                'compact operational identity does not match its receipt')
            END;
        END;
        """;

    /// <summary>
    /// INSERT OR IGNORE keeps the first marker row and its timestamp on repeat runs. The id literal
    /// equals MigrationId, and changing one alone would record a different marker.
    /// </summary>
    internal const string CurrentMarkerSql =
        "INSERT OR IGNORE INTO schema_migrations (id, applied_at_utc) VALUES ('20260831_0124_compact_operational_identity_v1', strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));";

    /// <summary>
    /// The schema runs before the marker, so a failed schema script throws before any marker is
    /// written. Committing or rolling back is left to the owner of the transaction.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Only the connection and transaction are checked; the token is passed through unchecked.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        await ExecuteAsync(
                connection,
                transaction,
                CurrentSchemaSql,
                cancellationToken)
            .ConfigureAwait(false);
        await ExecuteAsync(
                connection,
                transaction,
                CurrentMarkerSql,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string sql,
        CancellationToken cancellationToken)
    {
        // Disposal is awaited after execution. ExecuteNonQueryAsync runs every statement in a
        // multi-statement CommandText, which CurrentSchemaSql relies on.
        await using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
