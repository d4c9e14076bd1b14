/*
 * Installs and checks a SQLite BEFORE INSERT trigger that rejects an operation-bound print
 * authority proof row unless the command journal holds a matching operation with the same
 * business, node, device, user and role binding. ApplyCurrentSchemaAsync opens an immediate
 * transaction and counts this migration's marker rows. With no marker it installs the trigger and
 * its marker; with one marker it only validates. It commits only if that step succeeds. Validation
 * reads the stored trigger text back from sqlite_schema and accepts any of several admitted forms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeReceiptPrintAuthorityBindingMigrationV1
{
    /// <summary>
    /// Key of the schema_migrations row; once the trigger is installed exactly one such row must
    /// exist, and every lookup in this class filters on this value.
    /// </summary>
    internal const string MigrationId =
        "20260829_0120_receipt_print_authority_binding_v1";
    /// <summary>
    /// ValidateAppliedAsync looks the stored definition up by this name, and ApplyAsync's DROP
    /// statement spells the same name literally, so both must stay in step with the trigger SQL
    /// texts.
    /// </summary>
    internal const string TriggerName =
        "trg_hybrid_edge_operation_bound_print_authority_bound";

    /// <summary>
    /// Ordinal sets compare case-sensitively, so a name or id that differs only in case is not a
    /// member.
    /// </summary>
    internal static readonly IReadOnlySet<string> UpgradeBoundaryObjectNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            TriggerName
        };

    internal static readonly IReadOnlySet<string> UpgradeBoundaryMigrationIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            MigrationId
        };

    /// <summary>
    /// Installed definition. The proof insert aborts unless some journal row has the same
    /// operation_id and one of six command types. That row must also have a NULL branch_id and
    /// equal business, node, device, cloud bridge device, user, user scope hash and role version.
    /// The proof's local_device_id is compared with the journal's device_id. For example, a proof
    /// whose role_version differs by one from its journal row is rejected even when every other
    /// column matches.
    /// </summary>
    internal const string CurrentTriggerSql =
        "CREATE TRIGGER\n" +
        "    trg_hybrid_edge_operation_bound_print_authority_bound\n" +
        "BEFORE INSERT ON\n" +
        "    hybrid_edge_operation_bound_print_authority_proof_v1\n" +
        "WHEN NOT EXISTS (\n" +
        "    SELECT 1\n" +
        "    FROM hybrid_edge_command_v2_journal journal\n" +
        "    WHERE journal.operation_id = NEW.operation_id\n" +
        "      AND journal.command_type IN (\n" +
        "          'order.created',\n" +
        "          'order.item-added',\n" +
        "          'order.item-cancelled',\n" +
        "          'payment.manual-created',\n" +
        "          'payment.cash-created',\n" +
        "          'receipt.print-requested')\n" +
        "      AND journal.business_id = NEW.business_id\n" +
        "      AND journal.branch_id IS NULL\n" +
        "      AND journal.node_id = NEW.node_id\n" +
        "      AND journal.device_id = NEW.local_device_id\n" +
        "      AND journal.cloud_bridge_device_id =\n" +
        "          NEW.cloud_bridge_device_id\n" +
        "      AND journal.user_id = NEW.user_id\n" +
        "      AND journal.user_scope_sha256 = NEW.user_scope_sha256\n" +
        "      AND journal.role_version = NEW.role_version)\n" +
        "BEGIN\n" +
        "    SELECT RAISE(\n" +
        "        ABORT,\n" +
        "        'operation-bound print authority binding mismatch');\n" +
        "END;";

    /// <summary>
    /// Same trigger with 'order.menu-amended' added as a seventh command type. ApplyAsync never
    /// installs this form, but IsAdmittedTriggerSql accepts a stored trigger that matches it.
    /// </summary>
    internal const string MenuAmendTriggerSql =
        "CREATE TRIGGER\n" +
        "    trg_hybrid_edge_operation_bound_print_authority_bound\n" +
        "BEFORE INSERT ON\n" +
        "    hybrid_edge_operation_bound_print_authority_proof_v1\n" +
        "WHEN NOT EXISTS (\n" +
        "    SELECT 1\n" +
        "    FROM hybrid_edge_command_v2_journal journal\n" +
        "    WHERE journal.operation_id = NEW.operation_id\n" +
        "      AND journal.command_type IN (\n" +
        "          'order.created',\n" +
        "          'order.item-added',\n" +
        "          'order.menu-amended',\n" +
        "          'order.item-cancelled',\n" +
        "          'payment.manual-created',\n" +
        "          'payment.cash-created',\n" +
        "          'receipt.print-requested')\n" +
        "      AND journal.business_id = NEW.business_id\n" +
        "      AND journal.branch_id IS NULL\n" +
        "      AND journal.node_id = NEW.node_id\n" +
        "      AND journal.device_id = NEW.local_device_id\n" +
        "      AND journal.cloud_bridge_device_id =\n" +
        "          NEW.cloud_bridge_device_id\n" +
        "      AND journal.user_id = NEW.user_id\n" +
        "      AND journal.user_scope_sha256 = NEW.user_scope_sha256\n" +
        "      AND journal.role_version = NEW.role_version)\n" +
        "BEGIN\n" +
        "    SELECT RAISE(\n" +
        "        ABORT,\n" +
        "        'operation-bound print authority binding mismatch');\n" +
        "END;";

    /// <summary>
    /// Opens its own transaction, so the connection must not already be inside one. Passing
    /// deferred: false starts an immediate transaction, which takes the write lock before the
    /// marker is counted, so the count and the install cannot interleave with another writer.
    /// </summary>
    internal static async Task ApplyCurrentSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        await using var transaction =
            connection.BeginTransaction(deferred: false);
        try
        {
            var markers = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
                .ConfigureAwait(false);
            // Zero markers means a fresh install; one marker means validate only, so a repeated
            // call changes nothing.
            if (markers == 0)
            {
                await ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken)
                    .ConfigureAwait(false);
            }
            else if (markers == 1)
            {
                await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // More than one marker row with this id fits neither path, so the whole call fails
                // and rolls back.
                throw new InvalidDataException(
                    "The receipt-print authority binding marker is ambiguous.");
            }

            await transaction.CommitAsync(
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the failure came from
            // cancelling the caller's token.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // After the rollback the original exception, such as the InvalidDataException from
            // validation, reaches the caller unchanged.
            throw;
        }
    }

    /// <summary>
    /// Returns a row count rather than a yes/no answer, so ApplyCurrentSchemaAsync can tell
    /// duplicates apart from a single marker.
    /// </summary>
    internal static async Task<long> ReadMigrationMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            // Microsoft.Data.Sqlite rejects a command that does not carry the connection's active
            // transaction, so each command here is given it.
            command.Transaction = transaction;
            command.CommandText =
                "SELECT COUNT(*) FROM schema_migrations WHERE id = $id;";
            command.Parameters.AddWithValue("$id", MigrationId);
            var value = await command.ExecuteScalarAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // COUNT(*) comes back as a boxed integer, and Convert.ToInt64 unboxes it into the long
            // the callers compare.
            return Convert.ToInt64(value);
        }
    }

    /// <summary>
    /// Needs a transaction that the caller commits or rolls back. The drop, create, marker insert
    /// and re-validation all run inside it, so a validation failure leaves no partial change once
    /// the caller rolls back.
    /// </summary>
    internal static async Task ApplyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // One command runs three statements in order. Dropping any existing trigger of this
            // name lets CREATE TRIGGER replace an older definition, and the marker row is written
            // last.
            command.CommandText =
                "DROP TRIGGER IF EXISTS " +
                "trg_hybrid_edge_operation_bound_print_authority_bound;\n" +
                CurrentTriggerSql + "\n" +
                "INSERT INTO schema_migrations (id, applied_at_utc)\n" +
                "VALUES ($migrationId, $appliedAtUtc);";
            command.Parameters.AddWithValue(
                "$migrationId",
                MigrationId);
            // The round-trip "O" format stores the instant as an ISO 8601 string that carries its
            // +00:00 offset.
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // Reading the marker and trigger back confirms that the batch left exactly one marker
            // and an admitted trigger.
            await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Throws InvalidDataException unless exactly one marker row exists and a trigger named
    /// TriggerName is stored with admitted SQL. It returns nothing on success.
    /// </summary>
    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var command = connection.CreateCommand();
        await using (command.ConfigureAwait(false))
        {
            command.Transaction = transaction;
            // Two scalar subqueries with no outer FROM clause always yield one row. A missing
            // trigger therefore shows up as NULL in the second column, not as an empty result.
            command.CommandText =
                "SELECT\n" +
                "    (SELECT COUNT(*)\n" +
                "     FROM schema_migrations\n" +
                "     WHERE id = $migrationId),\n" +
                "    (SELECT sql\n" +
                "     FROM sqlite_schema\n" +
                "     WHERE type = 'trigger'\n" +
                "       AND name = $triggerName);";
            command.Parameters.AddWithValue(
                "$migrationId",
                MigrationId);
            command.Parameters.AddWithValue(
                "$triggerName",
                TriggerName);
            var reader = await command.ExecuteReaderAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            await using (reader.ConfigureAwait(false))
            {
                // The conditions short-circuit in order, so GetString is reached only after
                // IsDBNull has ruled out a missing trigger.
                if (!await reader.ReadAsync(
                            cancellationToken)
                        .ConfigureAwait(false) ||
                    reader.GetInt64(0) != 1 ||
                    reader.IsDBNull(1) ||
                    !IsAdmittedTriggerSql(reader.GetString(1)))
                {
                    throw new InvalidDataException(
                        "The receipt-print authority binding schema is invalid.");
                }
            }
        }
    }

    /// <summary>
    /// Admits stored trigger SQL that HybridEdgeAttestedSchemaStep2621V1.IsCurrentTriggerSql
    /// accepts. It also admits SQL that equals either constant in this class after both sides pass
    /// through the same NormalizeSql.
    /// </summary>
    internal static bool IsAdmittedTriggerSql(string sql)
    {
        if (HybridEdgeAttestedSchemaStep2621V1.IsCurrentTriggerSql(sql))
        {
            return true;
        }

        var normalized =
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .NormalizeSql(sql);
        // Both sides go through one normalizer and are then compared ordinally, so any difference
        // that NormalizeSql keeps, including letter case, causes a mismatch.
        return string.Equals(
            normalized,
            HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(
                CurrentTriggerSql),
            StringComparison.Ordinal)
            || string.Equals(
                normalized,
                HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(
                    MenuAmendTriggerSql),
                StringComparison.Ordinal);
    }
}
