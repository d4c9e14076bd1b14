/*
 * Rebuilds the generation tables of a SQLite cache database into the payment-state read schema
 * inside one transaction. It checks the existing schema and rows, records per-table row counts,
 * drops older secondary objects, renames each table to a suffixed copy, creates the new tables,
 * copies rows back, then creates the remaining non-table objects. It then re-checks row counts and
 * rows, drops the copies, checks foreign keys and integrity, writes a migration marker and
 * verifies the final schema before committing. Any exception rolls back and rethrows.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildPaymentStateReadBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // With deferred set to false the transaction takes the write lock when it begins rather
        // than at the first write, so every check and change below happens under one lock.
        await using var transaction = connection.BeginTransaction(deferred: false);

        try
        {
            var before = await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The prior schema set must be fully present before anything is changed.
            ValidateGenerationSchemaObjects(before, PaymentReversalTargetsV3GenerationSchemaObjects, requireComplete: true);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // These counts are taken before any change so they can be compared with the rebuilt
            // tables after the copy.
            var sourceRowCounts = await ReadGenerationTableRowCountsAsync(
                connection,
                transaction,
                GenerationTableNames,
                cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            foreach (var table in GenerationTableNames)
            {
                // Renaming instead of dropping keeps the rows available to copy and frees each
                // name for the new definition.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"ALTER TABLE {table} RENAME TO {table}_payment_state_read_bundle_0078;",
                    cancellationToken).ConfigureAwait(false);
            }

            // Only table definitions run here; every other object is created after the rows are
            // copied in.
            foreach (var item in PaymentStateReadGenerationSchemaObjects
                .Where(item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, item.Sql, cancellationToken).ConfigureAwait(false);
            }

            foreach (var table in GenerationTableNames)
            {
                // The insert is positional, so it depends on each new table having the same column
                // count and order as its renamed copy.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {table} SELECT * FROM {table}_payment_state_read_bundle_0078;",
                    cancellationToken).ConfigureAwait(false);
            }

            foreach (var item in PaymentStateReadGenerationSchemaObjects
                .Where(item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, item.Sql, cancellationToken).ConfigureAwait(false);
            }

            // Each rebuilt table must hold the same number of rows that was counted before the
            // rename.
            await EnsurePaymentMigrationRowCountsAsync(
                connection,
                transaction,
                sourceRowCounts,
                cancellationToken).ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            // The copies are dropped in the reverse of the table list order.
            for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"DROP TABLE {GenerationTableNames[index]}_payment_state_read_bundle_0078;",
                    cancellationToken).ConfigureAwait(false);
            }

            // These checks run after the copies are gone, so they cover only the final tables.
            await EnsureNoDatabaseForeignKeyViolationAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
                command.Parameters.AddWithValue("$migrationId", PaymentStateReadBundleMigrationId);
                // The "O" format gives a round-trip ISO 8601 timestamp with its offset.
                command.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                var inserted = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                if (inserted != 1)
                {
                    throw new InvalidDataException("The payment-state read cache migration marker was not written exactly once.");
                }
            }

            var after = await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            ValidateGenerationSchemaObjects(after, PaymentStateReadGenerationSchemaObjects, requireComplete: true);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback run even when the caller's token has
            // already been cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // Rethrowing through ExceptionDispatchInfo keeps the original exception's stack trace.
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
    }
}
