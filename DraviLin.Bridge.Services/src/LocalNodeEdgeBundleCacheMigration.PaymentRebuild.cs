/*
 * Rebuilds the generation tables into the payment bundle schema inside one immediate transaction.
 * It records row counts, clears the historical secondary objects and tables, creates the new
 * tables, and copies rows from the suffixed historical tables. It then creates the non-table
 * objects, checks counts and rows, and drops the historical tables. Finally it writes the
 * migration marker and validates the full schema before commit, and any exception rolls the whole
 * sequence back.
 */
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Promotes the historical edge-sync generation tables to the payment bundle schema within a
/// single transaction. A migration marker is recorded after the copied rows have been checked,
/// and the full schema, including its secondary objects, is validated before commit.
/// </summary>
internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildPaymentBundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing deferred: false starts the transaction as immediate, so the write lock is taken
        // before the counts are read and no other writer can change rows between counting and
        // copying.
        await using var transaction = connection.BeginTransaction(deferred: false);

        try
        {
            // These counts are taken before anything changes, so the later comparison can detect
            // rows lost or duplicated by the copy.
            var originalRowCounts = await ReadGenerationTableRowCountsAsync(
                    connection,
                    transaction,
                    GenerationTableNames,
                    cancellationToken)
                .ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await RenameHistoricalGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            // Only tables are created here. Indexes and other non-table objects wait until after
            // the copy, so they are built over filled tables and any triggers do not fire on the
            // copied rows.
            foreach (var item in PaymentGenerationSchemaObjects.Where(
                         item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        item.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var name in GenerationTableNames)
            {
                // SELECT * maps columns by position, so each new table must have the same column
                // count and order as its suffixed source.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"INSERT INTO {name} " +
                        $"SELECT * FROM {name}{PaymentMigrationSuffix};",
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            foreach (var item in PaymentGenerationSchemaObjects.Where(
                         item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        item.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await EnsurePaymentMigrationRowCountsAsync(
                    connection,
                    transaction,
                    originalRowCounts,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The historical tables are dropped only after both checks have passed, so a failed
            // check still has the source rows available to roll back to.
            await DropHistoricalGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            await using (var markerCommand = connection.CreateCommand())
            {
                markerCommand.Transaction = transaction;
                markerCommand.CommandText =
                    """
                    INSERT INTO schema_migrations (id, applied_at_utc)
                    VALUES ($migrationId, $appliedAtUtc);
                    """;
                markerCommand.Parameters.AddWithValue("$migrationId", PaymentBundleMigrationId);
                markerCommand.Parameters.AddWithValue(
                    "$appliedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // Any affected-row count other than one aborts the migration through the catch
                // below.
                if (await markerCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The payment bundle cache migration marker was not written exactly once.");
                }

                // Validation runs after the marker insert and just before commit, so the committed
                // state is exactly the one that was checked.
                ValidateGenerationSchemaObjects(
                    await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken)
                        .ConfigureAwait(false),
                    PaymentGenerationSchemaObjects,
                    requireComplete: true);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // CancellationToken.None keeps a cancelled token from skipping the rollback, and the
            // original exception is then rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
