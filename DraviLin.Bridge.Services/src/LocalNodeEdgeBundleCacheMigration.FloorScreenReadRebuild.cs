/*
 * Rebuilds the generation tables for the floor screen-read bundle schema inside one SQLite
 * transaction. Row counts are taken first, then the current tables are renamed aside and new
 * tables are created from the schema list. Rows are copied back, and the non-table schema objects
 * are created only after the data is in place. Row counts, row contents, foreign keys, integrity
 * and the final schema are checked before a migration marker is written and the transaction
 * commits. A failure at any step rolls the whole rebuild back and rethrows the original exception.
 */
using System.Data;
using System.Runtime.ExceptionServices;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildFloorScreenReadBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Every step below runs on this one transaction, so a partial rebuild is never committed.
        await using var transaction = connection.BeginTransaction();
        Exception? failure = null;
        try
        {
            // These counts are taken before any table changes, so the later row-count check can
            // compare them with the rebuilt tables.
            IReadOnlyDictionary<string, long> preRowCounts =
                await ReadGenerationTableRowCountsAsync(
                    connection,
                    transaction,
                    GenerationTableNames,
                    cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await RenameFloorScreenReadGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            foreach (GenerationSchemaObject table in FloorScreenReadGenerationSchemaObjects
                         .Where(item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, table.Sql, cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (string tableName in GenerationTableNames)
            {
                // The insert names no columns and uses SELECT *, so it matches columns by
                // position; the new table and its renamed copy must list the same number of
                // columns in the same order.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"INSERT INTO {tableName} SELECT * FROM {tableName}_floor_screen_read_bundle_0076;",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The non-table objects come from the same schema list and are created only after
            // every table has its rows back.
            foreach (GenerationSchemaObject secondaryObject in FloorScreenReadGenerationSchemaObjects
                         .Where(item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        secondaryObject.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await EnsurePaymentMigrationRowCountsAsync(
                    connection,
                    transaction,
                    preRowCounts,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The renamed copies are dropped only after the row checks pass, so a failed check
            // still has them to roll back to.
            await DropFloorScreenReadGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureNoDatabaseForeignKeyViolationAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
            command.Parameters.AddWithValue("$migrationId", FloorScreenReadBundleMigrationId);
            command.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            // Any affected-row count other than one aborts the migration.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The floor screen-read bundle migration marker was not written exactly once.");
            }

            IReadOnlyList<GenerationSchemaObject> actualSchema =
                await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
            // The schema read back inside the transaction must match the expected objects before
            // the commit.
            ValidateGenerationSchemaObjects(actualSchema, FloorScreenReadGenerationSchemaObjects, requireComplete: true);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The exception is kept so the rollback and rethrow happen after the try block.
            failure = exception;
        }

        if (failure is not null)
        {
            // CancellationToken.None keeps a cancelled token from stopping the rollback.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);

            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }
}
