/*
 * Creates and maintains the table that attaches a local order head to a cloud canonical order id.
 * An update trigger makes the rows immutable, and an insert trigger aborts any row with no
 * matching acknowledged order command in hybrid_edge_command_v2_journal. The insert trigger has
 * two forms: the legacy form requires an order.created command, while the current form accepts any
 * acknowledged command of that order. ApplyCurrentSchemaAsync builds the schema and stamps the
 * migration, and ReplaceCurrentInsertValidationTriggerAsync swaps an existing trigger to the
 * current form. Both forms are checked by comparing the trigger's stored SQL text in sqlite_schema
 * against the expected constant.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Attaches a local order head to the canonical order id the cloud assigned it. Each attachment
/// is bound to an acknowledged journal command of that order and to the authority generation that
/// proved it.
/// </summary>
internal static class HybridEdgeCanonicalOrderHeadAttachmentMigrationV1
{
    /// <summary>
    /// Recorded in schema_migrations; ON CONFLICT DO NOTHING keeps the first applied time when it
    /// is stamped again.
    /// </summary>
    internal const string MigrationId = "20260907_0125_canonical_order_head_attachment_v1";
    internal const string TableName = "hybrid_edge_canonical_order_head_attachments";
    internal const string InsertValidationTriggerName = "trg_he_canonical_order_head_attachment_validate_insert";
    internal const string ImmutableTriggerName = "trg_he_canonical_order_head_attachment_immutable";
    internal const string OrderIndexName = "ix_he_canonical_order_head_attachment_order";

    /// <summary>
    /// The primary key includes canonical_order_id and operation_id, so one order head can hold
    /// several rows that differ by canonical id or source command. The trigger aborts updates only,
    /// so deletes are not blocked.
    /// </summary>
    private const string TableSql = """
        CREATE TABLE IF NOT EXISTS hybrid_edge_canonical_order_head_attachments (
            business_id INTEGER NOT NULL CHECK (business_id > 0),
            node_id TEXT NOT NULL CHECK (length(node_id) BETWEEN 1 AND 128),
            order_stable_sync_id TEXT NOT NULL,
            canonical_order_id INTEGER NOT NULL CHECK (canonical_order_id > 0),
            operation_id TEXT NOT NULL,
            authority_generation_id TEXT NOT NULL,
            order_version INTEGER NOT NULL,
            attached_at_utc TEXT NOT NULL,
            PRIMARY KEY (business_id, node_id, order_stable_sync_id, canonical_order_id, operation_id)
        );
        CREATE INDEX IF NOT EXISTS ix_he_canonical_order_head_attachment_order
            ON hybrid_edge_canonical_order_head_attachments (business_id, node_id, canonical_order_id);
        CREATE TRIGGER IF NOT EXISTS trg_he_canonical_order_head_attachment_immutable
        BEFORE UPDATE ON hybrid_edge_canonical_order_head_attachments
        BEGIN
            SELECT RAISE(ABORT, 'canonical order head attachment is immutable');
        END;
        """;

    /// <summary>
    /// The released form accepted only the order-create command as the attachment source.
    /// </summary>
    private const string LegacyInsertValidationTriggerSql = """
        CREATE TRIGGER trg_he_canonical_order_head_attachment_validate_insert
        BEFORE INSERT ON hybrid_edge_canonical_order_head_attachments
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.operation_id
              AND journal.business_id = NEW.business_id
              AND journal.node_id = NEW.node_id
              AND journal.aggregate_type = 'order'
              AND journal.aggregate_id = NEW.order_stable_sync_id
              AND journal.command_type = 'order.created'
              AND journal.transport_state = 'acked')
        BEGIN
            SELECT RAISE(ABORT, 'canonical order head attachment source is invalid');
        END
        """;

    /// <summary>
    /// The current form accepts any acknowledged command of the order, so a generic primary-order
    /// refresh can attach the head as well.
    /// </summary>
    private const string CurrentInsertValidationTriggerSql = """
        CREATE TRIGGER trg_he_canonical_order_head_attachment_validate_insert
        BEFORE INSERT ON hybrid_edge_canonical_order_head_attachments
        WHEN NOT EXISTS (
            SELECT 1
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = NEW.operation_id
              AND journal.business_id = NEW.business_id
              AND journal.node_id = NEW.node_id
              AND journal.aggregate_type = 'order'
              AND journal.aggregate_id = NEW.order_stable_sync_id
              AND journal.transport_state = 'acked')
        BEGIN
            SELECT RAISE(ABORT, 'canonical order head attachment source is invalid');
        END
        """;

    /// <summary>
    /// These four object names must all exist for the current schema.
    /// </summary>
    internal static readonly string[] RequiredSchemaObjects =
    [
        TableName,
        OrderIndexName,
        ImmutableTriggerName,
        InsertValidationTriggerName
    ];

    /// <summary>
    /// Ordinal comparison makes these name lookups case-sensitive.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        RequiredSchemaObjects.ToHashSet(StringComparer.Ordinal);

    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>([MigrationId], StringComparer.Ordinal);

    /// <summary>
    /// Creates the table, its guards and the current validation trigger, and records the marker.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The trigger constant has no IF NOT EXISTS, so it matches the text that validation
        // expects. Here it is rewritten so a rerun is a no-op; an existing trigger in the legacy
        // form is therefore left as it is. The appended ";\n" ends the trigger statement so the
        // INSERT runs as a separate statement.
        command.CommandText = TableSql + "\n" + CurrentInsertValidationTriggerSql.Replace(
                "CREATE TRIGGER ",
                "CREATE TRIGGER IF NOT EXISTS ",
                StringComparison.Ordinal) + ";\n" + """
            INSERT INTO schema_migrations (id, applied_at_utc)
            VALUES ($id, $now)
            ON CONFLICT (id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        // The round-trip "O" format keeps the offset and full precision.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws InvalidDataException unless the stored trigger text matches the current form.
    /// </summary>
    internal static Task ValidateCurrentInsertValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        ValidateInsertValidationTriggerAsync(
            connection,
            transaction,
            CurrentInsertValidationTriggerSql,
            cancellationToken);

    /// <summary>
    /// Same check against the legacy form, which only accepts order.created commands as the source.
    /// </summary>
    internal static Task ValidateLegacyInsertValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken) =>
        ValidateInsertValidationTriggerAsync(
            connection,
            transaction,
            LegacyInsertValidationTriggerSql,
            cancellationToken);

    /// <summary>
    /// Swaps the validation trigger for its current form inside the caller's transaction.
    /// </summary>
    internal static async Task ReplaceCurrentInsertValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // IF EXISTS lets this also run when the trigger is missing. The create uses the exact
        // constant text, so the check that follows can match it. Rollback on failure is left to
        // the caller's transaction.
        command.CommandText =
            $"DROP TRIGGER IF EXISTS {InsertValidationTriggerName};\n{CurrentInsertValidationTriggerSql};";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Checking inside the same transaction means a mismatch throws before the caller commits.
        await ValidateCurrentInsertValidationTriggerAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task ValidateInsertValidationTriggerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string expectedSql,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT sql FROM sqlite_schema WHERE type = 'trigger' AND name = $name;";
        command.Parameters.AddWithValue("$name", InsertValidationTriggerName);
        // The "as string" cast yields null when no trigger row exists, and that case is treated as
        // a mismatch.
        var actual = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) as string;
        // Both texts pass through the same normaliser and are then compared ordinally.
        if (actual is null ||
            !string.Equals(
                LocalNodeDatabaseService.NormalizeSchemaSql(actual),
                LocalNodeDatabaseService.NormalizeSchemaSql(expectedSql),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The canonical-order head attachment validation trigger is not the expected form.");
        }
    }
}
