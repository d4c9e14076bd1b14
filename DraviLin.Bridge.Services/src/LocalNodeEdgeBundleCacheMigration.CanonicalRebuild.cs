/*
 * Rebuilds the edge bundle cache's generation tables in one SQLite transaction. Row counts are
 * taken first; the old tables move to `_canonical_bundle_0075` names, fresh tables are created
 * from the canonical schema, and every row is copied back. Indexes and other non-table objects are
 * created only after the copy. The copied rows, foreign keys and database integrity are then
 * checked, a migration marker is written, and the final schema is compared with the canonical list
 * before commit; any exception rolls everything back.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildCanonicalBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken = default)
    {
        // `deferred: false` starts the transaction with an immediate write lock, so no other
        // writer can change the tables between the count snapshot and the copy.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Counts are read before anything is renamed so they can be compared with the rebuilt
            // tables later.
            var tableCountsBefore = await ReadGenerationTableRowCountsAsync(
                connection, transaction, GenerationTableNames, cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            await RenameCanonicalGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            // Only tables are created here, so any canonical triggers or indexes do not act on
            // each copied row.
            foreach (var item in CanonicalGenerationSchemaObjects
                .Where(item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, item.Sql, cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var table in GenerationTableNames)
            {
                // `SELECT *` depends on the renamed table having the same column order as the new
                // table; a column-count mismatch makes the insert fail and the transaction roll
                // back.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {table} SELECT * FROM {table}_canonical_bundle_0075;",
                    cancellationToken).ConfigureAwait(false);
            }

            foreach (var item in CanonicalGenerationSchemaObjects
                .Where(item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(connection, transaction, item.Sql, cancellationToken)
                    .ConfigureAwait(false);
            }

            await EnsurePaymentMigrationRowCountsAsync(
                connection, transaction, tableCountsBefore, cancellationToken).ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await DropCanonicalGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureNoDatabaseForeignKeyViolationAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            // The marker is written in the same transaction, so the migration is recorded only if
            // all the data changes commit.
            await using var markerCommand = connection.CreateCommand();
            markerCommand.Transaction = transaction;
            markerCommand.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
            markerCommand.Parameters.AddWithValue("$migrationId", CanonicalBundleMigrationId);
            markerCommand.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));

            // Anything other than one affected row aborts the migration.
            if (await markerCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The canonical edge bundle cache migration marker was not written exactly once.");
            }

            // The schema is read after every change, and `requireComplete: true` demands that
            // every canonical object is present.
            var transformedObjects = await ReadGenerationSchemaObjectsAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            ValidateGenerationSchemaObjects(
                transformedObjects, CanonicalGenerationSchemaObjects, requireComplete: true);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // `CancellationToken.None` keeps a cancelled token from stopping the rollback itself;
            // the original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
