/*
 * Upgrades the same print-authority trigger from a seven-type version to one that also admits
 * 'order.item-quantity-updated', 'order.item-note-updated' and 'order.item-options-replaced', and
 * reports whether the upgrade is in place. ApplyAsync returns early when ValidateInstalledAsync
 * says so. Otherwise it requires the earlier step to validate and the stored trigger to match the
 * inline predecessor text, then replaces the trigger, records MigrationId and validates again.
 * Validation accepts either this step's trigger or the next step's, so a database already moved on
 * by the next step still counts as having this one. All work shares the caller's connection and
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeAttestedSchemaStep2621V1
{
    internal const string MigrationId = "20261028_0100_attested_schema_step_2621_v1";
    /// <summary>
    /// This guard matches the next step's trigger except that it lacks 'order.items-fired'. Editing
    /// this text changes what IsOwnTriggerSql accepts, and so whether the next step may run.
    /// </summary>
    internal const string ItemChangeTriggerSql = """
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

    private static string TriggerName =>
        "trg_hybrid_edge_operation_bound_print_authority_bound";

    /// <summary>
    /// Accepting the successor's trigger keeps this step validating true after the next step
    /// recreates the shared trigger, because this step's marker row stays. Example: a marker plus
    /// the trigger containing 'order.items-fired' passes here but fails IsOwnTriggerSql.
    /// </summary>
    internal static bool IsCurrentTriggerSql(string? sql) =>
        IsOwnTriggerSql(sql)
        || HybridEdgeAttestedSchemaStep261114V1.IsCurrentTriggerSql(sql);

    /// <summary>
    /// This is an exact match on this step's text only; the next step uses it as its predecessor
    /// check.
    /// </summary>
    internal static bool IsOwnTriggerSql(string? sql) =>
        sql is not null && Collapse(sql) == Collapse(ItemChangeTriggerSql);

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
        // A database without schema_migrations reports this step as absent.
        if (Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) == 0)
        {
            return false;
        }

        command.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE id=$id;";
        // The parameter is added only after the first query, which has no placeholders; the same
        // command then reruns with the new text.
        command.Parameters.AddWithValue("$id", MigrationId);
        var markers = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
        var exact = IsCurrentTriggerSql(await ReadTriggerSqlAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false));
        // Outcomes: no marker and no match returns false, and one marker with a match returns
        // true. Any other mix throws, including duplicate markers or a matching trigger with no
        // marker.
        if (markers == 0 && !exact)
        {
            return false;
        }

        if (markers != 1 || !exact)
        {
            throw new InvalidDataException(
                "The 26.10.21 attested schema step marker and exact schema do not match.");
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

        // The attested 26.10 step with its exact item trigger is the only accepted
        // predecessor. The replacement runs inside the caller's transaction.
        if (!await HybridEdgeAttestedSchemaStep2610V1.ValidateInstalledAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The 26.10.21 attested schema step needs the 26.10 step.");
        }

        // The result is null when no trigger exists, and the check below rejects that.
        var predecessor = await ReadTriggerSqlAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // The predecessor text is held inline and allows seven command types; any other stored
        // trigger text stops the upgrade with an exception.
        if (predecessor is null
            || Collapse(predecessor) != Collapse("""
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
                """))
        {
            throw new InvalidDataException(
                "The 26.10.21 attested schema step predecessor is not exact.");
        }

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The check above has already shown that the trigger exists, so the plain DROP TRIGGER has
        // a target. Drop, create and marker insert run as one batch in the caller's transaction.
        command.CommandText = $"""
            DROP TRIGGER {TriggerName};
            {ItemChangeTriggerSql}
            INSERT INTO schema_migrations(id,applied_at_utc) VALUES($id,$now);
            """;
        command.Parameters.AddWithValue("$id", MigrationId);
        // The timestamp is stored as round-trip "O" text of the current UTC time.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // This confirms exactly one marker and a stored trigger that now matches after
        // normalization.
        if (!await ValidateInstalledAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidDataException(
                "The 26.10.21 attested schema step was not installed.");
        }
    }

    /// <summary>
    /// Every trigger comparison goes through NormalizeSql from another class, so matches depend on
    /// its rules rather than on raw text.
    /// </summary>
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
        // Yields null when no trigger row exists; the as-cast also maps any non-string value to
        // null.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)
            as string;
    }
}
