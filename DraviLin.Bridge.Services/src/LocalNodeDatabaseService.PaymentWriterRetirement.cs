/*
 * Retires the legacy alternate payment-writer tables in place, inside one SQLite transaction that
 * either commits entirely or rolls back entirely. Databases on a different operational profile are
 * left alone. Otherwise the method first requires that the stored schema fingerprint matches a
 * freshly computed one and that there are no foreign-key violations. After that it either
 * re-verifies an earlier retirement or performs a new one. A new retirement drops the empty legacy
 * tables, records a migration marker and rewrites the stored fingerprint. Every check and write
 * goes through the same connection and transaction.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    private async Task RetireLegacyAlternatePaymentWriterSchemaAsync(
        SqliteConnection connection,
        LegacyPaymentRetirementValidationStage validationStage,
        CancellationToken cancellationToken)
    {
        // This id is the key of the schema_migrations row. Its count decides the path: 0 means the
        // retirement has not run yet, 1 means it already ran, and any other count is rejected.
        const string migrationId = "20260826_0114_legacy_alternate_payment_writer_retirement_v1";

        // Every read, check and drop below uses this one transaction. The checks therefore see the
        // same state the drop acts on, and a failure anywhere discards all changes.
        await using var transaction = connection.BeginTransaction(false);
        try
        {
            var currentProfile = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);
            // Other profiles are left as they are. The commit only closes the transaction, which
            // has made no writes at this point.
            if (!string.Equals(currentProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            await ValidateLegacyPaymentRetirementStageAsync(
                connection,
                transaction,
                validationStage,
                cancellationToken).ConfigureAwait(false);

            // These reads collect the full picture before any decision: marker count, which
            // retired tables exist, the attached objects, foreign-key violations and both
            // fingerprints.
            var existingCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                migrationId,
                cancellationToken).ConfigureAwait(false);
            var legacyTables = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames,
                cancellationToken).ConfigureAwait(false);
            var attachedObjects = await ReadLegacyPaymentAttachedObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var foreignKeyViolations = await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var existingSchemaFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken).ConfigureAwait(false);
            var currentSchemaFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // This is the attestation gate. A missing or blank stored fingerprint, any drift from
            // the recomputed value, or any foreign-key violation aborts the method before either
            // path runs.
            if (string.IsNullOrWhiteSpace(existingSchemaFingerprint)
                || !string.Equals(
                    existingSchemaFingerprint,
                    currentSchemaFingerprint,
                    StringComparison.Ordinal)
                || foreignKeyViolations != 0)
            {
                throw new InvalidDataException("The Local Node schema is not attested for legacy alternate payment-writer retirement.");
            }

            // This is the re-run path. The marker exists, so no retired table and no attached
            // object may remain, and the neutral fingerprint must match its post-drop form.
            if (existingCount == 1)
            {
                if (legacyTables.Count != 0 || attachedObjects.Count != 0)
                {
                    throw new InvalidDataException("The retired alternate payment-writer schema is still present after its migration marker.");
                }
                await RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
                    connection,
                    transaction,
                    predecessor: false,
                    validationStage,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Only none or all of the retired tables are accepted. For example, with three retired
            // table names and only two present, the count 2 is neither 0 nor 3, so the method
            // throws. A marker count of 2 or more also throws here.
            if (existingCount != 0
                || (legacyTables.Count != 0
                    && legacyTables.Count != HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames.Length))
            {
                throw new InvalidDataException("The legacy alternate payment-writer retirement boundary is partially present.");
            }

            // With no legacy tables left, any object still reported as attached is treated as
            // inconsistent rather than silently ignored.
            if (legacyTables.Count == 0)
            {
                if (attachedObjects.Count != 0)
                {
                    throw new InvalidDataException("The legacy alternate payment-writer schema has detached objects.");
                }
            }
            else
            {
                // The comparison is an ordinal set equality, so one missing or one extra object
                // name fails the check.
                var expectedObjects = HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredSchemaObjectNames
                    .ToHashSet(StringComparer.Ordinal);
                if (!attachedObjects.SetEquals(expectedObjects))
                {
                    throw new InvalidDataException("The legacy alternate payment-writer schema is not exact.");
                }

                // Retirement proceeds only when every retired table is empty, so the drop cannot
                // discard stored rows.
                foreach (var tableName in HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames)
                {
                    if (await ReadTableRowCountAsync(
                            connection,
                            transaction,
                            tableName,
                            cancellationToken).ConfigureAwait(false) != 0)
                    {
                        throw new InvalidDataException("The legacy alternate payment-writer wrapper contains durable rows and cannot be retired automatically.");
                    }
                }
            }

            // Before anything is dropped, predecessor is true, while after the drop and on
            // re-runs it is false. So the same neutral-fingerprint check runs before and after the
            // cutover with different expectations.
            await RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
                connection,
                transaction,
                predecessor: true,
                validationStage,
                cancellationToken).ConfigureAwait(false);

            // The drop SQL and the marker insert are sent as a single command text. They execute
            // together within the transaction.
            await using (var retirementCommand = connection.CreateCommand())
            {
                retirementCommand.Transaction = transaction;
                retirementCommand.CommandText =
                    HybridEdgeLegacyAlternatePaymentWriterRetirement.DropSchemaSql +
                    "\nINSERT INTO schema_migrations (id, applied_at_utc) VALUES ($migrationId, $appliedAtUtc);";
                retirementCommand.Parameters.AddWithValue("$migrationId", migrationId);
                // The "O" format gives an ISO 8601 round-trip UTC timestamp.
                retirementCommand.Parameters.AddWithValue("$appliedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                await retirementCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            // These values are re-read after the drop to prove the cutover took effect: exactly
            // one marker row, no retired tables, no attached objects and still no foreign-key
            // violations.
            legacyTables = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                HybridEdgeLegacyAlternatePaymentWriterRetirement.RetiredTableNames,
                cancellationToken).ConfigureAwait(false);
            attachedObjects = await ReadLegacyPaymentAttachedObjectsAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            existingCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                migrationId,
                cancellationToken).ConfigureAwait(false);
            if (existingCount != 1
                || legacyTables.Count != 0
                || attachedObjects.Count != 0
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException("The legacy alternate payment-writer retirement cutover is incomplete.");
            }

            await RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
                connection,
                transaction,
                predecessor: false,
                validationStage,
                cancellationToken).ConfigureAwait(false);
            // The fingerprint is recomputed from the post-drop schema. Storing it keeps the
            // attestation gate passing on later runs, which compare the stored value with a fresh
            // computation.
            var writtenSchemaFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);

            await using (var fingerprintCommand = connection.CreateCommand())
            {
                fingerprintCommand.Transaction = transaction;
                fingerprintCommand.CommandText =
                    "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                fingerprintCommand.Parameters.AddWithValue("$fingerprint", writtenSchemaFingerprint);
                fingerprintCommand.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
                fingerprintCommand.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                // Exactly one metadata row must change. A missing fingerprint key row would update
                // 0 rows and abort the whole retirement.
                if (await fingerprintCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException("The legacy alternate payment-writer schema attestation was not updated exactly once.");
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node retired the empty legacy alternate payment-writer wrapper schema in place.");
        }
        catch (Exception exception)
        {
            // Rollback uses CancellationToken.None so that a cancelled token cannot stop the
            // rollback. Capture().Throw() then rethrows the original exception with its original
            // stack trace.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }
}
