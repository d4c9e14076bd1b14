/*
 * Rebuilds the generation tables into the POS floor V3 layout inside one SQLite transaction, then
 * records the migration as applied. Row counts are read first, the old tables are renamed aside,
 * and new tables are created from the V3 schema list. Rows are copied back and the non-table
 * objects are recreated. The data, the foreign keys, the integrity and the final schema are then
 * checked. Any exception rolls the whole transaction back, so a failed run leaves neither
 * half-built tables nor a migration marker.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildPosFloorV3BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing deferred: false starts an immediate transaction, which takes the write lock
        // before the first read.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Counts are taken before anything changes so that the later count check has a
            // baseline to compare against.
            var rowCounts = await ReadGenerationTableRowCountsAsync(
                connection,
                transaction,
                GenerationTableNames,
                cancellationToken).ConfigureAwait(false);
            await DropHistoricalGenerationSecondaryObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The old tables are renamed with the suffix rather than dropped, so their rows stay
            // available as the copy source.
            await RenamePosFloorV3GenerationTablesAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            foreach (var table in PosFloorV3GenerationSchemaObjects.Where(item => string.Equals(
                         item.Type,
                         "table",
                         StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, table.Sql, cancellationToken).ConfigureAwait(false);
            }

            foreach (var tableName in GenerationTableNames)
            {
                // INSERT with SELECT * and no column list requires each new table to have the same
                // column count and order as its renamed copy.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {tableName} SELECT * FROM {tableName}{PosFloorV3MigrationSuffix};",
                    cancellationToken).ConfigureAwait(false);
            }

            // Non-table objects are created only after the copy, so they are built over the full
            // data.
            foreach (var secondaryObject in PosFloorV3GenerationSchemaObjects.Where(item => !string.Equals(
                         item.Type,
                         "table",
                         StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    secondaryObject.Sql,
                    cancellationToken).ConfigureAwait(false);
            }

            // This check compares the copied rows against the counts read at the start.
            await EnsurePaymentMigrationRowCountsAsync(connection, transaction, rowCounts, cancellationToken)
                .ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // The renamed copies are dropped only after the row checks pass, and the database-wide
            // checks then run on the final state.
            await DropPosFloorV3GenerationTablesAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await EnsureNoDatabaseForeignKeyViolationAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText =
                    "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
                insert.Parameters.AddWithValue("$migrationId", PosFloorV3BundleMigrationId);
                insert.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));

                // The marker is written in the same transaction, so it commits only together with
                // the rebuilt data.
                if (await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The POS floor V3 cache migration marker was not written exactly once.");
                }

                ValidateGenerationSchemaObjects(
                    await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                        .ConfigureAwait(false),
                    PosFloorV3GenerationSchemaObjects,
                    true);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // CancellationToken.None lets the rollback run even when the cancellation token has
            // already fired.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

}
