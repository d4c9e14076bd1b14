/*
 * Records this migration's marker in schema_migrations, but only after confirming that the journal
 * already has the required schema; its own statements only insert that marker. ApplyAsync first
 * reads the marker count outside any transaction. If the marker is present, it only validates.
 * Otherwise it opens an immediate transaction, re-reads the count, validates, inserts the marker,
 * validates again and commits, rolling back on any failure. Validation needs two prerequisite
 * migrations, then picks one of two checks depending on whether the current protected-PIN
 * migration is applied.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The explicit historical migration that retires the protected-PIN
/// reversal-family bootstrap while preserving its original position in
/// migration history. It accepts only the intentionally quarantined pre-fence
/// PIN generation and branch/generic-device authority machine, or the fenced
/// protected-PIN generation. Canonical reversal and descriptor impossibility
/// are installed explicitly.
/// </summary>
internal static class HybridEdgeCommandJournalV2CashPaymentReversalCanonicalEngineMigration
{
    /// <summary>
    /// This id is both read and written as the schema_migrations key for this migration.
    /// </summary>
    internal const string MigrationId =
        "20260822_0105_cash_payment_reversal_canonical_engine";

    internal static async Task ApplyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var markerCount = await ReadMarkerCountAsync(
                connection,
                transaction: null,
                cancellationToken)
            .ConfigureAwait(false);
        // The marker is already recorded, so only validation runs and no transaction is opened.
        if (markerCount == 1)
        {
            await ValidateCurrentSchemaAsync(
                    connection,
                    transaction: null,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }
        // Duplicate markers, meaning a count above 1, are rejected as invalid.
        if (markerCount != 0)
        {
            throw InvalidMigration();
        }

        // deferred: false starts an immediate transaction, taking SQLite's write lock up front so
        // no other connection can write between the re-check and the marker insert.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // The count is re-read under the lock, because another connection may have recorded
            // the marker after the first read.
            markerCount = await ReadMarkerCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (markerCount == 1)
            {
                await ValidateCurrentSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                // This commit closes a transaction that made no writes, since another writer
                // already finished the migration.
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            if (markerCount != 0)
            {
                throw InvalidMigration();
            }

            // The schema is validated before the insert, so a marker is never recorded for a
            // schema that fails validation.
            await ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            await using var marker = connection.CreateCommand();
            marker.Transaction = transaction;
            marker.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
            marker.Parameters.AddWithValue("$migrationId", MigrationId);
            marker.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await marker.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false) != 1)
            {
                throw InvalidMigration();
            }

            // A second validation inside the same transaction runs before commit, so any failure
            // still rolls back the marker.
            await ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token is already
            // cancelled, and the bare throw rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
    }

    private static async Task ValidateCurrentSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Both prerequisite migrations must already be applied, whichever branch follows.
        if (!await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false)
            || !await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                .IsAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false))
        {
            throw InvalidMigration();
        }
        // When protected-PIN is applied, only the PIN base schema of the reversal fence is
        // checked, plus a full check of the descriptor fence.
        if (await HybridEdgeCommandJournalCurrentProtectedPinMigration
            .IsAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false))
        {
            await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
                .ValidateProtectedPinBaseSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                .ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Without protected-PIN, the reversal fence gets its full check. The descriptor fence was
        // only confirmed applied above.
        await HybridEdgeCommandJournalV2CashPaymentReversalFenceMigration
            .ValidateAppliedAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The transaction is null for the pre-check in ApplyAsync and set for the re-check.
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
        var value = await command.ExecuteScalarAsync(cancellationToken)
            .ConfigureAwait(false);
        // SQLite returns COUNT(*) as a 64-bit integer, which is converted here to int.
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Every failure path throws this same exception type and message.
    /// </summary>
    private static InvalidDataException InvalidMigration() =>
        new("The Hybrid Edge cash-payment reversal canonical engine " +
            "migration is invalid.");
}
