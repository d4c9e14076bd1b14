/*
 * Applies a schema migration that widens the fence for the cash-shift lifecycle command so its
 * descriptor lists command contract versions 1 and 2. A row in schema_migrations records that the
 * migration has run. ApplyAsync checks that row once outside a transaction and again inside one.
 * It then requires the table-move floor-v3 fence migration, checks existing fences against the new
 * descriptor set, replaces the fence guard triggers, writes the marker and validates, all before
 * commit. ValidateAppliedAsync defers entirely to the cash payment reversal fence migration once
 * that one is applied. This file's own checks fail through InvalidMigration, and ApplyAsync rolls
 * back on any exception.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

using ExactFenceDescriptor = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor;

internal static class HybridEdgeCommandJournalV2CashShiftContractV2FenceMigration
{
    /// <summary>
    /// Key of the marker row; ReadMarkerCountAsync counts rows with this id, and a count of exactly
    /// one is what "applied" means everywhere in this class.
    /// </summary>
    internal const string MigrationId =
        "20260816_0101_full_offline_cash_shift_contract_v2_fence";

    /// <summary>
    /// ValidateTriggerSchemaAsync expects the stored triggers to be exactly this one and the update
    /// trigger below, and nothing else.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";

    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";

    /// <summary>
    /// Copies the table-move floor-v3 descriptors in their order, changing only the
    /// cash-shift.lifecycle entry; every other descriptor passes through unchanged.
    /// </summary>
    internal static readonly ImmutableArray<ExactFenceDescriptor>
        ExactFenceDescriptors =
        [
            .. HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .TableMoveFloorV3FenceDescriptors.Select(static descriptor =>
                {
                    // Ordinal comparison, so a command type differing only in case, such as
                    // "Cash-Shift.Lifecycle", is returned unchanged.
                    if (!string.Equals(
                        descriptor.CommandType,
                        "cash-shift.lifecycle",
                        StringComparison.Ordinal))
                    {
                        return descriptor;
                    }

                    // The with-expression yields a copy whose other fields keep their floor-v3
                    // values and whose contract versions become [1, 2].
                    return descriptor with
                    {
                        CommandContractVersions = [1, 2]
                    };
                })
        ];

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Fast path without a transaction: with the marker already present, the method only
        // validates and writes nothing.
        var markerCount = await ReadMarkerCountAsync(
            connection,
            null,
            cancellationToken).ConfigureAwait(false);
        if (markerCount == 1)
        {
            await ValidateAppliedAsync(
                connection,
                null,
                cancellationToken).ConfigureAwait(false);
            return;
        }
        // Any count other than 0 or 1, for example two duplicate marker rows, is treated as a
        // broken state rather than as applied.
        if (markerCount != 0)
        {
            throw InvalidMigration();
        }

        // The prerequisite migration must be applied and valid before a write transaction is
        // opened.
        await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
            .ValidateAppliedAsync(connection, null, cancellationToken)
            .ConfigureAwait(false);

        await using var transaction = connection.BeginTransaction();
        try
        {
            // Re-read under the transaction, because the marker may have been written between the
            // first read and BeginTransaction; in that case the otherwise empty transaction is
            // validated and committed.
            markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            if (markerCount == 1)
            {
                await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            if (markerCount != 0)
            {
                throw InvalidMigration();
            }

            await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
                .ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // Before anything is replaced, the existing fences must already match the new
            // descriptor set; settled legacy two-pin orders are allowed. A
            // mismatch throws and rolls back.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .EnsureExistingFencesAreExactAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    allowTerminalizedLegacyTwoPinOrders: true,
                    cancellationToken)
                .ConfigureAwait(false);

            // Triggers are replaced only after the fence check above has passed, inside the same
            // transaction.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    ExactFenceDescriptors,
                    cancellationToken)
                .ConfigureAwait(false);
            // The marker shares the transaction with the trigger replacement, so both commit
            // together or neither does.
            await WriteMarkerAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Checks the result of this transaction before commit; a mismatch throws into the
            // catch block and is rolled back.
            await ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's cancelled token
            // caused the failure.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// True only for exactly one marker row; triggers and fences are not inspected here.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        return await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false) == 1;
    }

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Once the cash payment reversal fence migration is applied, its validation fully replaces
        // this one, and this marker and these triggers are not checked.
        if (await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
            .IsAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false))
        {
            await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                .ValidateAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Requires this marker exactly once and the floor-v3 migration applied; floor-v3 is only
        // checked through its marker here.
        if (await ReadMarkerCountAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false) != 1
            || !await HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration
            .IsAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false))
        {
            throw InvalidMigration();
        }

        await ValidateTriggerSchemaAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        // Existing fences are checked against the same descriptor set and settings that ApplyAsync
        // uses before replacing triggers.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                ExactFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuilds the INSERT and UPDATE guard SQL from ExactFenceDescriptors and compares it, after
    /// NormalizeSql on both sides, with the stored triggers; the count check means an extra stored
    /// trigger fails even when both expected ones match.
    /// </summary>
    private static async Task ValidateTriggerSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var stored = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFenceGuardSqlForDescriptors(
                    "INSERT",
                    ExactFenceDescriptors),
            [UpdateTriggerName] = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFenceGuardSqlForDescriptors(
                    "UPDATE",
                    ExactFenceDescriptors)
        };
        if (stored.Count != expected.Count ||
            expected.Any(pair =>
                !stored.TryGetValue(pair.Key, out var storedSql) ||
                !string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(storedSql),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                        .NormalizeSql(pair.Value),
                    StringComparison.Ordinal)))
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// A null transaction is allowed for the reads made before ApplyAsync opens its transaction.
    /// </summary>
    private static async Task<int> ReadMarkerCountAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT COUNT(*) FROM schema_migrations WHERE id = $migrationId;";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        return Convert.ToInt32(
            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Records the applied time in round-trip "O" format; an insert affecting anything other than
    /// one row is reported as an invalid migration.
    /// </summary>
    private static async Task WriteMarkerAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
        command.Parameters.AddWithValue("$migrationId", MigrationId);
        command.Parameters.AddWithValue(
            "$appliedAtUtc",
            DateTimeOffset.UtcNow.ToString("O"));
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw InvalidMigration();
        }
    }

    /// <summary>
    /// One shared exception for every check in this class, so the message does not say which check
    /// failed.
    /// </summary>
    private static InvalidDataException InvalidMigration()
    {
        return new InvalidDataException(
            "The cash-shift contract-v2 descriptor fence migration is invalid.");
    }
}
