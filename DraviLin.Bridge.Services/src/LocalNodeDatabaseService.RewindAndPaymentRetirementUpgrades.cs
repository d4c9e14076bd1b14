/*
 * Runs attested, transactional schema upgrades on a SQLite Local Node database and classifies the
 * local-current order, cash and source layout at startup. Each upgrade opens its own transaction
 * on the caller's connection and first checks the stored operational profile; a different profile
 * commits without changes. Otherwise it reads migration markers, requires the stored schema
 * fingerprint to match a freshly computed one with no foreign-key violations, and then either
 * repairs an already-applied migration or checks and applies it on top of its predecessor. After a
 * repair or an apply it writes the recomputed fingerprint back to local_node_metadata. Any
 * exception rolls the whole transaction back and is rethrown, so a failed step leaves no partial
 * schema or attestation behind.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Upgrades the schema for the inventory lifecycle terminal-head rewind migration, or repairs
    /// it if its marker is already present. The migration's marker count and its predecessor's
    /// marker count choose the path. (1, any) means repair and re-attest. (0, 0) means commit with
    /// no change. (0, 1) means check the predecessor, apply, and re-attest. Every other pair throws
    /// before any write.
    /// </summary>
    private async Task UpgradeAttestedInventoryLifecycleTerminalHeadRewindSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // Every read, repair, apply and metadata update below shares this one transaction, so the
        // catch block can undo all of them together.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var storedProfile = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);
            // A database on another operational profile is out of scope. The transaction is
            // committed only to close it cleanly, because nothing was written.
            if (!string.Equals(
                    storedProfile,
                    CurrentOperationalProfileId,
                    StringComparison.Ordinal))
            {
                // Committing here only ends the transaction. Nothing has been read for writing or
                // changed yet.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Both marker counts are read before the attestation check below, but they are only
            // acted on once that check passes.
            var markerCount = await HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The predecessor's marker count is read here. It must be 0 or 1 for an apply path to
            // be considered.
            var predecessorMarkerCount = await HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1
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
            // The attestation gate throws if the stored fingerprint is blank, differs from the
            // live schema's fingerprint, or any foreign-key violation exists. Because ||
            // short-circuits, the foreign-key count is read only when both fingerprint tests pass.
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal) ||
                await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException(
                    "The Local Node schema is not attested for inventory lifecycle terminal-head rewind.");
            }

            // A marker count of exactly 1 means the migration was recorded earlier. Its objects
            // are repaired and checked instead of applied a second time.
            if (markerCount == 1)
            {
                await HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1
                    .RepairAndValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                // The fingerprint is recomputed after the repair, because the repair may change
                // schema objects. Storing the earlier value would make the next attestation check
                // fail.
                var repairedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken).ConfigureAwait(false);
                await using (var repairMetadata = connection.CreateCommand())
                {
                    repairMetadata.Transaction = transaction;
                    repairMetadata.CommandText =
                        "UPDATE local_node_metadata SET value = $fingerprint, " +
                        "updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                    repairMetadata.Parameters.AddWithValue("$fingerprint", repairedFingerprint);
                    repairMetadata.Parameters.AddWithValue(
                        "$fingerprintKey",
                        CurrentOperationalSchemaFingerprintMetadataKey);
                    repairMetadata.Parameters.AddWithValue(
                        "$updatedAtUtc",
                        DateTimeOffset.UtcNow.ToString("O"));
                    // The update must touch exactly one row. Zero rows means the fingerprint key
                    // is missing from local_node_metadata, and the throw rolls the repair back
                    // with it.
                    if (await repairMetadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                    {
                        throw new InvalidDataException(
                            "The inventory lifecycle terminal-head rewind repair attestation was not updated exactly once.");
                    }
                }

                // This commit makes the repair and the new attestation durable together.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // This check is reached only when markerCount is not 1. For example, markerCount 2, or
            // predecessorMarkerCount 3, is treated as an ambiguous boundary and throws.
            if (markerCount != 0 ||
                predecessorMarkerCount is not (0 or 1))
            {
                throw new InvalidDataException(
                    "The inventory lifecycle terminal-head rewind marker boundary is ambiguous.");
            }

            // The predecessor migration has not been applied, so there is nothing to build on yet.
            // The transaction commits without changes.
            if (predecessorMarkerCount == 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // This "neutral" fingerprint leaves out the migration's boundary objects and the
            // listed migration ids. That way the live schema can be compared with the reference
            // schema apart from what this upgrade is allowed to touch. The trailing null passes no
            // excluded table names.
            var neutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.UpgradeBoundaryObjectNames,
                InventoryLifecycleTerminalHeadRewindAttestedUpgradeMigrationIds,
                null).ConfigureAwait(false);
            // The reference fingerprint is computed with the same exclusion sets. Otherwise the
            // two values would never be comparable.
            var referenceFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1.UpgradeBoundaryObjectNames,
                    InventoryLifecycleTerminalHeadRewindAttestedUpgradeMigrationIds,
                    null).ConfigureAwait(false);
            // Any difference outside the boundary means the database is not the expected
            // predecessor, and the upgrade stops before writing anything.
            if (!string.Equals(neutralFingerprint, referenceFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the inventory lifecycle terminal-head rewind boundary.");
            }

            // The predecessor's own validation runs before ApplyAsync, so the new migration is
            // only applied to a layout that passed that check.
            await HybridEdgeReceiptAdmissionQuarantineRecoveryDependencyMigrationV1
                .ValidateAppliedAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            await HybridEdgePosInventoryOrderLifecycleTerminalHeadRewindMigrationV1
                .ApplyAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // This is the fingerprint of the full, unfiltered schema after the apply. The
            // attestation check on the next start compares against this value.
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            await using (var metadata = connection.CreateCommand())
            {
                metadata.Transaction = transaction;
                metadata.CommandText =
                    "UPDATE local_node_metadata SET value = $fingerprint, " +
                    "updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                metadata.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
                metadata.Parameters.AddWithValue(
                    "$fingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey);
                metadata.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                // The same exactly-one-row rule applies as on the repair path. A missing key
                // undoes the whole apply.
                if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new InvalidDataException(
                        "The inventory lifecycle terminal-head rewind attestation was not updated exactly once.");
                }
            }

            // The log line is written only after a successful commit. Early-return paths log
            // nothing.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded for inventory lifecycle terminal-head rewind.");
        }
        catch
        {
            // CancellationToken.None keeps the rollback from being cancelled by the same token
            // that may have caused the failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// Retires the legacy alternate payment writer, or repairs that retirement if its marker is
    /// already present. It follows the same marker-pair pattern as the rewind upgrade, with
    /// predecessor cash tender retirement. It adds checks on the retired order finalization guard
    /// view and function, and on leftover repaired legacy payment rows. validationStage decides
    /// which payment baseline and local-current boundaries are checked and left out of the neutral
    /// fingerprint comparison.
    /// </summary>
    private async Task UpgradeAttestedLegacyAlternatePaymentWriterRetirementAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken,
        LegacyPaymentRetirementValidationStage validationStage)
    {
        await using var transaction = connection.BeginTransaction();
        try
        {
            var storedProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(storedProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var retirementCount = await HybridEdgeLegacyAlternatePaymentWriterRetirementMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var predecessorRetirementCount = await HybridEdgeLegacyOrderCashTenderRetirementMigrationV1
                .ReadMigrationMarkerCountAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The view and function presence results are nullable. Null on both means the retired
            // guard boundary is absent.
            var retiredView = await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
                .ReadViewPresenceAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            var retiredFunction = await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
                .ReadFunctionPresenceAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            bool retiredGuardsPresent;
            // If either result has a value, both must be true. For example, view true with
            // function null, or either one false, counts as a partial boundary and throws.
            if (retiredView.HasValue || retiredFunction.HasValue)
            {
                if (retiredView != true || retiredFunction != true)
                {
                    throw new InvalidDataException(
                        "The retired order finalization guard boundary is partial.");
                }

                retiredGuardsPresent = true;
            }
            else
            {
                retiredGuardsPresent = false;
            }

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
            // Unlike the rewind upgrade, the foreign-key violation count is always read here
            // before the gate is evaluated.
            var foreignKeyViolationCount = await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(storedFingerprint) ||
                !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal) ||
                foreignKeyViolationCount != 0)
            {
                throw new InvalidDataException(
                    "The Local Node schema is not attested for legacy alternate payment-writer retirement.");
            }

            // A retirement marker of exactly 1 takes the repair path. The migration's objects are
            // repaired and checked, and the recomputed full fingerprint is re-attested. No
            // predecessor checks run on this path.
            if (retirementCount == 1)
            {
                await HybridEdgeLegacyAlternatePaymentWriterRetirementMigrationV1
                    .RepairAndValidateAppliedAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                var repairedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);

                await using (var metadata = connection.CreateCommand())
                {
                    metadata.Transaction = transaction;
                    metadata.CommandText =
                        "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                    metadata.Parameters.AddWithValue("$fingerprint", repairedFingerprint);
                    metadata.Parameters.AddWithValue(
                        "$fingerprintKey",
                        CurrentOperationalSchemaFingerprintMetadataKey);
                    metadata.Parameters.AddWithValue(
                        "$updatedAtUtc",
                        DateTimeOffset.UtcNow.ToString("O"));
                    var attestationCount = await metadata.ExecuteNonQueryAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (attestationCount != 1)
                    {
                        throw new InvalidDataException(
                            "The legacy payment-writer retirement repair attestation was not updated exactly once.");
                    }
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Past the repair branch, only retirementCount 0 with a predecessor count of 0 or 1
            // continues. For example, 0 and 2, or 3 and 1, throws as ambiguous.
            if (retirementCount != 0 ||
                predecessorRetirementCount is not (0 or 1))
            {
                throw new InvalidDataException(
                    "The legacy alternate payment-writer retirement marker boundary is ambiguous.");
            }

            // Repaired legacy payment donor rows without the retired guard boundary are rejected.
            // This runs before the predecessor-count check, so it also applies when the
            // predecessor has not been applied.
            if (retirementCount == 0 && !retiredGuardsPresent &&
                await HasRepairedLegacyPaymentContinuationCaptureLossAsync(connection, transaction)
                    .ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "Repaired legacy payment donor rows remain without the retirement guard boundary.");
            }

            // The predecessor cash tender retirement is absent, so nothing is upgraded. The
            // transaction commits without changes.
            if (predecessorRetirementCount == 0)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var predecessorGuardsPresent = retiredGuardsPresent;
            // This path runs only when both the guard view and function exist. Their layout must
            // then be a recognised predecessor topology before the guard migration is reapplied.
            if (predecessorGuardsPresent)
            {
                var orderFinalizationColumns = await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
                    .ReadViewOrderFinalizationColumnNamesAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false);
                var orderFinalizationTriggers = await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
                    .ReadEnabledCompletedOrderFinalizationTriggerNamesAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The topology is classified from the view and function presence, the view's order
                // finalization columns, and the enabled completed-order finalization trigger
                // names.
                var orderFinalizationPredecessor =
                    HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1
                        .TryClassifyPredecessorTopology(
                            retiredView,
                            retiredFunction,
                            orderFinalizationColumns,
                            orderFinalizationTriggers);
                // Two results throw: BeforeOrderFinalizationGuard, and null for an unrecognised
                // layout. Any other classification falls through to validation and apply.
                switch (orderFinalizationPredecessor)
                {
                    case HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1.
                        RetiredOrderFinalizationPredecessorTopology.BeforeOrderFinalizationGuard:
                        throw new InvalidDataException(
                            "Retired order finalization guards are present without the order finalization guard.");
                    case null:
                        throw new InvalidDataException(
                            "The order finalization guard boundary is outside the retired order finalization guard predecessor topology.");
                }

                // The guard migration is validated, applied, and validated again. Its current
                // state is checked first, and the apply result is then checked again before the
                // payment checks run.
                await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1.ApplyAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await HybridEdgeRetiredOrderFinalizationPathGuardMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // The stage-specific baseline checks run before the cash tender predecessor is
            // validated and before any fingerprint comparison.
            await ValidateLegacyPaymentRetirementStageAsync(
                    connection,
                    transaction,
                    validationStage,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeLegacyOrderCashTenderRetirementMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // Repaired donor rows are checked again here. This covers the case where guards were
            // present at the earlier check, where that check was skipped.
            if (await HasRepairedLegacyPaymentContinuationCaptureLossAsync(connection, transaction)
                    .ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "Repaired legacy payment donor rows remain during predecessor validation.");
            }

            // The predecessor neutral fingerprint is compared before the retirement is applied.
            // Any difference outside the allowed boundary stops the upgrade without writing.
            await RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
                    connection,
                    transaction,
                    predecessor: true,
                    validationStage,
                    cancellationToken)
                .ConfigureAwait(false);

            // The cash tender retirement is validated a second time, directly before ApplyAsync,
            // so the apply follows a passing check.
            await HybridEdgeLegacyOrderCashTenderRetirementMigrationV1.ValidateAppliedAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeLegacyAlternatePaymentWriterRetirementMigrationV1.ApplyAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The full fingerprint is taken right after the apply. This value, not the neutral
            // one, is stored as the new attestation.
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // With predecessor false, the post-apply schema is compared against the reference
            // using the current exclusion lists. The apply must not have changed anything outside
            // the boundary.
            await RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
                    connection,
                    transaction,
                    predecessor: false,
                    validationStage,
                    cancellationToken)
                .ConfigureAwait(false);

            await using (var metadata = connection.CreateCommand())
            {
                metadata.Transaction = transaction;
                metadata.CommandText =
                    "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                metadata.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
                metadata.Parameters.AddWithValue(
                    "$fingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey);
                metadata.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    DateTimeOffset.UtcNow.ToString("O"));
                var attestationCount = await metadata.ExecuteNonQueryAsync(cancellationToken)
                    .ConfigureAwait(false);
                // Anything other than one updated row means the fingerprint key is not present
                // exactly once. The throw undoes the apply.
                if (attestationCount != 1)
                {
                    throw new InvalidDataException(
                        "The legacy payment-writer retirement attestation was not updated exactly once.");
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded for legacy alternate payment-writer retirement.");
        }
        catch
        {
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Builds the exclusion sets for one side of the retirement and requires the live neutral
    /// fingerprint to equal the reference one. predecessor picks the migration-id and table-name
    /// lists for before or after the apply. validationStage adds its payment baseline boundary ids
    /// and object names to both sides alike.
    /// </summary>
    private async Task RequireExactLegacyPaymentRetirementNeutralFingerprintAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        bool predecessor,
        LegacyPaymentRetirementValidationStage validationStage,
        CancellationToken cancellationToken)
    {
        // Concat followed by ToHashSet with ordinal comparison removes duplicate ids when the
        // stage boundary overlaps the base list, so each id is excluded once.
        var excludedMigrationIds = (predecessor
                ? LegacyPaymentRetirementPredecessorExcludedMigrationIds
                : LegacyPaymentRetirementCurrentExcludedMigrationIds)
            .Concat(GetPaymentBaselineBoundaryMigrationIds(validationStage))
            .ToHashSet(StringComparer.Ordinal);
        // The table-name exclusions depend only on predecessor and take nothing from the stage.
        var excludedTableNames = predecessor
            ? LegacyPaymentRetirementPredecessorExcludedTableNames
            : LegacyPaymentRetirementCurrentExcludedTableNames;
        var excludedObjectNames = LegacyPaymentRetirementNeutralExcludedObjectNames
            .Concat(GetPaymentBaselineBoundaryObjectNames(validationStage))
            .ToHashSet(StringComparer.Ordinal);
        // The live fingerprint and the reference fingerprint get identical exclusion sets, so any
        // mismatch comes from schema outside the excluded boundary.
        var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                excludedObjectNames,
                excludedMigrationIds,
                excludedTableNames)
            .ConfigureAwait(false);
        var referenceNeutralFingerprint =
            await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    excludedObjectNames,
                    excludedMigrationIds,
                    excludedTableNames)
                .ConfigureAwait(false);
        if (!string.Equals(actualNeutralFingerprint, referenceNeutralFingerprint, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Local Node schema differs outside the legacy alternate payment-writer retirement boundary.");
        }
    }

    /// <summary>
    /// Runs the baseline checks required by the given stage. Every supported stage validates the
    /// payment baseline fence rebase. The source-predecessor stage also validates the local-current
    /// order and cash source predecessor. The pre-cutover stage instead validates that the source
    /// is absent. Any other enum value throws.
    /// </summary>
    private async Task ValidateLegacyPaymentRetirementStageAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        LegacyPaymentRetirementValidationStage validationStage,
        CancellationToken cancellationToken)
    {
        switch (validationStage)
        {
            case LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundary:
                await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            case LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundaryWithSourcePredecessor:
                await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await ValidateLocalCurrentOrderCashSourcePredecessorAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            case LegacyPaymentRetirementValidationStage.BeforeLocalCurrentAndSourceCutover:
                await HybridEdgePaymentBaselineFenceRebaseMigrationV1.ValidateAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await ValidateLocalCurrentOrderCashSourceAbsentPredecessorAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            default:
                throw new InvalidDataException(
                    "The legacy alternate payment-writer retirement validation stage is unsupported.");
        }
    }

    /// <summary>
    /// Maps a stage to the migration ids excluded from the neutral fingerprint. Each stage starts
    /// from the fence rebase boundary ids. Later stages add the local-current source boundary ids.
    /// The pre-cutover stage also adds the order marker ids and the fixed cash movement migration
    /// id.
    /// </summary>
    private static IReadOnlySet<string> GetPaymentBaselineBoundaryMigrationIds(
        LegacyPaymentRetirementValidationStage validationStage) => validationStage switch
    {
        LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundary =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds,
        LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundaryWithSourcePredecessor =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds
                .Concat(LocalCurrentSourceMigrationBoundaryMigrationIds)
                .ToHashSet(StringComparer.Ordinal),
        LegacyPaymentRetirementValidationStage.BeforeLocalCurrentAndSourceCutover =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryMigrationIds
                .Concat(LocalCurrentOrderMigrationMarkerIds)
                .Append(
                    "20260912_0133_hybrid_edge_local_current_cash_movement_v1")
                .Concat(LocalCurrentSourceMigrationBoundaryMigrationIds)
                .ToHashSet(StringComparer.Ordinal),
        _ => throw new InvalidDataException(
            "The legacy alternate payment-writer retirement validation stage is unsupported.")
    };

    /// <summary>
    /// Maps a stage to excluded schema object names, in the same layers as the migration-id map.
    /// The pre-cutover stage adds the local-current order boundary objects and the cash movement
    /// required objects to the fence rebase and source boundary names.
    /// </summary>
    private static IReadOnlySet<string> GetPaymentBaselineBoundaryObjectNames(
        LegacyPaymentRetirementValidationStage validationStage) => validationStage switch
    {
        LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundary =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames,
        LegacyPaymentRetirementValidationStage.AfterPaymentBaselineEarlyBoundaryWithSourcePredecessor =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames
                .Concat(LocalCurrentSourceMigrationBoundaryObjectNames)
                .ToHashSet(StringComparer.Ordinal),
        LegacyPaymentRetirementValidationStage.BeforeLocalCurrentAndSourceCutover =>
            HybridEdgePaymentBaselineFenceRebaseMigrationV1.UpgradeBoundaryObjectNames
                .Concat(HybridEdgeLocalCurrentOrderMigrationV1.UpgradeBoundaryObjectNames)
                .Concat(HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects)
                .Concat(LocalCurrentSourceMigrationBoundaryObjectNames)
                .ToHashSet(StringComparer.Ordinal),
        _ => throw new InvalidDataException(
            "The legacy alternate payment-writer retirement validation stage is unsupported.")
    };

    /// <summary>
    /// Returns the names of the two payment batch tables and of every schema object attached to
    /// them. In sqlite_schema, a table's tbl_name is its own name. The sql IS NOT NULL filter drops
    /// entries without SQL text, such as automatic indexes.
    /// </summary>
    private static async Task<HashSet<string>> ReadLegacyPaymentAttachedObjectsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT name FROM sqlite_schema WHERE sql IS NOT NULL AND tbl_name IN ($batchTable, $childTable);";
        command.Parameters.AddWithValue("$batchTable", "hybrid_edge_payment_batches");
        command.Parameters.AddWithValue(
            "$childTable",
            "hybrid_edge_payment_batch_children");
        var names = new HashSet<string>(StringComparer.Ordinal);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A HashSet with ordinal comparison keeps each name once and treats names that differ
            // only in case as distinct.
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// Classifies the local-current order, cash and source layout at startup without changing
    /// anything. Another profile returns NotApplicable. A source marker with complete local-current
    /// schema returns Current. Complete schema without the source marker returns
    /// CompleteSourcePredecessor. Fully absent schema returns AbsentSourcePredecessor. Any mixed
    /// state, or a marker count above 1, throws.
    /// </summary>
    private async Task<LocalCurrentOrderCashSourceStartupTopology> ReadLocalCurrentOrderCashSourceStartupTopologyAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A deferred transaction takes no write lock at the start. The method only reads, and
        // commits just to end the transaction.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            var storedProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(storedProfile, CurrentOperationalProfileId, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return LocalCurrentOrderCashSourceStartupTopology.NotApplicable;
            }

            // The counts are held in an array parallel to LocalCurrentOrderMigrationMarkerIds, so
            // the all-absent and all-present tests below can look at every order marker.
            var orderMarkerCounts = new int[LocalCurrentOrderMigrationMarkerIds.Length];
            for (var index = 0; index < orderMarkerCounts.Length; index++)
            {
                orderMarkerCounts[index] = await ReadMigrationMarkerCountAsync(
                        connection, transaction, LocalCurrentOrderMigrationMarkerIds[index], cancellationToken)
                    .ConfigureAwait(false);
                // A duplicate marker is rejected as soon as it is read. For example, a count of 2
                // on the second id throws before the later ids are read.
                if (orderMarkerCounts[index] > 1)
                {
                    throw new InvalidDataException(
                        "The local-current order migration marker boundary is ambiguous.");
                }
            }

            var cashMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260912_0133_hybrid_edge_local_current_cash_movement_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            if (cashMarkerCount > 1)
            {
                throw new InvalidDataException(
                    "The local-current cash migration marker boundary is ambiguous.");
            }

            var sourceMarkerCount = await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260912_0142_hybrid_edge_command_journal_local_current_source_v1",
                    cancellationToken)
                .ConfigureAwait(false);
            if (sourceMarkerCount > 1)
            {
                throw new InvalidDataException(
                    "The local-current source migration marker boundary is ambiguous.");
            }

            // Only the required object names that actually exist are returned. Comparing the
            // counts with the required lengths then shows whether each set is empty or complete.
            var orderObjects = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    HybridEdgeLocalCurrentOrderMigrationV1.RequiredSchemaObjects,
                    cancellationToken)
                .ConfigureAwait(false);
            var cashObjects = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects,
                    cancellationToken)
                .ConfigureAwait(false);
            // For example, order counts [1, 1] give allOrderPresent. Counts [1, 0] give neither
            // flag, which leads to the partial-boundary error below.
            var allOrderAbsent = orderMarkerCounts.All(count => count == 0);
            var allOrderPresent = orderMarkerCounts.All(count => count == 1);
            // Absent means no order marker, no cash marker, and none of the required order or cash
            // objects.
            var allLocalCurrentAbsent = allOrderAbsent &&
                                        cashMarkerCount == 0 &&
                                        orderObjects.Count == 0 &&
                                        cashObjects.Count == 0;
            // Complete means every order marker and the cash marker are exactly 1, and every
            // required order and cash object exists.
            var localCurrentComplete = allOrderPresent &&
                                       cashMarkerCount == 1 &&
                                       orderObjects.Count ==
                                           HybridEdgeLocalCurrentOrderMigrationV1.RequiredSchemaObjects.Length &&
                                       cashObjects.Count ==
                                           HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects.Length;
            // Any mix, such as every marker present but one required cash object missing, is
            // neither absent nor complete and throws.
            if (!allLocalCurrentAbsent && !localCurrentComplete)
            {
                throw new InvalidDataException(
                    "The local-current order or cash schema boundary is partial.");
            }

            if (sourceMarkerCount == 1)
            {
                // The source-aware journal marker is valid only on top of a complete local-current
                // schema. Source marker 1 with the absent schema throws.
                if (!localCurrentComplete)
                {
                    throw new InvalidDataException(
                        "The source-aware journal marker is present before the local-current schema boundary is complete.");
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return LocalCurrentOrderCashSourceStartupTopology.Current;
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // With no source marker, the result records whether the local-current schema is
            // present. The source-aware step is reported as its next stage either way.
            return localCurrentComplete
                ? LocalCurrentOrderCashSourceStartupTopology.CompleteSourcePredecessor
                : LocalCurrentOrderCashSourceStartupTopology.AbsentSourcePredecessor;
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled token cannot leave the read
            // transaction open, and the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
