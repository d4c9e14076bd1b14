/*
 * Decides whether a SQLite-backed Local Node database needs an in-place schema upgrade, and
 * performs the protected-pin upgrade inside one transaction. Both methods rely on two metadata
 * values: a stored operational profile id and a stored schema fingerprint. The stored fingerprint
 * is checked against one recomputed from the live connection, and against a reference fingerprint
 * built without any connection. A fingerprint computed with named object and migration-id sets is
 * only ever compared with a reference built from the same sets. The upgrade checks attestation,
 * applies the migration classes, re-verifies the result and rewrites both metadata rows before
 * committing; any exception rolls the whole transaction back.
 */
using System.Collections.Frozen;
using System.Data.Common;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using DraviLin.PosKernel;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Returns true only when the database is in a state this upgrade recognises, and false for any
    /// other state. It never changes the schema; every read runs inside the caller's connection and
    /// transaction.
    /// </summary>
    private async Task<bool> IsCurrentSourceMigrationUpgradeRequiredAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        const string marker = "20260912_0142_hybrid_edge_command_journal_local_current_source_v1";
        var markerCount = await ReadMigrationMarkerCountAsync(
                connection, transaction, marker, cancellationToken)
            .ConfigureAwait(false);
        // A count of 0 takes the unmarked path below and 1 takes the marked path; 2 or more throws
        // instead of guessing which state applies.
        if (markerCount > 1)
        {
            throw new InvalidDataException("The local-current journal migration marker boundary is ambiguous.");
        }

        // The stored value may be null or blank; the marked path does not test for that
        // separately, while the unmarked path below rejects it.
        var expectedFingerprint = await ReadMetadataValueAsync(
                connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken)
            .ConfigureAwait(false);
        var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        if (markerCount == 1)
        {
            // The marker is present and the stored attestation still matches the live schema, so
            // nothing is pending.
            if (string.Equals(expectedFingerprint, actualFingerprint, StringComparison.Ordinal))
            {
                return false;
            }
            // The stored fingerprint is stale. An upgrade is reported only if the live schema
            // already equals the reference schema, so that only the attestation needs refreshing.
            var completedReferenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            if (!string.Equals(actualFingerprint, completedReferenceFingerprint, StringComparison.Ordinal))
            {
                return false;
            }
            await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.IsAppliedAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }

        // Without the marker, all three must hold: the journal table exists, a fingerprint was
        // stored, and it matches the live schema exactly. Otherwise the database is not in the
        // attested predecessor state.
        if (!await TableExistsAsync(
                connection, transaction, "hybrid_edge_command_v2_journal", cancellationToken)
            .ConfigureAwait(false)
            || string.IsNullOrWhiteSpace(expectedFingerprint)
            || !string.Equals(expectedFingerprint, actualFingerprint, StringComparison.Ordinal))
        {
            return false;
        }
        // Any existing trigger of this name means the source-identity guard is already in place,
        // so the database is treated as not needing this upgrade.
        var sourceIdentityGuards = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                ["trg_hecv2_local_current_identity_immutable"],
                cancellationToken)
            .ConfigureAwait(false);
        if (sourceIdentityGuards.Count != 0)
        {
            return false;
        }
        // Both sides are computed with the same boundary object names and migration ids. A live
        // schema that differs from the reference in anything these sets do not cover therefore
        // yields false.
        var neutralActualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                LocalCurrentSourceMigrationBoundaryObjectNames,
                LocalCurrentSourceMigrationBoundaryMigrationIds)
            .ConfigureAwait(false);
        var expectedNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                LocalCurrentSourceMigrationBoundaryObjectNames,
                LocalCurrentSourceMigrationBoundaryMigrationIds)
            .ConfigureAwait(false);
        return string.Equals(
            neutralActualFingerprint, expectedNeutralFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs every read, check, migration and metadata write in one transaction on the given
    /// connection. It returns after committing without changes when the stored profile is neither
    /// predecessor id. Otherwise it either commits a fully re-attested schema or throws.
    /// </summary>
    private async Task UpgradeAttestedCurrentProtectedPinSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The transaction is disposed on every exit path, including the early commit and the
        // rethrow from the catch block.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var currentProfile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only a profile that exactly and case-sensitively equals one of the two predecessor
            // ids starts an upgrade. A null profile matches neither and leads to the empty commit.
            var requiresFloorV3Cutover = string.Equals(
                currentProfile, FloorV3PredecessorOperationalProfileId, StringComparison.Ordinal);
            var isProtectedPinSchemaUpgrade = string.Equals(
                currentProfile,
                ProtectedPinOrdinalPredecessorOperationalProfileId,
                StringComparison.Ordinal);
            if (!requiresFloorV3Cutover && !isProtectedPinSchemaUpgrade)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            var storedFingerprint = await ReadMetadataValueAsync(
                    connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken)
                .ConfigureAwait(false);
            var actualFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // A blank or mismatched stored fingerprint means the live schema was not the one last
            // attested, so the cutover refuses to start.
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema is not attested for the current protected-pin cutover.");
            }
            await HybridEdgeCommandJournalCurrentProtectedPinOrdinalMigration.ValidateLegacyTableAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // This second check uses the upgrade's own object and migration-id sets and rejects
            // drift that falls outside the attested protected-pin boundary.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    CurrentProtectedPinSchemaUpgradeObjectNames,
                    CurrentProtectedPinSchemaUpgradeAndUnifiedMigrationIds)
                .ConfigureAwait(false);
            var expectedNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    CurrentProtectedPinSchemaUpgradeObjectNames,
                    CurrentProtectedPinSchemaUpgradeAndUnifiedMigrationIds)
                .ConfigureAwait(false);
            if (!string.Equals(
                    actualNeutralFingerprint, expectedNeutralFingerprint, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The predecessor Local Node schema differs outside the attested protected-pin boundary.");
            }
            // The pending-payment check runs only for the floor-v3 predecessor profile.
            if (requiresFloorV3Cutover)
            {
                await using var authoritativeIndeterminateCommand = connection.CreateCommand();
                authoritativeIndeterminateCommand.Transaction = transaction;
                // Counts manual and cash payment commands whose transport never reached a final
                // state. Any such row blocks the cutover; for example, one row in 'ack_uncertain'
                // makes the count 1 and throws below.
                authoritativeIndeterminateCommand.CommandText = @"
SELECT COUNT(*)
FROM hybrid_edge_command_v2_journal
WHERE command_type IN ('payment.manual-created', 'payment.cash-created')
AND transport_state IN ('pending', 'dispatching', 'ack_uncertain');";
                var unresolvedPayments = Convert.ToInt64(
                    await authoritativeIndeterminateCommand.ExecuteScalarAsync(cancellationToken)
                        .ConfigureAwait(false));
                if (unresolvedPayments != 0)
                {
                    throw new InvalidDataException(
                        "An unresolved floor-v2 payment prevents the payment floor-v3 schema cutover.");
                }
            }
            // Read before ApplyAttestedUpgradeAsync runs, so the branch below acts on the state
            // the database had before the upgrade.
            var hasLocalCurrentSource = await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1
                .IsAppliedAsync(connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeCommandJournalCurrentProtectedPinOrdinalMigration.ApplyAttestedUpgradeAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The fence guards are replaced only when the local-current-source migration is
            // absent, and allowLocalCurrentSource is false to match that state.
            if (!hasLocalCurrentSource)
            {
                await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReplaceFenceGuardsAsync(
                        connection,
                        transaction,
                        HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration
                            .ExactFenceDescriptors,
                        cancellationToken,
                        allowLocalCurrentSource: false)
                    .ConfigureAwait(false);
            }
            // Structural validation runs before any fingerprint is taken, so a malformed result
            // throws here first.
            await HybridEdgeCommandJournalCurrentProtectedPinOrdinalMigration.ValidateCurrentSchemaAsync(
                    connection, transaction, expectedDeleteGuardSql: null, cancellationToken)
                .ConfigureAwait(false);
            // This full fingerprint is the one written to metadata, so the next check against the
            // stored value compares like with like.
            var migratedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The post-upgrade check uses a different pair of sets than the pre-upgrade check, and
            // it is again compared with a reference built from the same pair.
            var migratedNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        UnifiedPaymentReversalAndOrderKernelEngineFenceObjectNames,
                        UnifiedPaymentReversalAndOrderKernelEngineFenceMigrationIds)
                    .ConfigureAwait(false);
            var expectedMigratedNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        UnifiedPaymentReversalAndOrderKernelEngineFenceObjectNames,
                        UnifiedPaymentReversalAndOrderKernelEngineFenceMigrationIds)
                    .ConfigureAwait(false);
            if (!string.Equals(
                    migratedNeutralFingerprint,
                    expectedMigratedNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The protected-pin Local Node schema cutover did not produce the attested current schema.");
            }
            // Both UPDATEs run in one command and share a single timestamp, so the profile and
            // fingerprint rows always carry the same updated_at_utc.
            await using var metadataCommand = connection.CreateCommand();
            metadataCommand.Transaction = transaction;
            metadataCommand.CommandText = @"
UPDATE local_node_metadata SET value = $profile, updated_at_utc = $updatedAtUtc
WHERE key = $profileKey;
UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc
WHERE key = $fingerprintKey;";
            metadataCommand.Parameters.AddWithValue("$profile", CurrentOperationalProfileId);
            metadataCommand.Parameters.AddWithValue("$profileKey", CurrentOperationalProfileMetadataKey);
            metadataCommand.Parameters.AddWithValue("$fingerprint", migratedFingerprint);
            metadataCommand.Parameters.AddWithValue(
                "$fingerprintKey", CurrentOperationalSchemaFingerprintMetadataKey);
            // The round-trip "O" format gives an ISO 8601 string with the offset included.
            metadataCommand.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
            var updated = await metadataCommand.ExecuteNonQueryAsync(cancellationToken)
                .ConfigureAwait(false);
            // ExecuteNonQueryAsync sums the rows changed by both statements. For example, a
            // missing profile row gives 1 and a duplicated key row gives 3, and either throws
            // before commit.
            if (updated != 2)
            {
                throw new InvalidDataException(
                    "The protected-pin Local Node schema attestation was not updated exactly once.");
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational schema upgraded in place to the current protected-pin ordinal range and POS payment descriptors.");
        }
        catch
        {
            // CancellationToken.None keeps the rollback running even when the caller's token was
            // the cause of the failure. The original exception is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
