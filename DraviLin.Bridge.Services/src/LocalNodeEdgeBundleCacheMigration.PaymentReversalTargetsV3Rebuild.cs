/*
 * Rebuilds the payment reversal-targets V3 generation tables inside one SQLite transaction and
 * records the migration in schema_migrations so a later run only re-checks the schema. If the
 * marker is absent, it checks the predecessor schema and counts rows. It then renames the old
 * tables, creates the new tables, copies the rows across and adds the remaining schema objects. It
 * verifies row counts, row contents, foreign keys and integrity before dropping the renamed copies
 * and writing the marker. Any failure rolls the whole transaction back and rethrows the original
 * exception.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildPaymentReversalTargetsV3BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Passing false asks for a non-deferred transaction, so the write lock is taken at once
        // rather than at the first write.
        await using var transaction = connection.BeginTransaction(false);
        try
        {
            var bundleMarkerKind = await ReadPaymentReversalTargetsV3MarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // One marker row means the migration already ran, so the schema is only validated and
            // nothing is rebuilt.
            if (bundleMarkerKind == 1)
            {
                await ValidatePaymentReversalTargetsV3SchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            // Only counts 0 and 1 are accepted; for example, two marker rows stop the migration
            // here.
            if (bundleMarkerKind != 0)
            {
                throw new InvalidDataException(
                    "The payment reversal-targets V3 cache migration marker count is ambiguous.");
            }
            await ValidatePaymentReversalTargetsV3PredecessorAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Row counts are taken before any rename so they can be compared with the rebuilt
            // tables afterwards.
            var oldRowCounts = await ReadGenerationTableRowCountsAsync(
                connection,
                transaction,
                GenerationTableNames,
                cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await RenamePaymentReversalTargetsV3GenerationTablesAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Only table definitions are created here; the other schema objects wait until after
            // the copy, so none of them exist while rows are inserted.
            foreach (var sourceObject in PaymentReversalTargetsV3GenerationSchemaObjects.Where(
                         static item => string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    sourceObject.Sql,
                    cancellationToken).ConfigureAwait(false);
            }
            foreach (var tableName in GenerationTableNames)
            {
                // SELECT * copies columns by position, so each new table must list its columns in
                // the same order as its renamed predecessor.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {tableName} " +
                    $"SELECT * FROM {tableName}_payment_reversal_targets_v3_bundle_0077;",
                    cancellationToken).ConfigureAwait(false);
            }
            foreach (var sourceObject in PaymentReversalTargetsV3GenerationSchemaObjects.Where(
                         static item => !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    sourceObject.Sql,
                    cancellationToken).ConfigureAwait(false);
            }
            // The counts captured before the rename are checked against the rebuilt tables before
            // the old copies are dropped.
            await EnsurePaymentMigrationRowCountsAsync(
                connection,
                transaction,
                oldRowCounts,
                cancellationToken).ConfigureAwait(false);
            await ValidateGenerationRowsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The renamed copies are dropped only after the row checks pass, so a failed check
            // rolls back with them still present.
            await DropPaymentReversalTargetsV3GenerationTablesAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await EnsureNoDatabaseForeignKeyViolationAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The marker is written last, inside the same transaction, so it commits only together
            // with the rebuilt tables.
            await using var markerCommand = connection.CreateCommand();
            markerCommand.Transaction = transaction;
            markerCommand.CommandText =
                "INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
            markerCommand.Parameters.AddWithValue("$migrationId", PaymentReversalTargetsV3BundleMigrationId);
            markerCommand.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Anything other than exactly one affected row aborts and rolls back the whole
            // migration.
            if (await markerCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The payment reversal-targets V3 cache migration marker was not written exactly once.");
            }
            await ValidatePaymentReversalTargetsV3SchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // CancellationToken.None lets the rollback run even when the failure came from
            // cancellation, and Capture().Throw() rethrows with the original stack trace.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
