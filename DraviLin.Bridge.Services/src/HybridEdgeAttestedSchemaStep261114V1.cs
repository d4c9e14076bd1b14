/*
 * Upgrades the print-authority trigger on hybrid_edge_operation_bound_print_authority_proof_v1 to
 * a version that also accepts 'order.items-fired' journal rows, and reports whether that upgrade
 * is in place. ApplyAsync first asks ValidateInstalledAsync. If the upgrade is missing, it
 * requires the preceding step to validate and its exact trigger text to be stored. It then
 * replaces the trigger, records MigrationId and validates again. All commands share the caller's
 * connection and transaction, so commit or rollback stays with the caller.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeAttestedSchemaStep261114V1
{
    internal const string MigrationId = "20261114_0100_attested_schema_step_261114_v1";
    /// <summary>
    /// An insert into the proof table aborts unless a journal row has the same operation_id, one of
    /// the listed command types, a NULL branch_id, and matching business, node, device, cloud
    /// bridge device, user, user scope hash and role version.
    /// </summary>
    internal const string ItemFireTriggerSql = """
        CREATE TRIGGER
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
                  'order.menu-amended',
                  'order.item-cancelled',
                  'order.item-quantity-updated',
                  'order.item-note-updated',
                  'order.item-options-replaced',
                  'order.items-fired',
                  'payment.manual-created',
                  'payment.cash-created',
                  'receipt.print-requested')
              AND journal.business_id = NEW.business_id
              AND journal.branch_id IS NULL
              AND journal.node_id = NEW.node_id
              AND journal.device_id = NEW.local_device_id
              AND journal.cloud_bridge_device_id =
                  NEW.cloud_bridge_device_id
              AND journal.user_id = NEW.user_id
              AND journal.user_scope_sha256 = NEW.user_scope_sha256
              AND journal.role_version = NEW.role_version)
        BEGIN
            SELECT RAISE(
                ABORT,
                'operation-bound print authority binding mismatch');
        END;
        """;

    /// <summary>
    /// Every step uses this one trigger name, so each upgrade replaces the trigger in place.
    /// </summary>
    private static string TriggerName =>
        "trg_hybrid_edge_operation_bound_print_authority_bound";

    /// <summary>
    /// A null read, meaning no trigger exists, is never current.
    /// </summary>
    internal static bool IsCurrentTriggerSql(string? sql) =>
        sql is not null && Collapse(sql) == Collapse(ItemFireTriggerSql);

    internal static async Task<bool> ValidateInstalledAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT EXISTS(SELECT 1 FROM sqlite_schema WHERE type='table' AND name='schema_migrations');
            """;
        // Without a schema_migrations table no step can be recorded, so the step counts as absent
        // rather than broken.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
        {
            return false;
        }

        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        command.Parameters.AddWithValue("$id", MigrationId);
        var markers = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        var exact = IsCurrentTriggerSql(await ReadTriggerSqlAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false));
        // Outcomes by example: zero markers with a differing trigger returns false, meaning not
        // yet applied. One marker with the exact trigger returns true. A marker without the exact
        // trigger, the exact trigger without a marker, or two markers all throw.
        if (markers == 0 && !exact)
        {
            return false;
        }

        if (markers != 1 || !exact)
        {
            throw new InvalidDataException(
                "The 26.11.14 attested schema step marker and exact schema do not match.");
        }

        return true;
    }

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ValidateInstalledAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // The attested 26.10.21 step with its exact trigger is the only accepted
        // predecessor. The replacement runs inside the caller's transaction.
        if (!await HybridEdgeAttestedSchemaStep2621V1.ValidateInstalledAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The 26.11.14 attested schema step needs the 26.10.21 step.");
        }

        // Only the predecessor's own text is accepted here; its IsCurrentTriggerSql would also
        // accept this step's trigger.
        if (!HybridEdgeAttestedSchemaStep2621V1.IsOwnTriggerSql(
                await ReadTriggerSqlAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false)))
        {
            throw new InvalidDataException(
                "The 26.11.14 attested schema step predecessor is not exact.");
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The drop, create and marker insert run as one batch inside the caller's transaction.
        command.CommandText = $"""
            DROP TRIGGER {TriggerName};
            {ItemFireTriggerSql}
            INSERT INTO schema_migrations(id,applied_at_utc) VALUES($id,$now);
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        // The "O" format writes round-trip ISO 8601 text of the current UTC time.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Reading the schema back confirms exactly one marker and a trigger that compares equal
        // after normalization.
        if (!await ValidateInstalledAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The 26.11.14 attested schema step was not installed.");
        }
    }

    private static string Collapse(string sql) =>
        HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .NormalizeSql(sql);

    private static async Task<string?> ReadTriggerSqlAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT sql FROM sqlite_schema WHERE type='trigger' AND name=$name;";
        command.Parameters.AddWithValue("$name", TriggerName);
        // Yields null when no trigger row matches; the as-cast also maps any non-string value to
        // null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;
    }
}
