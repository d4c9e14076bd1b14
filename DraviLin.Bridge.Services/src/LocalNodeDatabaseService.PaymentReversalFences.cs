/*
 * Upgrades the two fence-pin triggers on the hybrid edge command journal from a predecessor
 * descriptor set to the current one, all inside a single write transaction. The upgrade runs only
 * when the stored operational profile equals the current profile and the stored triggers match the
 * predecessor form exactly; any other state is committed without changes. Before rewriting, the
 * whole schema must match its durable fingerprint attestation, and the schema outside the two
 * triggers must match the reference. Afterwards, the full schema must equal the reference before
 * the new fingerprint is stored. Any mismatch throws, and the finally block disposes the
 * uncommitted transaction, which rolls everything back.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SQLitePCL;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    private async Task MigrateHybridEdgeCommandJournalPaymentReversalFencesAsync(
        SqliteConnection connection,
        CancellationToken ct)
    {
        // With deferred set to false the transaction begins immediately, so the write lock is held
        // from the first read and nothing can change between the checks and the rewrite.
        SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        try
        {
            string previousOperationalProfile = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalProfileMetadataKey,
                ct);
            // A different profile means this migration does not apply; committing the empty
            // transaction just releases the lock.
            if (!string.Equals(
                previousOperationalProfile,
                CurrentOperationalProfileId,
                StringComparison.Ordinal))
            {
                await transaction.CommitAsync(ct);
                return;
            }

            Dictionary<string, string> triggers = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReadStoredTriggersAsync(
                connection,
                transaction,
                ct);
            // The target set comes from the inventory lifecycle migration's operational
            // descriptors, not from a list owned by the payment reversal migration.
            ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor> currentProfileDescriptors =
                HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors;
            // The predecessor is the previous campaign tax descriptor set with every
            // purchase-document.post descriptor removed.
            ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor> predecessorProfileDescriptors =
                HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousCampaignTaxFenceDescriptors
                    .Where(descriptor =>
                        descriptor.CommandType != "purchase-document.post")
                    .ToImmutableArray();
            var targetTriggers = new Dictionary<string, string>(StringComparer.Ordinal);
            var predecessorTriggers = new Dictionary<string, string>(StringComparer.Ordinal);
            // One trigger is built per operation, for example "INSERT" gives the name ending in
            // "_insert". Both dictionaries share the same two keys, so either can be compared
            // against what is stored.
            foreach (string operation in new[] { "INSERT", "UPDATE" })
            {
                string triggerName =
                    $"trg_hybrid_edge_command_v2_fence_pins_{operation.ToLowerInvariant()}";
                targetTriggers[triggerName] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.CreateFenceGuardSqlForDescriptors(
                        operation,
                        currentProfileDescriptors,
                        true);
                predecessorTriggers[triggerName] =
                    HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.CreateFenceGuardSqlForDescriptors(
                        operation,
                        predecessorProfileDescriptors,
                        true);
            }
            // The triggers already have the target form, so a repeated run is a no-op.
            if (MatchesTriggers(triggers, targetTriggers))
            {
                await transaction.CommitAsync(ct);
                return;
            }
            // An unrecognised trigger shape is left untouched rather than overwritten or reported
            // as an error.
            if (!MatchesTriggers(triggers, predecessorTriggers))
            {
                await transaction.CommitAsync(ct);
                return;
            }
            string currentOperationalFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, ct);
            string durableOperationalAttestation =
                await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalSchemaFingerprintMetadataKey,
                    ct);
            // A missing or blank attestation fails here too, so the upgrade never proceeds on a
            // schema whose fingerprint was not previously recorded.
            if (string.IsNullOrWhiteSpace(durableOperationalAttestation) ||
                !string.Equals(
                    currentOperationalFingerprint,
                    durableOperationalAttestation,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Purchase document fence predecessor schema is not attested.");
            }
            // Excluding the two trigger names lets the next comparison cover every other schema
            // object, which must already equal the reference.
            HashSet<string> logicalExclusions =
                targetTriggers.Keys.ToHashSet(StringComparer.Ordinal);
            string predecessorOperationalFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    ct,
                    logicalExclusions);
            string referenceOperationalFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    ct,
                    logicalExclusions);
            if (!string.Equals(
                    predecessorOperationalFingerprint,
                    referenceOperationalFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Purchase document fence predecessor differs outside its two-trigger boundary.");
            }
            // Each batch drops one trigger and immediately recreates it from the generated guard
            // SQL, which runs as the second statement of the same command.
            foreach (var trigger in targetTriggers)
            {
                await using var drop = connection.CreateCommand();
                drop.Transaction = transaction;
                drop.CommandText = $"DROP TRIGGER {trigger.Key};\n{trigger.Value}";
                await drop.ExecuteNonQueryAsync(ct);
            }
            // Computed with no exclusions, so both rewritten triggers now count toward the
            // fingerprint.
            string upgradedOperationalFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    ct);
            string expectedOperationalFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(ct);
            if (!string.Equals(
                    upgradedOperationalFingerprint,
                    expectedOperationalFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Purchase document fence upgrade did not produce the current schema.");
            }
            // The attestation row must already exist; an update affecting zero or several rows
            // throws, and the trigger rewrite is rolled back along with it.
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE local_node_metadata SET value = $value, updated_at_utc = $time WHERE key = $key;";
            update.Parameters.AddWithValue("$value", upgradedOperationalFingerprint);
            // The "O" format writes a round-trip ISO 8601 UTC timestamp.
            update.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
            update.Parameters.AddWithValue(
                "$key",
                CurrentOperationalSchemaFingerprintMetadataKey);
            if (await update.ExecuteNonQueryAsync(ct) != 1)
            {
                throw new InvalidDataException(
                    "Purchase document fence attestation update was ambiguous.");
            }
            await transaction.CommitAsync(ct);
            // Logged only after a successful commit, so the message never reports a change that
            // was rolled back.
            _logger.LogInformation(
                "Local Node purchase document descriptor fences upgraded with existing journal evidence preserved.");
        }
        finally
        {
            // If a check threw before the commit, disposing the transaction rolls back the dropped
            // and recreated triggers.
            await transaction.DisposeAsync();
        }
    }
}
