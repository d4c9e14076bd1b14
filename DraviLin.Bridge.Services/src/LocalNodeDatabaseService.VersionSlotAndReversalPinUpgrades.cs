/*
 * Performs two in-place upgrades of the Local Node SQLite operational schema, and each runs only
 * when the stored operational profile equals the current one. The version-slot upgrade first uses
 * a validation transaction to sort the database into one of three states: already past a later
 * receipt-print release, already upgraded, or an exact predecessor. Only the predecessor state
 * turns off foreign-key enforcement and re-checks everything in a second transaction. It then
 * applies the migration, checks the result against a reference fingerprint and rewrites the stored
 * fingerprint. The payment-reversal upgrade uses one transaction and reads four migration markers
 * to decide which of a chain of migrations still need applying. Every mismatch throws
 * InvalidDataException and rolls back.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Upgrades the schema to the terminal aggregate version-slot release, but only from an exactly
    /// attested predecessor. A database that is already upgraded is only checked. Any other state
    /// throws.
    /// </summary>
    private async Task UpgradeAttestedTerminalAggregateVersionSlotReleaseSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var requiresUpgrade = false;
        // A non-deferred transaction begins immediately and takes the write lock up front. This
        // keeps the values read here consistent with each other.
        await using (var attestation = connection.BeginTransaction(deferred: false))
        {
            try
            {
                var metadataProfile = await ReadMetadataValueAsync(
                    connection,
                    attestation,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken).ConfigureAwait(false);
                // A database of another profile, or one with no profile value (null never equals
                // the id), is left untouched. The empty transaction is committed and nothing is
                // upgraded.
                if (!string.Equals(metadataProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
                {
                    await attestation.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // A marker count of 1 means the migration is recorded as applied and 0 means it is
                // absent. Any other count is treated as ambiguous further down.
                var markerCount = await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(connection, attestation, cancellationToken)
                    .ConfigureAwait(false);
                var receiptPrintReleaseMarkerCount = await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(connection, attestation, cancellationToken)
                    .ConfigureAwait(false);
                var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    attestation,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken).ConfigureAwait(false);
                // This is a fingerprint over the full schema. On every path it must equal the
                // stored attestation before the database is accepted.
                var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    attestation,
                    cancellationToken).ConfigureAwait(false);
                // A receipt-print release marker means the database is already past this upgrade.
                // It is only checked: its own validation must pass, the version-slot marker must
                // also be present, the fingerprints must match and there must be no foreign-key
                // violations.
                if (receiptPrintReleaseMarkerCount == 1)
                {
                    await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1.ValidateAppliedAsync(
                        connection,
                        attestation,
                        cancellationToken).ConfigureAwait(false);
                    if (markerCount != 1
                        || string.IsNullOrWhiteSpace(storedFingerprint)
                        || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                        || await ReadForeignKeyViolationCountAsync(connection, attestation, cancellationToken).ConfigureAwait(false) != 0)
                    {
                        throw new InvalidDataException(
                            "The receipt-print version-slot release schema is not exactly attested.");
                    }

                    await attestation.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // A count such as 2 cannot be classified, so the method stops rather than guess
                // which schema is present.
                if (receiptPrintReleaseMarkerCount != 0)
                {
                    throw new InvalidDataException(
                        "The receipt-print version-slot release marker is ambiguous.");
                }

                // The database is already upgraded. The neutral fingerprints leave out this
                // release's own schema objects and migration ids, so everything outside the
                // release must equal the reference build. Both the stored and live full
                // fingerprints must also agree.
                if (markerCount == 1)
                {
                    await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.ValidateCurrentSchemaAsync(
                        connection,
                        attestation,
                        cancellationToken).ConfigureAwait(false);
                    var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        attestation,
                        cancellationToken,
                        schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
                    var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(storedFingerprint)
                        || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                        || !string.Equals(
                            actualNeutralFingerprint,
                            referenceNeutralFingerprint,
                            StringComparison.Ordinal)
                        || await ReadForeignKeyViolationCountAsync(
                            connection,
                            attestation,
                            cancellationToken).ConfigureAwait(false) != 0)
                    {
                        throw new InvalidDataException(
                            "The current terminal aggregate version-slot release schema is not exactly attested.");
                    }

                    await attestation.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // From here on the database must be a clean predecessor: no version-slot marker, a
                // stored fingerprint that matches the live one, and zero foreign-key violations.
                if (markerCount != 0
                    || string.IsNullOrWhiteSpace(storedFingerprint)
                    || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                    || await ReadForeignKeyViolationCountAsync(connection, attestation, cancellationToken).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException(
                        "The predecessor Local Node schema is not attested for terminal aggregate version-slot release.");
                }

                // The predecessor must pass both the current claim-release schema check and this
                // release's predecessor check. Its fingerprint outside the release boundary must
                // also match the reference exactly.
                await HybridEdgeTerminalAggregateClaimReleaseMigrationV1.ValidateCurrentSchemaAsync(
                    connection,
                    attestation,
                    cancellationToken).ConfigureAwait(false);
                await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.ValidatePredecessorSchemaAsync(
                    connection,
                    attestation,
                    cancellationToken).ConfigureAwait(false);
                await RequireExactVersionSlotNeutralFingerprintAsync(
                    connection,
                    attestation,
                    cancellationToken).ConfigureAwait(false);
                // The flag is raised before the commit. If the commit throws, the catch rethrows,
                // so the flag is never acted on.
                requiresUpgrade = true;
                await attestation.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                await attestation.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }

        if (!requiresUpgrade)
        {
            return;
        }

        try
        {
            await SetForeignKeyEnforcementForVersionSlotUpgradeAsync(
                connection,
                enabled: false,
                cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: false);
            try
            {
                // All the checks are repeated inside the write transaction. Another connection
                // could have changed the database between the two transactions, and each message
                // below reports such a change as happening during the cutover.
                var metadataProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken).ConfigureAwait(false);
                if (!string.Equals(metadataProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The Local Node operational profile changed during terminal aggregate version-slot release.");
                }

                var markerCount = await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
                    .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                var storedFingerprint = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    cancellationToken).ConfigureAwait(false);
                var inspectedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                // The predecessor state is required again: no marker, a live fingerprint that is
                // non-blank and equals the stored one, and no foreign-key violations.
                if (markerCount != 0
                    || string.IsNullOrWhiteSpace(inspectedFingerprint)
                    || !string.Equals(inspectedFingerprint, storedFingerprint, StringComparison.Ordinal)
                    || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException(
                        "The terminal aggregate version-slot predecessor changed during cutover.");
                }

                await HybridEdgeTerminalAggregateClaimReleaseMigrationV1.ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.ValidatePredecessorSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await RequireExactVersionSlotNeutralFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                // The migration is applied with enforcement off, then checked by the release's own
                // current-schema validation before any fingerprint is taken.
                await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1.ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                // This full fingerprint of the upgraded schema is what gets stored as the new
                // attestation. The neutral pair below checks that nothing outside the release
                // boundary moved.
                var initializedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
                    migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
                var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
                    migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
                // Enforcement was off during the apply, so this violation count is the only check
                // that the migrated rows still satisfy their foreign keys.
                if (!string.Equals(
                        actualNeutralFingerprint,
                        referenceNeutralFingerprint,
                        StringComparison.Ordinal)
                    || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
                {
                    throw new InvalidDataException(
                        "The terminal aggregate version-slot cutover did not produce the attested current schema.");
                }

                // The update must touch exactly one row. If the fingerprint key row is missing,
                // zero rows change, the method throws, and the whole cutover rolls back.
                await using var metadata = connection.CreateCommand();
                metadata.Transaction = transaction;
                metadata.CommandText = """
                    UPDATE local_node_metadata
                    SET value = $fingerprint, updated_at_utc = $updatedAtUtc
                    WHERE key = $fingerprintKey;
                    """;
                metadata.Parameters.AddWithValue("$fingerprint", initializedFingerprint);
                metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
                // The "O" format writes an ISO 8601 round-trip timestamp in UTC.
                metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
                if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The terminal aggregate version-slot schema attestation was not updated exactly once.");
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // CancellationToken.None is passed so that a token that is already cancelled
                // cannot stop the rollback.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            // The finally block runs after the transaction has been disposed, so enforcement is
            // switched back on outside any transaction. It runs whether the cutover succeeded or
            // failed, and it also uses CancellationToken.None.
            await SetForeignKeyEnforcementForVersionSlotUpgradeAsync(
                connection,
                enabled: true,
                CancellationToken.None).ConfigureAwait(false);
        }

        // Reached only after a committed cutover. The already-attested paths and the other-profile
        // path return earlier without logging.
        _logger.LogInformation(
            "Local Node operational schema upgraded in place for terminal aggregate version-slot release.");
    }

    /// <summary>
    /// Throws unless the live schema and the reference schema have the same fingerprint once this
    /// release's objects and migration ids are left out. The version-slot upgrade calls it in both
    /// of its transactions on the predecessor path.
    /// </summary>
    private async Task RequireExactVersionSlotNeutralFingerprintAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
            connection,
            transaction,
            cancellationToken,
            schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
            migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
        var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
            cancellationToken,
            schemaObjectNamesToExclude: TerminalAggregateVersionSlotReleaseSchemaUpgradeObjectNames,
            migrationIdsToExcludeFromAppliedMigrationDigest: TerminalAggregateVersionSlotReleaseSchemaUpgradeMigrationIds).ConfigureAwait(false);
        if (!string.Equals(
                actualNeutralFingerprint,
                referenceNeutralFingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The predecessor Local Node schema differs outside the terminal aggregate version-slot boundary.");
        }
    }

    private static async Task SetForeignKeyEnforcementForVersionSlotUpgradeAsync(
        SqliteConnection connection,
        bool enabled,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = enabled ? "PRAGMA foreign_keys = ON;" : "PRAGMA foreign_keys = OFF;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await using var verify = connection.CreateCommand();
        verify.CommandText = "PRAGMA foreign_keys;";
        if (Convert.ToInt64(
                await verify.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                CultureInfo.InvariantCulture) != (enabled ? 1 : 0))
        {
            throw new InvalidDataException(
                "The terminal aggregate version-slot foreign-key mode is invalid.");
        }
    }

    /// <summary>
    /// Repairs only the exact schema already attested for the payment-reversal protected-pin release.
    /// </summary>
    private async Task UpgradeAttestedUnifiedPaymentReversalProtectedPinSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Everything here happens in one immediate transaction, so any failure before the commit
        // undoes every applied migration together.
        await using var transaction = connection.BeginTransaction(deferred: false);
        try
        {
            var metadataProfile = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);
            // As in the version-slot path, a database of another profile, or one with no profile
            // value, is committed unchanged.
            if (!string.Equals(metadataProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var storedFingerprint = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken).ConfigureAwait(false);
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // The stored attestation must match the live schema, and there must be no foreign-key
            // violations, before any marker is even read.
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException(
                    "The Local Node schema is not attested for the unified payment-reversal protected-pin cutover.");
            }

            // The four markers form a chain: payment-reversal pin, order-kernel engine fence,
            // receipt-print fence and provenance pin. Each one is expected only if all the ones
            // before it are present.
            var markerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260827_0115_unified_payment_reversal_protected_pin_v1",
                cancellationToken).ConfigureAwait(false);
            var engineFenceMarkerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260827_0116_order_kernel_engine_fence_v1",
                cancellationToken).ConfigureAwait(false);
            var receiptPrintFenceMarkerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260829_0117_receipt_print_contract_v2_fence_v1",
                cancellationToken).ConfigureAwait(false);
            var receiptPrintProvenanceMarkerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260829_0118_receipt_print_provenance_pin_v1",
                cancellationToken).ConfigureAwait(false);
            // All four markers are present, so the schema is already current and is only checked
            // before committing with no writes. If the exact order-create fence schema is present,
            // the full fingerprint must equal the reference.
            if (markerCount == 1
                && engineFenceMarkerCount == 1
                && receiptPrintFenceMarkerCount == 1
                && receiptPrintProvenanceMarkerCount == 1)
            {
                if (await HasExactOrderCreateOperationalFenceSchemaAsync(connection, transaction, cancellationToken).ConfigureAwait(false))
                {
                    var currentOperationalReference = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken).ConfigureAwait(false);
                    if (!string.Equals(actualFingerprint, currentOperationalReference, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "The Local Node schema differs outside the unified payment-reversal protected-pin cutover boundary.");
                    }
                }
                else
                {
                    // When the order-create fence schema is not present, the provenance pin must
                    // validate, and the fingerprint outside the order-create fence objects must
                    // match the reference.
                    await HybridEdgeReceiptPrintProvenancePinMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken).ConfigureAwait(false);
                    var actualOrderCreateNeutral = await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        OrderCreateContextPinFenceObjectNames).ConfigureAwait(false);
                    var predecessorOrderCreateNeutral = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        OrderCreateContextPinFenceObjectNames).ConfigureAwait(false);
                    if (!string.Equals(actualOrderCreateNeutral, predecessorOrderCreateNeutral, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException(
                            "The Local Node schema differs outside the unified payment-reversal protected-pin cutover boundary.");
                    }
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Only prefixes of the chain are accepted, and the last migration applied is
            // validated. For example, markers 1,1,0,0 validate the engine fence. Markers 1,0,1,0
            // fit no prefix and throw as ambiguous. Markers 0,0,0,0 skip validation and fall
            // through to apply all four.
            if (markerCount == 1
                && engineFenceMarkerCount == 1
                && receiptPrintFenceMarkerCount == 1
                && receiptPrintProvenanceMarkerCount == 0)
            {
                await HybridEdgeReceiptPrintContractV2FenceMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }
            else if (markerCount == 1
                && engineFenceMarkerCount == 1
                && receiptPrintFenceMarkerCount == 0
                && receiptPrintProvenanceMarkerCount == 0)
            {
                await HybridEdgeOrderKernelEngineFenceMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }
            else if (markerCount == 1
                && engineFenceMarkerCount == 0
                && receiptPrintFenceMarkerCount == 0
                && receiptPrintProvenanceMarkerCount == 0)
            {
                await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }
            else if (markerCount != 0
                || engineFenceMarkerCount != 0
                || receiptPrintFenceMarkerCount != 0
                || receiptPrintProvenanceMarkerCount != 0)
            {
                throw new InvalidDataException(
                    "The unified payment-reversal, order-kernel, receipt-print fence, or provenance-pin migration marker is ambiguous.");
            }

            // These fingerprints leave out the chain's objects and migration ids, so a partly
            // upgraded database can be compared with the reference. For example, one at 1,0,0,0
            // must still match everywhere outside the chain.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                schemaObjectNamesToExclude: UnifiedPaymentReversalAndOrderKernelEngineFenceObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest: UnifiedPaymentReversalAndOrderKernelEngineFenceMigrationIds).ConfigureAwait(false);
            var predecessorNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                schemaObjectNamesToExclude: UnifiedPaymentReversalAndOrderKernelEngineFenceObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest: UnifiedPaymentReversalAndOrderKernelEngineFenceMigrationIds).ConfigureAwait(false);
            if (!string.Equals(actualNeutralFingerprint, predecessorNeutralFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Local Node schema differs outside the unified payment-reversal protected-pin cutover boundary.");
            }

            // The missing migrations are applied in chain order, and each runs only when its
            // marker count is zero.
            if (markerCount == 0)
            {
                await HybridEdgeUnifiedPaymentReversalProtectedPinMigrationV1.ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }

            if (engineFenceMarkerCount == 0)
            {
                await HybridEdgeOrderKernelEngineFenceMigrationV1.ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }

            if (receiptPrintFenceMarkerCount == 0)
            {
                await HybridEdgeReceiptPrintContractV2FenceMigrationV1.ApplyAttestedUpgradeAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
            }

            // This runs unconditionally. Every path that reaches here has a provenance marker
            // count of zero, because the all-applied case has already returned.
            await HybridEdgeReceiptPrintProvenancePinMigrationV1.ApplyAttestedUpgradeAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // After the apply, the full fingerprint, with nothing left out, must equal the
            // reference. This ties the chained result to the expected current schema.
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            var currentReference = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken).ConfigureAwait(false);
            if (!string.Equals(upgradedFingerprint, currentReference, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The unified payment-reversal, order-kernel, receipt-print, and provenance-pin cutover did not produce the attested current schema.");
            }

            // The new fingerprint replaces the stored attestation. The update must change exactly
            // one row, or the method throws and every applied migration rolls back.
            await using var metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            metadata.CommandText = """
                UPDATE local_node_metadata
                SET value = $fingerprint, updated_at_utc = $updatedAtUtc
                WHERE key = $fingerprintKey;
                """;
            metadata.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
            metadata.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The unified payment-reversal protected-pin schema attestation was not updated exactly once.");
            }

            // The message is logged only after the commit succeeds. The already-current and
            // other-profile paths return without logging.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node upgraded the unified payment-reversal, order-kernel, receipt-print fence, and provenance-pin trigger schema in place.");
        }
        catch
        {
            // CancellationToken.None is used so that the rollback still runs when the failure was
            // itself a cancellation.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
