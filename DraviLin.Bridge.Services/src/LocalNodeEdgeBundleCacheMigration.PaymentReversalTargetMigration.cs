/*
 * Upgrades a SQLite cache database to the payment reversal-target generation schema inside one
 * transaction, or, when this migration's marker row already exists, only validates the schema and
 * commits. The upgrade path counts rows, moves the old tables aside, creates the replacement
 * tables, copies the rows across, then creates the remaining schema objects. It then checks row
 * counts, rows, foreign keys and integrity before dropping the old tables and writing the marker.
 * Any exception rolls the whole transaction back and is rethrown.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task EnsurePaymentReversalTargetBundleMigrationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Every helper below receives this same transaction, so all reads, DDL and copies commit
        // or roll back together.
        await using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            long appliedMarkerCount = await ReadPaymentReversalTargetMarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // A count of 1 means the migration already ran; only validation happens on this path
            // and nothing is changed.
            if (appliedMarkerCount == 1)
            {
                long paymentReversalTargetsV2MarkerCount =
                    await ReadPaymentReversalTargetsV2MarkerCountAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false);
                // A second marker decides which schema to expect: 1 means the V2 schema, 0 means
                // the original reversal-target schema, and any other count throws.
                if (paymentReversalTargetsV2MarkerCount == 1)
                {
                    await ValidatePaymentReversalTargetsV2SchemaAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false);
                }
                else if (paymentReversalTargetsV2MarkerCount == 0)
                {
                    await ValidatePaymentReversalTargetSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    throw new InvalidDataException(
                        "The payment reversal-targets V2 cache migration marker count is ambiguous.");
                }
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Reached for every count except 1; the helper checks this count before any schema
            // change is made.
            EnsureUnappliedOrExactlyAppliedMarkerCount(appliedMarkerCount);
            await ValidatePaymentSchemaAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Counts are captured before the tables are renamed, so the check after the copy can
            // compare each table against its original size.
            IReadOnlyDictionary<string, long> rowCounts =
                await ReadGenerationTableRowCountsAsync(
                    connection,
                    transaction,
                    GenerationTableNames,
                    cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Renaming frees the original table names, and the copy below reads from each name
            // with PaymentReversalTargetMigrationSuffix appended.
            await RenamePaymentGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // Only table objects are created here, so each INSERT target exists before the copy
            // runs.
            foreach (GenerationSchemaObject replacement in PaymentReversalTargetGenerationSchemaObjects.Where(
                         item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        replacement.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            foreach (string table in GenerationTableNames)
            {
                // SELECT * maps columns by position, so each new table must have the same column
                // count and order as its renamed source, or the insert fails or stores values in
                // the wrong columns.
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        $"INSERT INTO {table} " +
                        $"SELECT * FROM {table}{PaymentReversalTargetMigrationSuffix};",
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // Every non-table object from the replacement list is created only after all rows have
            // been copied.
            foreach (GenerationSchemaObject replacement in PaymentReversalTargetGenerationSchemaObjects.Where(
                         item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                        connection,
                        transaction,
                        replacement.Sql,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            await EnsurePaymentMigrationRowCountsAsync(
                    connection,
                    transaction,
                    rowCounts,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The renamed source tables are dropped only after the copied rows have passed the
            // count and row checks.
            await DropPaymentGenerationTablesAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await EnsureNoDatabaseForeignKeyViolationAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);

            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            command.Parameters.AddWithValue("$migrationId", PaymentReversalTargetBundleMigrationId);
            // The "O" format writes a round-trippable ISO 8601 UTC timestamp.
            command.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            // Any affected-row count other than one throws, which rolls back the whole migration.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The payment reversal-target bundle cache migration marker was not written exactly once.");
            }

            IReadOnlyList<GenerationSchemaObject> finalSchemaObjects =
                await ReadGenerationSchemaObjectsAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // requireComplete: true makes the final schema match the full replacement list, not
            // just a subset of it.
            ValidateGenerationSchemaObjects(
                finalSchemaObjects,
                PaymentReversalTargetGenerationSchemaObjects,
                requireComplete: true);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when cancellation caused the
            // failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
