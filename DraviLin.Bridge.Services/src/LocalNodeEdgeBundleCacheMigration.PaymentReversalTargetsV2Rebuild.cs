/*
 * Rebuilds the generation-owned tables of the Edge cache store into their V2 schema inside one
 * SQLite transaction, guarded by a marker row in schema_migrations. A single existing marker means
 * the work is already done, so only the V2 schema is checked. Otherwise the old tables are renamed
 * aside, the new tables are created, rows are copied back by table name and the remaining schema
 * objects are recreated. Row counts, rows, foreign keys and integrity are then verified before the
 * marker is written and the transaction commits. Any failure rolls everything back and rethrows.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Executes Edge migrations that require rebuilding generation-owned tables.
/// </summary>
internal static partial class LocalNodeEdgeBundleCacheMigration
{
    /// <summary>
    /// Completes the payment reversal-target V2 cache migration inside an open transaction.
    /// </summary>
    /// <param name="connection">Open Edge cache-store connection.</param>
    /// <param name="cancellationToken">Cancellation token for the transaction body.</param>
    private static async Task RebuildPaymentReversalTargetsV2BundleCacheAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using SqliteTransaction transaction = connection.BeginTransaction();
        try
        {
            long markerCount = await ReadPaymentReversalTargetsV2MarkerCountAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // One marker row means an earlier run committed, so the V2 schema is revalidated and
            // the otherwise empty transaction commits. This makes repeated calls harmless.
            if (markerCount == 1)
            {
                await ValidatePaymentReversalTargetsV2SchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Any count other than 0 or 1, for example two duplicate markers, is rejected rather
            // than treated as done or not done.
            if (markerCount != 0)
            {
                throw new InvalidDataException(
                    "The payment reversal-targets V2 cache migration marker count is ambiguous.");
            }

            // Checks the pre-migration schema before anything is dropped or renamed.
            await ValidatePaymentReversalTargetSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // Counts are captured before the rename so that EnsurePaymentMigrationRowCountsAsync
            // can later compare the copied tables against them.
            IReadOnlyDictionary<string, long> oldRowCounts =
                await ReadGenerationTableRowCountsAsync(
                    connection,
                    transaction,
                    GenerationTableNames,
                    cancellationToken).ConfigureAwait(false);

            await DropHistoricalGenerationSecondaryObjectsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await RenamePaymentReversalTargetsV2GenerationTablesAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // Only table definitions are created here. Other object types are created after the
            // data copy below.
            foreach (GenerationSchemaObject migrationTable in
                PaymentReversalTargetsV2GenerationSchemaObjects.Where(item =>
                    string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    migrationTable.Sql,
                    cancellationToken).ConfigureAwait(false);
            }

            foreach (string tableName in GenerationTableNames)
            {
                // SELECT * copies columns by position, so each new table's column order must match
                // the renamed source. For a table named x, rows come from x followed by the
                // migration suffix.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {tableName} SELECT * FROM {tableName}{PaymentReversalTargetsV2MigrationSuffix};",
                    cancellationToken).ConfigureAwait(false);
            }

            foreach (GenerationSchemaObject migrationObject in
                PaymentReversalTargetsV2GenerationSchemaObjects.Where(item =>
                    !string.Equals(item.Type, "table", StringComparison.Ordinal)))
            {
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    migrationObject.Sql,
                    cancellationToken).ConfigureAwait(false);
            }

            await EnsurePaymentMigrationRowCountsAsync(
                connection,
                transaction,
                oldRowCounts,
                cancellationToken).ConfigureAwait(false);
            await ValidateGenerationRowsAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The renamed source tables are dropped only after the counts and rows are validated.
            // The foreign-key and integrity checks then run over the final schema alone.
            await DropPaymentReversalTargetsV2GenerationTablesAsync(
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

            // The marker is written last and inside the same transaction, so it commits only
            // together with the rebuilt tables.
            await using SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO schema_migrations (id, applied_at_utc)
VALUES ($migrationId, $appliedAtUtc);
""";
            command.Parameters.AddWithValue("$migrationId", PaymentReversalTargetsV2BundleMigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));

            // Exactly one affected row is required. A duplicate id would fail the insert or be
            // caught here.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The payment reversal-targets V2 cache migration marker was not written exactly once.");
            }

            // Runs the same schema check used on the already-migrated path before committing.
            await ValidatePaymentReversalTargetsV2SchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps a cancelled token from aborting the rollback itself.
            // The bare throw then preserves the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
