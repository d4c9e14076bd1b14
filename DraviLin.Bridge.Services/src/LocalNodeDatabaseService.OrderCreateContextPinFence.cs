/*
 * Repairs the two fence-pin triggers that guard v2 command-journal inserts and updates, in place
 * and inside one transaction, on a database whose stored schema fingerprint is attested. The
 * upgrade method first checks the operational profile, the stored fingerprint and the foreign-key
 * state. It then either accepts a fence that is already exact, or requires one predecessor marker
 * and a trigger pair that matches one of two predecessor descriptor sets. After rewriting the
 * guards it checks the full fingerprint against the reference and writes it back to metadata. The
 * helpers build the expected trigger SQL from descriptors and compare it with the stored SQL after
 * normalization; any failure rolls back every change.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService
{
    /// <summary>
    /// Runs its steps in a fixed order: profile gate, attestation, fast path, predecessor checks,
    /// neutral-fingerprint check, source-aware check, guard replacement, final fingerprint check,
    /// metadata write. Each check that fails throws InvalidDataException before the next step runs.
    /// </summary>
    private async System.Threading.Tasks.Task UpgradeAttestedOrderCreateContextPinFenceSchemaAsync(
        SqliteConnection connection,
        System.Threading.CancellationToken cancellationToken)
    {
        // All reads, trigger rewrites and the metadata update share this transaction, so a throw
        // anywhere leaves neither half-replaced guards nor a new fingerprint behind.
        await using var transaction = connection.BeginTransaction();
        try
        {
            var currentProfileId = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                cancellationToken).ConfigureAwait(false);

            // Any other profile value is left untouched, and committing the unused transaction
            // ends it without error.
            if (!string.Equals(currentProfileId, CurrentOperationalProfileId, System.StringComparison.Ordinal))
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

            // A blank stored fingerprint, a fingerprint that no longer matches the live schema, or
            // any foreign-key violation rejects the database before anything changes. Because of
            // short-circuiting, the violation count is only read when both fingerprints are equal.
            if (string.IsNullOrWhiteSpace(storedFingerprint)
                || !string.Equals(storedFingerprint, actualFingerprint, System.StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new System.IO.InvalidDataException(
                    "The Local Node schema is not attested for the order-create context-pin fence repair.");
            }

            // Fast path: the triggers already match the operational descriptors, with a local
            // current source allowed. The whole schema must then equal the reference, since this
            // repair has nothing else it could change.
            if (await HasExactOrderCreateOperationalFenceSchemaAsync(connection, transaction, cancellationToken)
                    .ConfigureAwait(false))
            {
                // The stored fence graph is already exact.
                var fenceRepair = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken).ConfigureAwait(false);
                if (!string.Equals(actualFingerprint, fenceRepair, System.StringComparison.Ordinal))
                {
                    throw new System.IO.InvalidDataException(
                        "The Local Node schema differs outside the order-create context-pin fence repair boundary.");
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // The named predecessor migration must be recorded exactly once; a count of zero or a
            // duplicate row both stop the repair.
            if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260829_0117_receipt_print_contract_v2_fence_v1",
                    cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new System.IO.InvalidDataException(
                    "The order-create context-pin fence predecessor is not exact.");
            }

            // The stored triggers come back as a dictionary from trigger name to SQL, which the
            // exactness checks look up by name.
            var storedTriggers = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .ReadStoredTriggersAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Exactly two predecessor shapes are accepted; the polluted shape also sets the flag
            // that forces the 0117 guards to be rewritten before the operational ones.
            if (!TryResolveOrderCreateContextPinFencePredecessor(
                    storedTriggers,
                    out var predecessorFenceDescriptors,
                    out var requiresFrozen0117Normalization))
            {
                throw new System.IO.InvalidDataException(
                    "The order-create context-pin fence predecessor is not exact.");
            }

            // Both fingerprints take the fence object names as their boundary, and a mismatch is
            // reported as a difference outside that boundary. So nothing except the fence may
            // differ from the reference before the triggers are rewritten.
            var actualNeutralFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                OrderCreateContextPinFenceObjectNames).ConfigureAwait(false);
            var referenceNeutralFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                OrderCreateContextPinFenceObjectNames).ConfigureAwait(false);
            if (!string.Equals(actualNeutralFingerprint, referenceNeutralFingerprint, System.StringComparison.Ordinal))
            {
                throw new System.IO.InvalidDataException(
                    "The Local Node schema differs outside the order-create context-pin fence repair boundary.");
            }

            // Verify both named order identities first. A same-label previous-source recreation must be removed before
            // concurrent v2 admission can observe a column-complete fence carrying a stale identity oracle source.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.EnsureExistingFencesAreSourceAwareAsync(
                connection,
                transaction,
                predecessorFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: false,
                cancellationToken).ConfigureAwait(false);

            // For the polluted predecessor, the guards are first reset to the clean 0117
            // descriptors, so that the following replacement starts from an exact known state.
            if (requiresFrozen0117Normalization)
            {
                await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    HybridEdgeReceiptPrintContractV2FenceMigrationV1.CurrentFenceDescriptors,
                    cancellationToken).ConfigureAwait(false);
            }

            // After both stale fence identities are removed, this replacement is idempotent for exact stored guards and
            // creates only missing direct-target fences.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReplaceFenceGuardsAsync(
                connection,
                transaction,
                HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors,
                cancellationToken).ConfigureAwait(false);
            // Repeats the source-aware check against the new operational descriptors, so that the
            // guards just written are verified under the same rule as the predecessor ones.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.EnsureExistingFencesAreSourceAwareAsync(
                connection,
                transaction,
                HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors,
                allowTerminalizedLegacyTwoPinOrders: false,
                cancellationToken).ConfigureAwait(false);

            // Only a full match with the reference counts as success; on a mismatch the throw
            // rolls back the rewritten triggers.
            var upgradedFingerprint = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken).ConfigureAwait(false);
            var currentReferenceFingerprint = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken).ConfigureAwait(false);
            if (!string.Equals(upgradedFingerprint, currentReferenceFingerprint, System.StringComparison.Ordinal))
            {
                throw new System.IO.InvalidDataException(
                    "The order-create context-pin fence repair did not produce the attested current schema.");
            }

            // Stores the new fingerprint so that the next attestation check, which compares stored
            // with actual, passes. Zero affected rows means the fingerprint key is missing, and
            // the throw then rolls back the whole repair.
            await using (var metadataCommand = connection.CreateCommand())
            {
                metadataCommand.Transaction = transaction;
                metadataCommand.CommandText =
                    "UPDATE local_node_metadata SET value = $fingerprint, updated_at_utc = $updatedAtUtc WHERE key = $fingerprintKey;";
                metadataCommand.Parameters.AddWithValue("$fingerprint", upgradedFingerprint);
                metadataCommand.Parameters.AddWithValue(
                    "$fingerprintKey",
                    CurrentOperationalSchemaFingerprintMetadataKey);
                metadataCommand.Parameters.AddWithValue(
                    "$updatedAtUtc",
                    System.DateTimeOffset.UtcNow.ToString("O"));
                if (await metadataCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
                {
                    throw new System.IO.InvalidDataException(
                        "The order-create context-pin fence attestation was not updated exactly once.");
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node repaired the exact order-create context-pin fence schema in place.");
        }
        catch
        {
            // Rolls back with CancellationToken.None, so a cancelled token that caused the failure
            // cannot also stop the rollback. The original exception is then rethrown.
            await transaction.RollbackAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads the live triggers and tests them against the operational descriptors, letting a local
    /// current source count as exact.
    /// </summary>
    private static System.Threading.Tasks.Task<bool> HasExactOrderCreateOperationalFenceSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        System.Threading.CancellationToken cancellationToken)
        => HasExactFenceSchemaAsync(
            connection,
            transaction,
            HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors,
            allowLocalCurrentSource: true,
            cancellationToken);

    /// <summary>
    /// Gives the same exactness test as the async variant, but on a trigger dictionary the caller
    /// has already read.
    /// </summary>
    internal static bool HasExactOrderCreateOperationalFenceSchema(
        System.Collections.Generic.IReadOnlyDictionary<string, string> stored)
        => HasExactFenceSchema(
            stored,
            HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors,
            allowLocalCurrentSource: true);

    /// <summary>
    /// Tests the clean 0117 descriptors first, so a stored pair matching them never asks for
    /// normalization. When it returns false, descriptors is a default (uninitialized)
    /// ImmutableArray that callers must not use.
    /// </summary>
    internal static bool TryResolveOrderCreateContextPinFencePredecessor(
        System.Collections.Generic.IReadOnlyDictionary<string, string> stored,
        out ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor> descriptors,
        out bool requiresFrozen0117Normalization)
    {
        if (HasExactFenceSchema(stored, HybridEdgeReceiptPrintContractV2FenceMigrationV1.CurrentFenceDescriptors))
        {
            descriptors = HybridEdgeReceiptPrintContractV2FenceMigrationV1.CurrentFenceDescriptors;
            requiresFrozen0117Normalization = false;
            return true;
        }

        if (HasExactFenceSchema(
                stored,
                HybridEdgeReceiptPrintContractV2FenceMigrationV1.PollutedPostFenceCurrentFenceDescriptors))
        {
            descriptors = HybridEdgeReceiptPrintContractV2FenceMigrationV1.PollutedPostFenceCurrentFenceDescriptors;
            requiresFrozen0117Normalization = true;
            return true;
        }

        descriptors = default;
        requiresFrozen0117Normalization = false;
        return false;
    }

    /// <summary>
    /// Reads the stored triggers in the caller's transaction and then applies the synchronous
    /// comparison.
    /// </summary>
    private static async System.Threading.Tasks.Task<bool> HasExactFenceSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
            descriptors,
        bool allowLocalCurrentSource,
        System.Threading.CancellationToken cancellationToken)
    {
        var stored = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
            .ReadStoredTriggersAsync(connection, transaction, cancellationToken)
            .ConfigureAwait(false);
        return HasExactFenceSchema(stored, descriptors, allowLocalCurrentSource);
    }

    /// <summary>
    /// The dictionary must hold exactly two entries, so an extra or missing trigger fails at once.
    /// For INSERT and UPDATE the expected name is built, for example
    /// "trg_hybrid_edge_command_v2_fence_pins_insert". The stored SQL and the descriptor-generated
    /// SQL are normalized and compared ordinally. allowLocalCurrentSource defaults to false, which
    /// the predecessor checks rely on.
    /// </summary>
    private static bool HasExactFenceSchema(
        System.Collections.Generic.IReadOnlyDictionary<string, string> stored,
        ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor>
            descriptors,
        bool allowLocalCurrentSource = false)
    {
        if (stored.Count != 2)
        {
            return false;
        }

        foreach (var operation in new[] { "INSERT", "UPDATE" })
        {
            var triggerName = "trg_hybrid_edge_command_v2_fence_pins_" + operation.ToLowerInvariant();
            var expected = HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration
                .CreateFenceGuardSqlForDescriptors(operation, descriptors, allowLocalCurrentSource);
            if (!stored.TryGetValue(triggerName, out var actual)
                || !string.Equals(
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(actual),
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.NormalizeSql(expected),
                    System.StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
