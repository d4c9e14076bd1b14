/*
 * Applies, checks and validates a one-time schema migration that rebuilds the insert and update
 * fence-guard triggers on a SQLite command journal, and records it as one row in
 * schema_migrations. ApplyAsync first confirms that two earlier migration markers and both
 * triggers exist, then reads this migration's own marker: exactly one row means it is already
 * applied and only validated, zero means it must be applied, and any other count is rejected. The
 * apply path runs inside one transaction: check the triggers and fences, replace the guards, write
 * the marker, validate, commit. Any failure rolls back. ValidateAppliedAsync hands off to the
 * table-move floor-v3 migration's validation once that migration is recorded.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using static DraviLin.Bridge.Services.HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration;
using PaymentReversalMigration = DraviLin.Bridge.Services.HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration;
using TableMoveFloorMigration = DraviLin.Bridge.Services.HybridEdgeCommandJournalV2TableMoveFloorV3FenceMigration;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandJournalV2OrderCreateContractV2FenceMigration
{
    /// <summary>
    /// Key of this migration's row in schema_migrations; a count of rows with this id is how
    /// applied state is detected.
    /// </summary>
    internal const string MigrationId =
        "20260811_0078_hybrid_edge_order_create_contract_v2_fence";

    /// <summary>
    /// The prerequisite check and the schema comparison both expect exactly these two trigger
    /// names.
    /// </summary>
    private const string InsertTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_insert";

    private const string UpdateTriggerName =
        "trg_hybrid_edge_command_v2_fence_pins_update";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // This first pass outside a transaction lets an already-applied or broken database return
        // or fail without opening a write transaction.
        await EnsurePrerequisitesAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);

        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);
        if (markerCount == 1)
        {
            await ValidateAppliedAsync(
                    connection,
                    transaction: null,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        if (markerCount != 0)
        {
            throw new InvalidDataException(
                "The order-create contract-v2 fence migration marker is " +
                "ambiguous.");
        }

        // Everything from here is repeated under the transaction, so the apply decision rests on
        // what this transaction sees and not on the earlier reads.
        await using var transaction = connection.BeginTransaction();
        try
        {
            await EnsurePrerequisitesAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (markerCount == 1)
            {
                await ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            if (markerCount != 0)
            {
                throw new InvalidDataException(
                    "The order-create contract-v2 fence migration marker is " +
                    "ambiguous.");
            }

            // Before anything is replaced, the stored triggers must exactly match the guard SQL
            // built from SuccessorFenceDescriptors; any other trigger body stops the migration.
            await ValidateTriggerSchemaAsync(
                    connection,
                    transaction,
                    SuccessorFenceDescriptors,
                    cancellationToken)
                .ConfigureAwait(false);
            // Existing fence rows must already be exact, though terminalized legacy orders with
            // two pins are still accepted.
            await EnsureExistingFencesAreExactAsync(
                    connection,
                    transaction,
                    SuccessorFenceDescriptors,
                    allowTerminalizedLegacyTwoPinOrders: true,
                    cancellationToken)
                .ConfigureAwait(false);
            var tableMoveFloorV3PreviouslyApplied =
                await TableMoveFloorMigration.IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // If the table-move floor-v3 migration is already recorded, its descriptors are
            // installed so its guards are not swapped for older ones; otherwise
            // CurrentFenceDescriptors are used.
            await ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    tableMoveFloorV3PreviouslyApplied
                        ? TableMoveFloorV3FenceDescriptors
                        : CurrentFenceDescriptors,
                    cancellationToken,
                    allowLocalCurrentSource: false)
                .ConfigureAwait(false);

            await using var marker = connection.CreateCommand();
            marker.Transaction = transaction;
            marker.CommandText = """
                INSERT INTO schema_migrations (id, applied_at_utc)
                VALUES ($migrationId, $appliedAtUtc);
                """;
            marker.Parameters.AddWithValue("$migrationId", MigrationId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // A plain INSERT writes one row, so any other affected count means the marker state
            // cannot be trusted and the transaction is abandoned.
            var affected = await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            if (affected != 1)
            {
                throw new InvalidDataException(
                    "The order-create contract-v2 fence migration marker was " +
                    "not written exactly once.");
            }

            // Validation runs before commit so that a bad rebuild rolls back instead of leaving a
            // marker for a schema that does not match.
            await ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the rollback from being skipped when the failure was
            // itself a cancellation; the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns true only for exactly one marker row; zero rows and duplicate rows both give false,
    /// so callers need ValidateAppliedAsync to tell missing from ambiguous.
    /// </summary>
    internal static async Task<bool> IsAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        return markerCount == 1;
    }

    internal static async Task ValidateAppliedAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Once the floor-v3 migration is recorded, its validation replaces this one, because the
        // triggers then carry its descriptors rather than CurrentFenceDescriptors.
        if (await TableMoveFloorMigration.IsAppliedAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false))
        {
            await TableMoveFloorMigration.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Zero rows, or two or more, both fail here.
        if (markerCount != 1)
        {
            throw new InvalidDataException(
                "The order-create contract-v2 fence migration marker is " +
                "invalid.");
        }
        await EnsurePrerequisitesAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // Triggers and fences are both checked against CurrentFenceDescriptors, the same set
        // ApplyAsync installs when floor-v3 is absent.
        await ValidateTriggerSchemaAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureExistingFencesAreExactAsync(
                connection,
                transaction,
                CurrentFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: true,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reads three counts in one row: the identity-pin fence migration marker, the inventory
    /// descriptor fence migration marker, and how many of the two named triggers are present.
    /// </summary>
    private static async Task EnsurePrerequisitesAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Passing the caller's transaction lets these reads see writes that the transaction has
        // not yet committed.
        command.Transaction = transaction;
        command.CommandText = """
            SELECT (SELECT COUNT(*) FROM schema_migrations
                    WHERE id = $identityId),
                   (SELECT COUNT(*) FROM schema_migrations WHERE id = $inventoryId),
                   (SELECT COUNT(*) FROM sqlite_master
                    WHERE type = 'trigger'
                      AND name IN ($insertName, $updateName));
            """;
        command.Parameters.AddWithValue(
            "$identityId",
            "20260809_0076_hybrid_edge_order_create_identity_pin_fence");
        command.Parameters.AddWithValue(
            "$inventoryId",
            "20260810_0077_hybrid_edge_inventory_descriptor_fence");
        command.Parameters.AddWithValue("$insertName", InsertTriggerName);
        command.Parameters.AddWithValue("$updateName", UpdateTriggerName);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        // Every count must be exact: each earlier marker once and both triggers present. For
        // example, a missing update trigger gives a third count of 1 and throws, as does a
        // duplicated marker row giving 2.
        if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            || reader.GetInt64(0) != 1
            || reader.GetInt64(1) != 1
            || reader.GetInt64(2) != 2)
        {
            throw new InvalidDataException(
                "The order-create contract-v2 fence migration prerequisites " +
                "are invalid.");
        }
    }

    /// <summary>
    /// Compares the stored trigger SQL with the SQL that CreateFenceGuardSqlForDescriptors builds
    /// for the given descriptors. Both sides pass through NormalizeSql and are then compared
    /// ordinally, so only the differences NormalizeSql removes are tolerated.
    /// </summary>
    private static async Task ValidateTriggerSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        ImmutableArray<ExactFenceDescriptor> descriptors,
        CancellationToken cancellationToken)
    {
        var stored = await ReadStoredTriggersAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        var expected = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InsertTriggerName] = CreateFenceGuardSqlForDescriptors(
                "INSERT",
                descriptors,
                allowLocalCurrentSource: false),
            [UpdateTriggerName] = CreateFenceGuardSqlForDescriptors(
                "UPDATE",
                descriptors,
                allowLocalCurrentSource: false),
        };
        // The stored count must equal two, so an extra stored entry fails even when both expected
        // triggers match.
        if (stored.Count != expected.Count
            || expected.Any(pair => !stored.TryGetValue(pair.Key, out var sql)
                || !string.Equals(
                    NormalizeSql(sql),
                    NormalizeSql(pair.Value),
                    StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The order-create identity-pin fence schema is invalid.");
        }
    }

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
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, which is narrowed here for comparison with
        // 0 and 1.
        return Convert.ToInt32(value);
    }
}
