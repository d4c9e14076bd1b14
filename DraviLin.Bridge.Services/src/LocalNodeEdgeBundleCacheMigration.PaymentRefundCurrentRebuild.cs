using System.IO;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal static partial class LocalNodeEdgeBundleCacheMigration
{
    private static async Task RebuildPaymentRefundCurrentBundleCacheAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Runs before the transaction opens, so every drop below already happens under the
        // secure-delete setting this call verifies.
        await SetAndVerifySecureDeleteAsync(connection, cancellationToken).ConfigureAwait(false);
        // Passing false asks for an immediate transaction, which takes the write lock now so no
        // other writer can change the schema between validation and the drops.
        await using SqliteTransaction transaction = connection.BeginTransaction(false);
        try
        {
            // The master rows are the migration authority. We never trust a
            // migration marker alone because manual repairs, partial old
            // backups, or an old binary could leave marker state and physical
            // schema disagreeing.
            IReadOnlyList<GenerationSchemaObject> previousObjects =
                await ReadGenerationSchemaObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // With requireAll set, every expected v5 object must be present, not just a subset.
            ValidateGenerationSchemaObjects(
                previousObjects,
                PaymentStateReadGenerationSchemaObjects,
                requireComplete: true);

            // Only after validating the exact immediately preceding v5 schema
            // may an opaque generation cache row pass through this migration
            // untouched. Unknown source schema still cannot participate in a
            // fail-closed v5-to-v6 backup promotion.
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            // Refund decisions and pay attempts are ephemeral. They remember
            // cached synthetic generation ids which v6 can never reproduce, so
            // historical attempt remembrance must stop being restored or
            // served. The refund dependency must disappear before its owner.
            await DropHistoricalGenerationSecondaryObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            // Edge response/proof projections are disposable generation-token
            // derivations. Dropping both always-created tables gives a clean
            // version-6 schema and incidentally removes large, useless
            // cross-table content in a constrained Falcon miniPC.
            await DropEdgeCacheTablesAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            // The refund table still exists, and its three-part foreign key
            // must continue to back its two-part index plus global ordinal
            // uniqueness. It no longer has a child table, so replacing only
            // the index/owner prefix preserves canonical restored generations.
            foreach (GenerationSchemaObject refundObject in PaymentRefundCurrentGenerationSchemaObjects)
            {
                // Statements run in list order, and the same list is checked at the end, so what
                // is created here is exactly what must be found later.
                await ExecuteNonQueryAsync(
                    connection,
                    transaction,
                    refundObject.Sql,
                    cancellationToken).ConfigureAwait(false);
            }

            // Validate rows after constraints but before the durable marker.
            // A v6 deployment must not make migration look complete while the
            // refund cache holds a synthetic owner string that v6 can neither
            // restore nor serve.
            await ValidateGenerationRowsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Both checks run inside the transaction, so any violation throws and rolls back the
            // drops and recreated objects.
            await EnsureNoDatabaseForeignKeyViolationAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await EnsureDatabaseIntegrityAsync(connection, transaction, cancellationToken).ConfigureAwait(false);

            await using SqliteCommand command = connection.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command without its transaction while one is open on
            // the connection.
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);
                """;
            command.Parameters.AddWithValue(
                "$migrationId",
                PaymentRefundCurrentBundleMigrationId);
            command.Parameters.AddWithValue(
                "$appliedAtUtc",
                DateTimeOffset.UtcNow.ToString("O"));
            // Any count other than one throws, which undoes the whole migration through the catch
            // below.
            if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The current payment-refund cache migration marker was not written exactly once.");
            }

            // The physical objects must be the exact bundle this runtime can
            // create and use before either durable marker can commit.
            IReadOnlyList<GenerationSchemaObject> currentObjects =
                await ReadGenerationSchemaObjectsAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            ValidateGenerationSchemaObjects(
                currentObjects,
                PaymentRefundCurrentGenerationSchemaObjects,
                requireComplete: true);

            // The schema_migrations row and the three-part refund constraint
            // must disappear together. Leaving the row behind would make a
            // later full audit believe the backup still proves v5 while the
            // physical owner reference was already gone.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // CancellationToken.None lets rollback still run when the caller's token has already
            // been cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
