/*
 * Upgrades the payment-baseline fence rebase in place, after first running the
 * aggregate-version-zero upgrade on databases that already carry both the rebase and receipt-print
 * version-slot markers. The main method works in one transaction. It gates on the operational
 * profile and the attested fingerprint, then branches on the two marker counts: with neither
 * marker it does nothing, with only the predecessor it applies the rebase, and with the rebase
 * already recorded it validates it. Applying the rebase requires the schema outside the rebase
 * boundary to match the reference first, and afterwards stores the resulting fingerprint in
 * metadata. requireCurrentReference decides whether the result must also equal the reference
 * fingerprint. Every write path ends in the shared metadata helper, which must update exactly one
 * row.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService
{
    /// <summary>
    /// The aggregate-version-zero step runs first and does its own work before this method opens
    /// its transaction. requireCurrentReference is passed through to it unchanged.
    /// </summary>
    private async System.Threading.Tasks.Task UpgradeAttestedPaymentBaselineFenceRebaseSchemaAsync(
        SqliteConnection connection,
        System.Threading.CancellationToken cancellationToken,
        bool requireCurrentReference)
    {
        await UpgradeAttestedLegacyPaymentBaselineAggregateVersionZeroSchemaAsync(
            connection,
            cancellationToken,
            requireCurrentReference).ConfigureAwait(false);

        // This transaction covers the marker reads, the attestation check, the rebase and the
        // metadata write, so a throw rolls all of them back together.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var currentProfileId = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);
            if (!string.Equals(currentProfileId, CurrentOperationalProfileId, System.StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // How the counts decide the path: rebase 0 and predecessor 0 means no work; rebase 0
            // and predecessor 1 means apply; rebase 0 and any other predecessor count throws;
            // rebase 1 means validate whatever the predecessor count; rebase 2 or more throws.
            var markerCount = await HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var predecessorMarkerCount = await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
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
            // Attestation runs before the marker decision, so an unattested database throws even
            // when no marker is present.
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, System.StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false) != 0)
            {
                throw new System.IO.InvalidDataException(
                    "The Local Node schema is not attested for payment-baseline fence rebase.");
            }

            // Neither migration is recorded, so there is nothing to rebase and the read-only
            // transaction is committed.
            if (markerCount == 0 && predecessorMarkerCount == 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // With exactly one predecessor marker, control falls out of this block to the apply
            // path below.
            if (markerCount == 0)
            {
                if (predecessorMarkerCount != 1)
                {
                    throw new System.IO.InvalidDataException(
                        "The payment-baseline fence rebase predecessor marker boundary is ambiguous.");
                }

            }
            else if (markerCount == 1)
            {
                // Already applied: the rebase is validated, and when the reference is not required
                // that alone is enough.
                await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                if (!requireCurrentReference)
                {
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var repairedReferenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken).ConfigureAwait(false);
                // If the live schema differs from the reference, a repair of the current fence
                // guards is tried; a null result means it could not reach the reference, and the
                // method throws. If the repair succeeds, whatever it changed is committed.
                if (!string.Equals(actualFingerprint, repairedReferenceFingerprint, System.StringComparison.Ordinal))
                {
                    if (await TryRepairAttestedCurrentOperationalFenceGuardsAsync(
                            connection,
                            transaction,
                            repairedReferenceFingerprint,
                            cancellationToken).ConfigureAwait(false) == null)
                    {
                        throw new System.IO.InvalidDataException(
                            "The payment-baseline fence rebase schema is not the attested current schema.");
                    }
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            else
            {
                throw new System.IO.InvalidDataException(
                    "The payment-baseline fence rebase marker boundary is ambiguous.");
            }

            // Confirms the schema has the expected pre-rebase shape before any object is changed.
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidatePredecessorSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);

            // Both fingerprints take the rebase's object names and migration ids as their
            // boundary, so only differences outside that boundary make them unequal. A mismatch
            // stops the upgrade before it writes anything.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames,
                HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames,
                HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds).ConfigureAwait(false);
            if (!string.Equals(actualNeutralFingerprint, referenceNeutralFingerprint, System.StringComparison.Ordinal))
            {
                throw new System.IO.InvalidDataException(
                    "The predecessor Local Node schema differs outside the payment-baseline fence rebase boundary.");
            }

            // Applies the rebase, and the fingerprint is then computed again from the changed
            // schema.
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ApplyCurrentSchemaAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            // Without the reference requirement, the new fingerprint is stored as it is, and
            // neither the reference comparison nor the foreign-key recheck runs.
            if (!requireCurrentReference)
            {
                await UpdatePaymentBaselineFenceRebaseAttestationAsync(
                    connection,
                    transaction,
                    upgradedFingerprint,
                    cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var currentReferenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken).ConfigureAwait(false);
            // With the reference required, the result must equal the reference and leave no
            // foreign-key violations; otherwise the rollback undoes the applied rebase.
            if (!string.Equals(upgradedFingerprint, currentReferenceFingerprint, System.StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false) != 0)
            {
                throw new System.IO.InvalidDataException(
                    "The payment-baseline fence rebase did not produce the attested current schema.");
            }

            await UpdatePaymentBaselineFenceRebaseAttestationAsync(
                connection,
                transaction,
                upgradedFingerprint,
                cancellationToken).ConfigureAwait(false);

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded for signed payment-baseline fence rebase.");
        }
        catch
        {
            // Rolls back with CancellationToken.None so the rollback still runs after
            // cancellation, then rethrows the original exception.
            await transaction.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Does nothing unless the candidate check passes. Otherwise it hands the validator and the
    /// refresh step to the aggregate-version-zero migration, and logs only when that migration
    /// reports it upgraded.
    /// </summary>
    private async System.Threading.Tasks.Task UpgradeAttestedLegacyPaymentBaselineAggregateVersionZeroSchemaAsync(
        SqliteConnection connection,
        System.Threading.CancellationToken cancellationToken,
        bool requireCurrentReference)
    {
        if (!await IsCurrentPaymentBaselineAggregateVersionZeroUpgradeCandidateAsync(
                connection,
                cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // The lambda adapts the refresh method to a (connection, transaction, token) callback by
        // capturing requireCurrentReference.
        var upgraded = await HybridEdgeCommandJournalV2AggregateVersionZeroMigration
            .TryUpgradeAttestedLegacyVersionZeroSchemaAsync(
                connection,
                ValidateAttestedLegacyPaymentBaselineAggregateVersionZeroSchemaAsync,
                (legacyConnection, transaction, legacyCancellationToken) =>
                    RefreshAttestedPaymentBaselineAggregateVersionZeroSchemaAsync(
                        legacyConnection,
                        transaction,
                        legacyCancellationToken,
                        requireCurrentReference),
                cancellationToken).ConfigureAwait(false);
        if (upgraded)
        {
            _logger.LogInformation(
                "Local Node operational schema upgraded for aggregate-version-zero creation descriptors.");
        }
    }

    /// <summary>
    /// A deferred SQLite transaction takes no write lock until it writes, and this check only
    /// reads. It returns true only when the profile matches and both marker counts are exactly 1.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> IsCurrentPaymentBaselineAggregateVersionZeroUpgradeCandidateAsync(
        SqliteConnection connection,
        System.Threading.CancellationToken cancellationToken)
    {
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var currentProfileId = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);
            if (!string.Equals(currentProfileId, CurrentOperationalProfileId, System.StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return false;
            }

            var paymentMarkerCount = await HybridEdgePaymentBaselineFenceRebaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            var receiptMarkerCount = await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return paymentMarkerCount == 1 && receiptMarkerCount == 1;
        }
        catch
        {
            await transaction.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Throws instead of returning false. It requires the current profile and exactly one
    /// terminal-aggregate marker and one receipt version-slot marker. The version-zero marker then
    /// picks the check: 1 runs the legacy pre-upgrade validation, 0 the applied validation, and
    /// anything else throws. Attestation is checked last.
    /// </summary>
    private async System.Threading.Tasks.Task ValidateAttestedLegacyPaymentBaselineAggregateVersionZeroSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        System.Threading.CancellationToken cancellationToken)
    {
        var currentProfileId = await ReadMetadataValueAsync(
            connection,
            transaction,
            CurrentOperationalProfileMetadataKey,
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(currentProfileId, CurrentOperationalProfileId, System.StringComparison.Ordinal)
            || await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new System.IO.InvalidDataException(
                "The Local Node schema is not eligible for the attested aggregate-version-zero upgrade.");
        }

        var aggregateVersionZeroMarkerCount = await ReadMigrationMarkerCountAsync(
            connection,
            transaction,
            "20260804_0069_hybrid_edge_v2_order_create_version_zero",
            cancellationToken).ConfigureAwait(false);
        var terminalAggregateVersionMarkerCount = await HybridEdgeTerminalAggregateVersionSlotReleaseMigrationV1
            .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        var receiptVersionSlotMarkerCount = await HybridEdgeReceiptPrintVersionSlotReleaseMigrationV1
            .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
        if (terminalAggregateVersionMarkerCount != 1 || receiptVersionSlotMarkerCount != 1)
        {
            throw new System.IO.InvalidDataException(
                "The Local Node schema is not eligible for the attested aggregate-version-zero upgrade.");
        }

        if (aggregateVersionZeroMarkerCount == 1)
        {
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateLegacyAppliedBeforeAggregateVersionZeroUpgradeAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
        }
        else if (aggregateVersionZeroMarkerCount == 0)
        {
            await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
        }
        else
        {
            throw new System.IO.InvalidDataException(
                "The Local Node schema is not eligible for the attested aggregate-version-zero upgrade.");
        }

        // This uses the same attestation rule as the main upgrade: a non-blank stored fingerprint
        // equal to the live one, and zero foreign-key violations.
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
            || !string.Equals(storedFingerprint, actualFingerprint, System.StringComparison.Ordinal)
            || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw new System.IO.InvalidDataException(
                "The Local Node schema is not attested for the aggregate-version-zero upgrade.");
        }
    }

    /// <summary>
    /// Runs inside the aggregate-version-zero migration's transaction after it has made its
    /// changes. The reference comparison is optional, but the foreign-key check always runs before
    /// the new fingerprint is stored.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshAttestedPaymentBaselineAggregateVersionZeroSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        System.Threading.CancellationToken cancellationToken,
        bool requireCurrentReference)
    {
        await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false);
        if (requireCurrentReference)
        {
            var referenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualFingerprint, referenceFingerprint, System.StringComparison.Ordinal))
            {
                throw new System.IO.InvalidDataException(
                    "The aggregate-version-zero upgrade did not produce the attested current schema.");
            }
        }

        if (await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
        {
            throw new System.IO.InvalidDataException(
                "The aggregate-version-zero upgrade did not produce a foreign-key-valid schema.");
        }

        await UpdatePaymentBaselineFenceRebaseAttestationAsync(
            connection,
            transaction,
            actualFingerprint,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Overwrites the fingerprint row in the caller's transaction with a UTC round-trip timestamp.
    /// Any row count other than one throws, so a missing metadata key fails the enclosing upgrade
    /// instead of being skipped silently.
    /// </summary>
    private static async System.Threading.Tasks.Task UpdatePaymentBaselineFenceRebaseAttestationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string fingerprint,
        System.Threading.CancellationToken cancellationToken)
    {
        await using var metadataCommand = connection.CreateCommand();
        metadataCommand.Transaction = transaction;
        metadataCommand.CommandText =
            "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
        metadataCommand.Parameters.AddWithValue("$fingerprint", fingerprint);
        metadataCommand.Parameters.AddWithValue("$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
        metadataCommand.Parameters.AddWithValue(
            "$updatedAtUtc",
            System.DateTimeOffset.UtcNow.ToString("O"));
        if (await metadataCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new System.IO.InvalidDataException(
                "The payment-baseline fence rebase attestation was not updated exactly once.");
        }
    }
}
