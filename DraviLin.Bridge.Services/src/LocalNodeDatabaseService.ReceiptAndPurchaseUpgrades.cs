/*
 * Runs a set of guarded schema upgrades on the local SQLite operational database, each changing
 * the schema only after checking that the database is in a known, attested state. The attestation
 * lives in local_node_metadata as a profile marker and a stored schema fingerprint. Each step
 * checks that the stored fingerprint matches one recomputed from the live schema and that there
 * are no foreign-key violations before it runs a migration. It then recomputes the fingerprint and
 * writes it back, requiring exactly one metadata row to change. Some steps also compare the live
 * schema with a reference schema built in an in-memory database. The three receipt upgrades form a
 * chain that advances only when the prior step's migration marker is present exactly once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Works inside the caller's transaction and never commits or rolls back; a null result means
    /// the guards could not be repaired to match currentReference, and any guard rebuild already
    /// done stays in the caller's transaction for the caller to settle. On success it returns the
    /// new full fingerprint, which has also been written as the attested value.
    /// </summary>
    private async Task<string?> TryRepairAttestedCurrentOperationalFenceGuardsAsync(SqliteConnection connection, SqliteTransaction transaction, string currentReference, CancellationToken cancellationToken)
    {
        // Both fingerprints are limited to CurrentOperationalFenceGuardRepairObjectNames, so the
        // repair goes ahead only if the live schema matches the reference within that object set,
        // while the guards themselves may differ.
        var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken, CurrentOperationalFenceGuardRepairObjectNames).ConfigureAwait(false);
        var expectedNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken, CurrentOperationalFenceGuardRepairObjectNames).ConfigureAwait(false);
        if (!string.Equals(actualNeutralFingerprint, expectedNeutralFingerprint, StringComparison.Ordinal))
        {
            // Outside the repairable set the live schema differs from the reference, so nothing is
            // touched and the caller gets null.
            return null;
        }

        // The guards are rebuilt in the plain, non-source-aware form the current reference
        // carries.
        await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReplaceFenceGuardsAsync(connection, transaction, HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors, cancellationToken, allowLocalCurrentSource: false).ConfigureAwait(false);
        // After the rebuild the full fingerprint, with no object filter, must equal the reference
        // string the caller supplied, and the foreign-key check must report zero violations;
        // otherwise the method returns null without writing a new attestation.
        var repairedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(repairedFingerprint, currentReference, StringComparison.Ordinal) || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0L)
        {
            return null;
        }

        // Rewrites the attested fingerprint so that later fingerprint comparisons accept the
        // repaired guards.
        await using var attestation = connection.CreateCommand();
        attestation.Transaction = transaction;
        attestation.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
        attestation.Parameters.AddWithValue("$fingerprint", repairedFingerprint);
        attestation.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
        attestation.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        // Zero rows means the fingerprint key is missing; more than one means duplicates. Either
        // way the attestation is unclear, so the method throws instead of returning a fingerprint.
        if (await attestation.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException("The descriptor-fence repair attestation was not updated exactly once.");
        }
        _logger.LogInformation("Local Node current descriptor-fence guards were repaired without modifying durable operations.");
        return repairedFingerprint;
    }

    /// <summary>
    /// Adds the issuance column to the payment-policy table only when the live table matches the
    /// exact shape that comes before that column. The shape check runs twice: first cheaply without
    /// a transaction, then again under the write transaction.
    /// </summary>
    private async Task UpgradeAttestedPaymentPolicyIssuanceAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // A missing table, or one that already mentions source_issued_at_utc, means there is
        // nothing to upgrade.
        var tableSql = await ReadSqliteObjectSqlAsync(connection, null, "hybrid_edge_local_current_payment_policies", cancellationToken).ConfigureAwait(false);
        if (tableSql is null || tableSql.Contains("source_issued_at_utc", StringComparison.Ordinal))
            return;
        // Builds the current schema in a throwaway in-memory database and drops the new column to
        // get the expected predecessor table SQL.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(cancellationToken).ConfigureAwait(false);
        await HybridEdgeLocalCurrentOrderMigrationV1.ApplyAsync(reference, cancellationToken).ConfigureAwait(false);
        await using (var remove = reference.CreateCommand())
        {
            remove.CommandText = "ALTER TABLE hybrid_edge_local_current_payment_policies DROP COLUMN source_issued_at_utc;";
            await remove.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        var predecessorSql = await ReadSqliteObjectSqlAsync(reference, null, "hybrid_edge_local_current_payment_policies", cancellationToken).ConfigureAwait(false);
        // Tables are compared after NormalizeSchemaSql, so formatting differences in the stored
        // CREATE text do not block the match. Any other difference makes the method return quietly
        // with no change.
        if (predecessorSql is null || NormalizeSchemaSql(tableSql) != NormalizeSchemaSql(predecessorSql))
            return;

        // deferred: false opens an immediate transaction, which takes the write lock before the
        // checks are repeated. This lets the re-read see the state the upgrade will actually
        // change.
        await using var transaction = connection.BeginTransaction(deferred: false);
        // Re-read under the lock. If the column appeared between the first read and now, the
        // method returns and disposing the uncommitted transaction rolls it back.
        tableSql = await ReadSqliteObjectSqlAsync(connection, transaction, "hybrid_edge_local_current_payment_policies", cancellationToken).ConfigureAwait(false);
        if (tableSql?.Contains("source_issued_at_utc", StringComparison.Ordinal) == true)
            return;
        const string profile = "hybrid-edge-current-operational-db-v3";
        // The profile marker must equal this exact literal; any other profile, or none, ends the
        // method with no change.
        var marker = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalProfileMetadataKey, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(marker, profile, StringComparison.Ordinal))
            return;
        // The recorded fingerprint must be present and equal the live one, and the table must
        // still match the predecessor. Here a mismatch throws instead of returning, because the
        // earlier unlocked checks already judged the table to be upgradeable.
        var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        var recorded = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(recorded)
            || !string.Equals(actual, recorded, StringComparison.Ordinal)
            || NormalizeSchemaSql(tableSql ?? "") != NormalizeSchemaSql(predecessorSql))
        {
            throw new InvalidDataException("Payment policy issuance predecessor is not attested.");
        }
        // The boundary set names the table being changed, and the marker set names this upgrade's
        // migration marker. Both are passed to the fingerprint taken before and after the
        // migration.
        var boundary = new HashSet<string>(StringComparer.Ordinal) { "hybrid_edge_local_current_payment_policies" };
        var markers = new HashSet<string>(StringComparer.Ordinal) { "20261008_1830_hybrid_edge_payment_policy_issuance_v1" };
        var before = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken, boundary, markers).ConfigureAwait(false);
        await HybridEdgeLocalCurrentOrderMigrationV1.ApplyPaymentPolicyIssuanceAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        var after = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken, boundary, markers).ConfigureAwait(false);
        // The fingerprint taken with the boundary and marker sets must be identical across the
        // migration; any difference is treated as the migration touching more than intended, and
        // the exception discards the transaction.
        if (before != after) throw new InvalidDataException("Payment policy upgrade changed another schema boundary.");
        // The full, unfiltered fingerprint after the migration becomes the new attested value.
        var full = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        await using var metadata = connection.CreateCommand();
        metadata.Transaction = transaction;
        metadata.CommandText = "UPDATE local_node_metadata SET value=$value,updated_at_utc=$time WHERE key=$key;";
        metadata.Parameters.AddWithValue("$value", full);
        metadata.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
        metadata.Parameters.AddWithValue("$key", CurrentOperationalSchemaFingerprintMetadataKey);
        var updated = await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // Commit happens only after exactly one metadata row was updated, so the schema change and
        // its attestation land together or not at all.
        if (updated != 1) throw new InvalidDataException("Payment policy issuance attestation is ambiguous.");
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Payment policy issuance schema upgraded; operational records preserved.");
    }

    /// <summary>
    /// Brings the purchase-document schema up to date by running the purchase-lifecycle and
    /// receipt-property startups on the live database. It does this only when the purchase table
    /// and its created-at index already match what those startups produce on an empty database.
    /// </summary>
    private async Task UpgradeAttestedPurchaseDocumentFenceAsync(SqliteConnection connection, CancellationToken ct)
    {
        const string profile = "hybrid-edge-current-operational-db-v3";
        var table = await ReadSqliteObjectSqlAsync(connection, null, "local_node_purchase_documents", ct).ConfigureAwait(false);
        var index = await ReadSqliteObjectSqlAsync(connection, null, "IX_local_node_purchase_documents_created_at_id", ct, "index").ConfigureAwait(false);
        // Without both the table and the index there is no known predecessor to upgrade.
        if (table is null || index is null)
            return;
        // Reference schema: an in-memory database with both startups applied once.
        await using var reference = new SqliteConnection("Data Source=:memory:");
        await reference.OpenAsync(ct).ConfigureAwait(false);
        await HybridEdgeLocalPurchaseLifecycleSchemaStartup.EnsureAsync(reference).ConfigureAwait(false);
        await HybridEdgeSynchronizationReceiptPropertyTransactionStartup.EnsureAsync(reference).ConfigureAwait(false);
        var tableBefore = await ReadSqliteObjectSqlAsync(reference, null, "local_node_purchase_documents", ct).ConfigureAwait(false);
        var indexBefore = await ReadSqliteObjectSqlAsync(reference, null, "IX_local_node_purchase_documents_created_at_id", ct, "index").ConfigureAwait(false);
        // The live table and index must equal the reference after normalization; a missing
        // reference object compares as an empty string, so it never matches.
        if (NormalizeSchemaSql(table) != NormalizeSchemaSql(tableBefore ?? "") || NormalizeSchemaSql(index) != NormalizeSchemaSql(indexBefore ?? ""))
            return;
        // Running the startups a second time on the reference must leave the table and index SQL
        // unchanged. This shows the startups do not alter these two objects once they are in
        // place, which the live run below depends on.
        await HybridEdgeLocalPurchaseLifecycleSchemaStartup.EnsureAsync(reference).ConfigureAwait(false);
        await HybridEdgeSynchronizationReceiptPropertyTransactionStartup.EnsureAsync(reference).ConfigureAwait(false);
        var tableAfter = await ReadSqliteObjectSqlAsync(reference, null, "local_node_purchase_documents", ct).ConfigureAwait(false);
        var indexAfter = await ReadSqliteObjectSqlAsync(reference, null, "IX_local_node_purchase_documents_created_at_id", ct, "index").ConfigureAwait(false);
        if (NormalizeSchemaSql(tableAfter ?? "") != NormalizeSchemaSql(tableBefore ?? "") || NormalizeSchemaSql(indexAfter ?? "") != NormalizeSchemaSql(indexBefore ?? ""))
            return;

        // Immediate transaction; every check is repeated under the write lock before the live
        // schema is changed.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            table = await ReadSqliteObjectSqlAsync(connection, transaction, "local_node_purchase_documents", ct).ConfigureAwait(false);
            index = await ReadSqliteObjectSqlAsync(connection, transaction, "IX_local_node_purchase_documents_created_at_id", ct, "index").ConfigureAwait(false);
            if (table is null || index is null)
            {
                // The objects vanished after the unlocked check; the empty transaction is
                // committed and nothing is upgraded.
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return;
            }
            // From here on a mismatch throws, and the catch block rolls back. The profile literal,
            // the stored fingerprint equal to the live one, and the table and index shapes must
            // all hold together.
            var marker = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalProfileMetadataKey, ct).ConfigureAwait(false);
            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct).ConfigureAwait(false);
            var recorded = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, ct).ConfigureAwait(false);
            if (!string.Equals(marker, profile, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(recorded)
                || !string.Equals(actual, recorded, StringComparison.Ordinal)
                || NormalizeSchemaSql(table) != NormalizeSchemaSql(tableBefore ?? "")
                || NormalizeSchemaSql(index) != NormalizeSchemaSql(indexBefore ?? ""))
            {
                throw new InvalidDataException("The purchase source attestation does not match the current backup profile.");
            }
            if (await ReadForeignKeyViolationCountAsync(connection, transaction, ct).ConfigureAwait(false) != 0)
                throw new InvalidDataException("The purchase lifecycle predecessor has foreign-key violations.");
            // The fingerprint is taken with only the purchase-document table as its object set,
            // before and after the startups.
            const string boundaryObject = "local_node_purchase_documents";
            var boundaryObjects = new HashSet<string>(StringComparer.Ordinal) { boundaryObject };
            var messageBefore = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct, boundaryObjects).ConfigureAwait(false);
            // The startups run under the transaction already open on the connection.
            await HybridEdgeLocalPurchaseLifecycleSchemaStartup.EnsureAsync(connection, transaction, ct).ConfigureAwait(false);
            await HybridEdgeSynchronizationReceiptPropertyTransactionStartup.EnsureAsync(connection, transaction, ct).ConfigureAwait(false);
            var messageAfter = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct, boundaryObjects).ConfigureAwait(false);
            // The startups must leave the fingerprint for that object set exactly as it was;
            // otherwise the whole upgrade is rolled back.
            if (messageBefore != messageAfter)
                throw new InvalidDataException("The purchase lifecycle upgrade changed the attested purchase-document schema.");
            // The new full fingerprint is written as the attested value in the same transaction as
            // the schema change.
            var fingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct).ConfigureAwait(false);
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            metadata.Parameters.AddWithValue("$fingerprint", fingerprint);
            metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            if (await metadata.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                throw new InvalidDataException("The attestation was not updated exactly once.");
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Local Node operational schema upgraded for purchase-document synchronization fencing.");
        }
        catch
        {
            // Any failure, including a cancelled token, undoes the partial upgrade before the
            // exception is rethrown.
            await transaction.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs the purchase-document schema migration only on a database whose full fingerprint equals
    /// the fingerprint of the reference current schema. Any database that is not exactly at that
    /// point is left alone without error.
    /// </summary>
    private async Task UpgradeAttestedPurchaseDocumentVersionAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // A missing purchase table, an invalid corrected-order fence, or a missing current
            // profile each mean this upgrade does not apply; the transaction ends with no changes.
            if (!await TableExistsOptionalTransactionAsync(connection, transaction, "local_node_purchase_documents", ct).ConfigureAwait(false)
                || !await HybridEdgeCorrectedOrderFenceMigrationV1.ValidateInstalledAsync(connection, transaction, ct).ConfigureAwait(false)
                || !await HasCurrentOperationalProfileAsync(connection, transaction, ct).ConfigureAwait(false))
            {
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return;
            }
            var stored = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, ct).ConfigureAwait(false);
            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct).ConfigureAwait(false);
            var released = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(ct).ConfigureAwait(false);
            // Three-way check: stored equals live, and live equals released. For example, a
            // database whose stored and live fingerprints agree but differ from the reference (an
            // older or newer schema) is skipped silently instead of failing.
            if (string.IsNullOrWhiteSpace(stored) || stored != actual || actual != released)
            {
                await transaction.CommitAsync(ct).ConfigureAwait(false);
                return;
            }
            // Foreign-key violations are the one failure here that throws, since the schema is
            // otherwise eligible.
            if (await ReadForeignKeyViolationCountAsync(connection, transaction, ct).ConfigureAwait(false) != 0)
                throw new InvalidDataException("The purchase source predecessor has foreign-key violations.");
            await HybridEdgeSynchronizationPurchasePaymentDocumentMigrationV1
                .TryUpgradeAttestedPurchaseDocumentSchemaAsync(connection, transaction, ct).ConfigureAwait(false);
            // The fingerprint is recomputed after the migration so that the attestation matches
            // the changed schema.
            var fingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct).ConfigureAwait(false);
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            metadata.Parameters.AddWithValue("$fingerprint", fingerprint);
            metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            if (await metadata.ExecuteNonQueryAsync(ct).ConfigureAwait(false) != 1)
                throw new InvalidDataException("The purchase version attestation was not updated exactly once.");
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation("Local Node operational schema upgraded for purchase-document version authority.");
        }
        catch
        {
            // Undoes the migration and the metadata write together on any failure.
            await transaction.RollbackAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Applies the receipt admission quarantine recovery migration, whose predecessor is the
    /// receipt-print authority binding migration. Its marker checks decide between validating,
    /// skipping, failing, or applying.
    /// </summary>
    private async Task UpgradeAttestedReceiptAdmissionQuarantineRecoverySchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Immediate transaction: marker counts and fingerprints are read under the write lock, so
        // they cannot change before the migration runs.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            if (!string.Equals(
                await ReadMetadataValueAsync(
                        connection,
                        transaction,
                        CurrentOperationalProfileMetadataKey,
                        cancellationToken)
                    .ConfigureAwait(false),
                CurrentOperationalProfileId,
                StringComparison.Ordinal))
            {
                // A database without the current operational profile is not handled by this step;
                // it ends with no changes.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Marker counts are longs read from the migrations' own markers; only the values 0 and
            // 1 are treated as meaningful.
            var markerCount = await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var predecessorMarkerCount = await HybridEdgeReceiptPrintAuthorityBindingMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Unlike the version and continuation steps, a fingerprint mismatch here throws
            // instead of skipping, as do foreign-key violations.
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false) != 0L)
            {
                throw new InvalidDataException("The Local Node schema is not attested for receipt admission quarantine recovery.");
            }

            // A marker count of 1 means this migration is already recorded; its installed objects
            // are validated and nothing is reapplied, so repeated startups are idempotent.
            if (markerCount == 1L)
            {
                await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1
                    .ValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Any other count for this marker, such as 2, or a predecessor count outside 0 and 1,
            // leaves the state unclear and aborts. For example, marker 0 with predecessor 1
            // passes, while marker 0 with predecessor 3 throws.
            if (markerCount != 0L || predecessorMarkerCount is not 0L and not 1L)
            {
                throw new InvalidDataException("The receipt admission quarantine recovery marker boundary is ambiguous.");
            }

            // The predecessor has not been applied yet, so this step waits. Because of this,
            // calling the binding upgrade before this one lets both advance in a single pass.
            if (predecessorMarkerCount == 0L)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The predecessor's installed objects are validated before this migration builds on
            // them.
            await HybridEdgeReceiptPrintAuthorityBindingMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // The fingerprint after the migration replaces the stored one, so the next attestation
            // check on this database succeeds.
            var fingerprintAfter = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            metadata.Parameters.AddWithValue("$fingerprint", fingerprintAfter);
            metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException("The receipt admission quarantine recovery attestation was not updated exactly once.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Local Node operational schema upgraded for receipt admission quarantine recovery.");
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when the caller's token has
            // already been cancelled.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Same marker sequence as the quarantine recovery upgrade, one link further along: it applies
    /// the recovery dependency migration only after the quarantine recovery migration is recorded
    /// exactly once.
    /// </summary>
    private async Task UpgradeAttestedReceiptAdmissionQuarantineRecoveryDependencySchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            if (!string.Equals(
                await ReadMetadataValueAsync(connection, transaction, CurrentOperationalProfileMetadataKey, cancellationToken).ConfigureAwait(false),
                CurrentOperationalProfileId,
                StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // This migration's own marker and its predecessor's marker, the quarantine recovery
            // migration, are both read inside the locked transaction.
            var markerCount = await HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var predecessorMarkerCount = await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var storedFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken).ConfigureAwait(false);
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0L)
            {
                throw new InvalidDataException("The Local Node schema is not attested for receipt recovery dependency repair.");
            }

            // Already recorded: validate the installed objects and stop.
            if (markerCount == 1L)
            {
                await HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1
                    .ValidateAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // A count of 2 or more on either marker, or any nonzero own marker other than 1, makes
            // the state unclear, and the step throws.
            if (markerCount != 0L || predecessorMarkerCount is not 0L and not 1L)
            {
                throw new InvalidDataException("The receipt recovery dependency marker boundary is ambiguous.");
            }

            // Quarantine recovery is not applied yet, so this dependency step commits nothing and
            // returns; it can advance on a later pass.
            if (predecessorMarkerCount == 0L)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The predecessor's installed objects are checked again right before the dependent
            // migration is applied on top of them.
            await HybridEdgeReceiptAdmissionQuarantineRecoveryMigrationV1.ValidateAppliedAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            await HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1.ApplyAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);

            var fingerprintAfter = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
            metadata.Parameters.AddWithValue("$fingerprint", fingerprintAfter);
            metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException("The receipt recovery dependency attestation was not updated exactly once.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Local Node operational schema upgraded for receipt recovery dependency repair.");
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// First link of the receipt marker chain shown here: it applies the receipt-print authority
    /// binding migration once the print version slot release migration is recorded exactly once.
    /// </summary>
    private async Task UpgradeAttestedReceiptPrintAuthorityBindingSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            if (!string.Equals(
                await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken).ConfigureAwait(false),
                CurrentOperationalProfileId,
                StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // This migration's own marker; the predecessor is the version slot release migration.
            var markerCount = await HybridEdgeReceiptPrintAuthorityBindingMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var predecessorMarkerCount = await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var storedFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken).ConfigureAwait(false);
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false) != 0L)
            {
                throw new InvalidDataException("The Local Node schema is not attested for the receipt-print authority binding cutover.");
            }

            if (markerCount == 1L)
            {
                await HybridEdgeReceiptPrintAuthorityBindingMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Same rule as the other chain steps: own marker 0 and predecessor 0 or 1 are the only
            // states that continue past this point.
            if (markerCount != 0L || predecessorMarkerCount is not 0L and not 1L)
            {
                throw new InvalidDataException("The receipt-print authority binding marker boundary is ambiguous.");
            }

            if (predecessorMarkerCount == 0L)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The predecessor is validated before the cutover migration runs on top of it.
            await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1.ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await HybridEdgeReceiptPrintAuthorityBindingMigrationV1.ApplyAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            var fingerprintAfter = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The metadata command is disposed at the end of this block, before commit, instead of
            // at the end of the method.
            await using (var metadata = connection.CreateCommand())
            {
                metadata.Transaction = transaction;
                metadata.CommandText = "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                metadata.Parameters.AddWithValue("$fingerprint", fingerprintAfter);
                metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
                metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException("The receipt-print authority binding attestation was not updated exactly once.");
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Local Node operational schema upgraded for receipt-print authority binding.");
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Applies the receipt-print continuation migration under the same attestation as the purchase
    /// version step. Afterwards the full fingerprint must be unchanged, and no metadata write is
    /// done.
    /// </summary>
    private async Task TryApplyAttestedReceiptPrintContinuationAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // Already installed means there is nothing to do; the transaction ends with no
            // changes.
            if (await HybridEdgeReceiptPrintContinuationMigrationV1.ValidateInstalledAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            // Any missing precondition (no migrations table, no corrected-order fence, no current
            // profile) is a quiet skip here; EnsureReceiptPrintContinuationReadyAsync turns the
            // resulting absence into an error.
            if (!await TableExistsOptionalTransactionAsync(connection, transaction, "schema_migrations", cancellationToken).ConfigureAwait(false)
                || !await HybridEdgeCorrectedOrderFenceMigrationV1.ValidateInstalledAsync(
                    connection, transaction, cancellationToken).ConfigureAwait(false)
                || !await HasCurrentOperationalProfileAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            var stored = await ReadMetadataValueAsync(
                connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken)
                .ConfigureAwait(false);
            var actual = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            // Stored, live and reference fingerprints must all be equal; any difference is skipped
            // without error.
            if (string.IsNullOrWhiteSpace(stored) || stored != actual
                || actual != await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken).ConfigureAwait(false))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            if (await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException("The receipt continuation predecessor has foreign-key violations.");
            }
            await HybridEdgeReceiptPrintContinuationMigrationV1.ApplyAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            // The migration must not change the schema as the fingerprint sees it. That is why the
            // stored attestation is not rewritten, and why a changed fingerprint aborts the
            // migration.
            var after = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection, transaction, cancellationToken).ConfigureAwait(false);
            if (actual != after) throw new InvalidDataException("The receipt continuation upgrade changed the normalized schema.");
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); throw; }
    }

    /// <summary>
    /// Call order matters: the attempt to apply runs first in its own transaction, and validation
    /// then runs outside any transaction against the committed result.
    /// </summary>
    private async Task EnsureReceiptPrintContinuationReadyAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await TryApplyAttestedReceiptPrintContinuationAsync(connection, cancellationToken).ConfigureAwait(false);
        // A null transaction means the check reads the committed state. If the continuation is
        // still not installed, whether skipped or never eligible, startup fails here instead of
        // continuing without it.
        if (!await HybridEdgeReceiptPrintContinuationMigrationV1.ValidateInstalledAsync(
            connection, null, cancellationToken).ConfigureAwait(false)) throw new InvalidDataException(
            "The receipt continuation schema is unavailable.");
    }
}
