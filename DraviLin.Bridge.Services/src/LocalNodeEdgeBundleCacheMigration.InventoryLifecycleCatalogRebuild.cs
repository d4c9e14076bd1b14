/*
 * Rebuilds a local SQLite cache's generation tables into the inventory lifecycle catalog schema
 * within a single transaction. The current schema is first checked against the payment refund
 * generation objects, rows are validated, and per-table row counts are recorded. Each table is
 * then renamed aside, recreated, refilled from its renamed copy, and followed by the catalog's
 * non-table objects. Counts, rows, foreign keys and integrity are rechecked, the copies are
 * dropped, a migration marker is written, and the final schema is verified before commit; any
 * exception rolls back and rethrows.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildInventoryLifecycleCatalogBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing false asks Microsoft.Data.Sqlite for a non-deferred (immediate) transaction, so
        // the write lock is taken before any reads.
        await using var transaction = connection.BeginTransaction(false);
        try
        {
            var beforeObjects = await ReadGenerationSchemaObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The starting schema must match the payment refund generation objects; otherwise the
            // method aborts before changing anything.
            ValidateGenerationSchemaObjects(
                beforeObjects,
                PaymentRefundCurrentGenerationSchemaObjects,
                requireComplete: true);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // These pre-migration counts are compared again once the rows have been copied into
            // the new tables.
            var rowCounts = await ReadGenerationTableRowCountsAsync(
                    connection,
                    transaction,
                    GenerationTableNames,
                    cancellationToken)
                .ConfigureAwait(false);

            // SQLite's table rename rewrites references in dependent indexes, triggers and views,
            // so these objects are dropped first to keep them from following the tables to their
            // suffixed names.
            await DropHistoricalGenerationSecondaryObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            foreach (var tableName in GenerationTableNames)
            {
                // Renaming keeps each table's data under a suffixed name and frees the original
                // name for the new definition.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"ALTER TABLE {tableName} RENAME TO {tableName}_inventory_lifecycle_catalog_0080;",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Create and populate exact main tables first so SQLite cannot distort references in cached views.
            foreach (var schemaObject in InventoryLifecycleCatalogGenerationSchemaObjects
                         .Where(item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        schemaObject.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var tableName in GenerationTableNames)
            {
                // SELECT * copies by column position, so each new table must have the same number
                // of columns in a compatible order.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"INSERT INTO {tableName} SELECT * FROM {tableName}_inventory_lifecycle_catalog_0080;",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var schemaObject in InventoryLifecycleCatalogGenerationSchemaObjects
                         .Where(item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                // Indexes, views and triggers are created only after the data is in place, so any
                // triggers among them do not fire on the copied rows.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        schemaObject.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Fails if any table's row count differs from the count recorded before the rename.
            await EnsurePaymentMigrationRowCountsAsync(
                    connection,
                    transaction,
                    rowCounts,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The temporary copies are dropped in the reverse of the order they were renamed.
            for (var index = GenerationTableNames.Length - 1; index >= 0; index--)
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"DROP TABLE {GenerationTableNames[index]}_inventory_lifecycle_catalog_0080;",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // These checks run after the drops, so the database is verified in its final shape
            // before the marker is written.
            await EnsureNoDatabaseForeignKeyViolationAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            // The marker is written in the same transaction, so it commits or rolls back together
            // with the schema change.
            await using var markerCommand = connection.CreateCommand();
            markerCommand.Transaction = transaction;
            markerCommand.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
            markerCommand.Parameters.AddWithValue(
                "$migrationId",
                InventoryLifecycleCatalogBundleMigrationId);
            markerCommand.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            if (await markerCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The inventory lifecycle catalog cache migration marker was not written exactly once.");
            }

            // The final schema must now match the inventory lifecycle catalog objects before the
            // commit.
            var afterObjects = await ReadGenerationSchemaObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            ValidateGenerationSchemaObjects(
                afterObjects,
                InventoryLifecycleCatalogGenerationSchemaObjects,
                requireComplete: true);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // CancellationToken.None lets the rollback still run when the failure came from
            // cancellation.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
