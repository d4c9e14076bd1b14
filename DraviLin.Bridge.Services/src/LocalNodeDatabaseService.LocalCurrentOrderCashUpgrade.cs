/*
 * Runs startup schema upgrades on a Local Node SQLite store, each inside one transaction, and
 * checks migration markers, required schema objects and schema fingerprints before and after any
 * change. The order/cash upgrade sorts a current-operational store into not applicable, already
 * current, or source predecessor; in the last case it may add the order and cash shells,
 * revalidate, and rewrite the stored fingerprint attestation. The fence upgrade finds which
 * earlier descriptor set the journal triggers match, replaces it with the current set, and swaps
 * the attestation. Both rely on a stored fingerprint equal to a fresh one, with no foreign-key
 * violations.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Collections.Immutable;
using System.IO;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeDatabaseService : IDisposable
{
    /// <summary>
    /// Returns NotApplicable, Current or SourcePredecessor, or throws InvalidDataException on any
    /// ambiguous or partial state. Every return commits first, and every exception rolls back, so a
    /// failed startup leaves the store as it was. Schema writes happen only on the last path, where
    /// the order/cash objects and markers are all absent.
    /// </summary>
    private async Task<LocalCurrentOrderCashStartupUpgradeResult> UpgradeAttestedLocalCurrentOrderCashSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // A non-deferred transaction takes the write lock when it begins, not at the first write,
        // so nothing else can change the store between these checks and the writes that rely on
        // them.
        await using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // This helper is only for active current-operational stores. It
            // must not upgrade inventory-only or another unrelated database
            // into the order/cash schema.
            string? profile = await ReadMetadataValueAsync(
                    connection,
                    transaction,
                    CurrentOperationalProfileMetadataKey,
                    cancellationToken)
                .ConfigureAwait(false);
            // The comparison is ordinal, so a missing profile (null) or one that differs only in
            // case counts as not applicable. The commit here only closes the read-only
            // transaction.
            if (!string.Equals(
                    profile,
                    CurrentOperationalProfileId,
                    StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return LocalCurrentOrderCashStartupUpgradeResult.NotApplicable;
            }

            // Holds one count per order migration id, in the same order as
            // LocalCurrentOrderMigrationMarkerIds. A count of 0 means the migration is absent and
            // 1 means it is applied. Any higher count means a duplicate marker row, which fails at
            // once.
            var orderMarkerCounts = new int[LocalCurrentOrderMigrationMarkerIds.Length];
            for (int index = 0; index < orderMarkerCounts.Length; index++)
            {
                orderMarkerCounts[index] = await ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        LocalCurrentOrderMigrationMarkerIds[index],
                        cancellationToken)
                    .ConfigureAwait(false);
                if (orderMarkerCounts[index] > 1)
                {
                    throw new InvalidDataException(
                        "The local-current order migration marker boundary is ambiguous.");
                }
            }

            // Like the order markers, the cash migration marker may appear zero times or once. A
            // duplicate makes the boundary ambiguous.
            int cashMarkerCount = await ReadMigrationMarkerCountAsync(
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

            // This count is kept for the branch below. A value of 1 means the source-aware journal
            // step has already committed on an earlier startup.
            int sourceMarkerCount = await ReadMigrationMarkerCountAsync(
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

            // The checks below treat the size of each returned set as the number of required
            // objects that exist. Zero means the shell is absent, and a count equal to the
            // required list length means it is complete.
            HashSet<string> orderObjects = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    HybridEdgeLocalCurrentOrderMigrationV1.RequiredSchemaObjects,
                    cancellationToken)
                .ConfigureAwait(false);
            HashSet<string> cashObjects = await ReadSchemaObjectNamesAsync(
                    connection,
                    transaction,
                    HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects,
                    cancellationToken)
                .ConfigureAwait(false);
            bool orderSchemaEmpty = orderObjects.Count == 0;
            bool cashSchemaEmpty = cashObjects.Count == 0;
            bool orderSchemaComplete = orderObjects.Count ==
                                       HybridEdgeLocalCurrentOrderMigrationV1.RequiredSchemaObjects.Length;
            bool cashSchemaComplete = cashObjects.Count ==
                                      HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects.Length;
            // All() on an empty array is true, so if LocalCurrentOrderMigrationMarkerIds were
            // empty, both of these flags would hold at once.
            bool allOrderMarkersAbsent = orderMarkerCounts.All(static count => count == 0);
            bool allOrderMarkersPresent = orderMarkerCounts.All(static count => count == 1);
            // Absent means every order marker, the cash marker and every required order and cash
            // object is missing. Complete means each of them is present exactly once.
            bool localCurrentPredecessorAbsent =
                allOrderMarkersAbsent &&
                cashMarkerCount == 0 &&
                orderSchemaEmpty &&
                cashSchemaEmpty;
            bool localCurrentPredecessorComplete =
                allOrderMarkersPresent &&
                cashMarkerCount == 1 &&
                orderSchemaComplete &&
                cashSchemaComplete;

            // Only the two clean states pass. For example, if the order markers read [1, 0],
            // neither all-absent nor all-present holds, so the store is rejected rather than
            // repaired.
            if (!localCurrentPredecessorAbsent && !localCurrentPredecessorComplete)
            {
                throw new InvalidDataException(
                    "The local-current order or cash schema boundary is partial.");
            }

            // The source-aware journal marker is written by the migration only
            // after the complate-0142 local-current boundary commits. Use it as
            // a monotonic phase marker: once present, no mixed schema rewrite is
            // allowed on a later startup.
            if (sourceMarkerCount == 1)
            {
                // The flags above guarantee the source marker never appears on top of an absent or
                // partial boundary.
                if (!localCurrentPredecessorComplete)
                {
                    throw new InvalidDataException(
                        "The source-aware journal marker is present before the local-current schema boundary is complete.");
                }

                // On the already-current path, nothing is written. The order and cash shells are
                // validated again, and the stored attestation must still match the live schema
                // before Current is reported.
                await HybridEdgeLocalCurrentOrderMigrationV1.ValidateCurrentSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await ValidateLocalCurrentCashMovementSchemaAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.IsAppliedAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await RequireAttestedCurrentSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return LocalCurrentOrderCashStartupUpgradeResult.Current;
            }

            // From here on, the source marker count is zero. The journal must still have its
            // pre-source shape before either remaining branch may return SourcePredecessor.
            await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.ValidatePredecessorSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);

            // This branch commits with no writes. The later source step is left to whatever runs
            // after this method.
            if (localCurrentPredecessorComplete)
            {
                // Current but source-unmigrated store: order/cash tables and
                // their row evidence are preserved by avoiding a broad local
                // shell rebuild.
                await ValidateLocalCurrentOrderCashSourcePredecessorAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return LocalCurrentOrderCashStartupUpgradeResult.SourcePredecessor;
            }

            if (sourceMarkerCount != 0)
            {
                throw new InvalidDataException(
                    "The local-current source migration marker boundary is ambiguous.");
            }

            // Exactly the two target initial shells may be absent. Every other
            // local-current/predecessor object/constraint/column must still be
            // attested. Apply only these idempotent missing shells, then
            // revalidate the complete 0142 predecessor; the later orchestrator
            // step applies the pure source/fence boundary. This handles
            // field-v10/current-operational stores with an exact partial
            // local-current boundary.
            await RequireAttestedCurrentSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Both fingerprints leave out the same upgrade objects and migration ids. They must
            // then match, which proves the store already equals the reference schema everywhere
            // outside the region this branch is about to create.
            string predecessorNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        schemaObjectNamesToExclude: LocalCurrentOrderCashSourceUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            LocalCurrentOrderCashSourceUpgradeMigrationIds)
                    .ConfigureAwait(false);
            string referenceNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        schemaObjectNamesToExclude: LocalCurrentOrderCashSourceUpgradeObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            LocalCurrentOrderCashSourceUpgradeMigrationIds)
                    .ConfigureAwait(false);
            if (!string.Equals(
                    predecessorNeutralFingerprint,
                    referenceNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The Local Node schema differs outside the local-current order/cash and source-journal predecessor boundaries.");
            }

            // The order shell is applied before the cash shell, and both are validated only after
            // both exist, within the same transaction. A failed validation rolls both back
            // together.
            await HybridEdgeLocalCurrentOrderMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeLocalCurrentCashMovementMigrationV1.ApplyCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await HybridEdgeLocalCurrentOrderMigrationV1.ValidateCurrentSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            await ValidateLocalCurrentCashMovementSchemaAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // This comparison excludes only the source-boundary objects and migrations, so the
            // freshly added order and cash shells now count. It proves the result is the exact
            // 0142 predecessor and not merely something near it.
            string postSourceNeutralFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken,
                        schemaObjectNamesToExclude: LocalCurrentSourceMigrationBoundaryObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            LocalCurrentSourceMigrationBoundaryMigrationIds)
                    .ConfigureAwait(false);
            string postSourceReferenceNeutralFingerprint =
                await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                        cancellationToken,
                        schemaObjectNamesToExclude: LocalCurrentSourceMigrationBoundaryObjectNames,
                        migrationIdsToExcludeFromAppliedMigrationDigest:
                            LocalCurrentSourceMigrationBoundaryMigrationIds)
                    .ConfigureAwait(false);
            if (!string.Equals(
                    postSourceNeutralFingerprint,
                    postSourceReferenceNeutralFingerprint,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The local-current order/cash upgrade did not produce the attested 0142 predecessor schema.");
            }

            // This fingerprint has no exclusions and is taken after every change. Storing it means
            // the next startup's attestation check matches the upgraded schema, and the
            // source-aware step can find it attested.
            string upgradedFingerprint =
                await ComputeCurrentOperationalSchemaFingerprintAsync(
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // This is the only write to metadata on this path. It happens after both post-upgrade
            // fingerprint checks have passed.
            await UpdateLocalCurrentStartupAttestationAsync(
                    connection,
                    transaction,
                    upgradedFingerprint,
                    cancellationToken)
                .ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return LocalCurrentOrderCashStartupUpgradeResult.SourcePredecessor;
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled startup still undoes
            // partial shell creation. The bare throw then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Checks that an order/cash-complete store is a valid predecessor of the source journal step.
    /// The source marker must be absent and the journal must keep its predecessor shape. The order
    /// and cash schemas must be complete, the stored attestation must match, and the schema must
    /// equal the reference outside the source boundary. Each check throws InvalidDataException on
    /// failure and none of them writes.
    /// </summary>
    private async Task ValidateLocalCurrentOrderCashSourcePredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260912_0142_hybrid_edge_command_journal_local_current_source_v1",
                    cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException(
                "The local-current source migration predecessor marker is not absent.");
        }

        await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.ValidatePredecessorSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await HybridEdgeLocalCurrentOrderMigrationV1.ValidateCurrentSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await ValidateLocalCurrentCashMovementSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireAttestedCurrentSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await ValidateLocalCurrentSourceNeutralFingerprintAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A stricter check for a store with no local-current state at all. Every order, cash and
    /// source marker count and every required order and cash object count must be zero. After that,
    /// the attested schema must equal the reference once the payment-baseline upgrade objects and
    /// migrations are excluded.
    /// </summary>
    private async Task ValidateLocalCurrentOrderCashSourceAbsentPredecessorAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        var orderMarkerCounts = new int[LocalCurrentOrderMigrationMarkerIds.Length];
        for (int index = 0; index < orderMarkerCounts.Length; index++)
        {
            orderMarkerCounts[index] =
                await ReadMigrationMarkerCountAsync(
                        connection,
                        transaction,
                        LocalCurrentOrderMigrationMarkerIds[index],
                        cancellationToken)
                    .ConfigureAwait(false);
        }

        int cashMarkerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260912_0133_hybrid_edge_local_current_cash_movement_v1",
                cancellationToken)
            .ConfigureAwait(false);
        int sourceMarkerCount = await ReadMigrationMarkerCountAsync(
                connection,
                transaction,
                "20260912_0142_hybrid_edge_command_journal_local_current_source_v1",
                cancellationToken)
            .ConfigureAwait(false);
        HashSet<string> orderObjects = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                HybridEdgeLocalCurrentOrderMigrationV1.RequiredSchemaObjects,
                cancellationToken)
            .ConfigureAwait(false);
        HashSet<string> cashObjects = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects,
                cancellationToken)
            .ConfigureAwait(false);
        // A single leftover marker or object fails this check. For example, one cash object
        // present with every marker at zero still throws.
        if (orderMarkerCounts.Any(static count => count != 0) ||
            cashMarkerCount != 0 ||
            sourceMarkerCount != 0 ||
            orderObjects.Count != 0 ||
            cashObjects.Count != 0)
        {
            throw new InvalidDataException(
                "The local-current order/cash/source predecessor is not exactly absent.");
        }

        await HybridEdgeCommandJournalV2LocalCurrentSourceMigrationV1.ValidatePredecessorSchemaAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        await RequireAttestedCurrentSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        string actualNeutralFingerprint =
            await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    schemaObjectNamesToExclude: LocalCurrentOrderCashSourcePaymentBaselineUpgradeObjectNames,
                    migrationIdsToExcludeFromAppliedMigrationDigest:
                        LocalCurrentOrderCashSourcePaymentBaselineUpgradeMigrationIds)
                .ConfigureAwait(false);
        string referenceNeutralFingerprint =
            await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    schemaObjectNamesToExclude: LocalCurrentOrderCashSourcePaymentBaselineUpgradeObjectNames,
                    migrationIdsToExcludeFromAppliedMigrationDigest:
                        LocalCurrentOrderCashSourcePaymentBaselineUpgradeMigrationIds)
                .ConfigureAwait(false);
        if (!string.Equals(
                actualNeutralFingerprint,
                referenceNeutralFingerprint,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The Local Node schema differs outside the local-current order/cash and source predecessor boundaries.");
        }
    }

    /// <summary>
    /// Static because it reads only through the given connection and transaction. The cash
    /// migration marker must appear exactly once (0 or 2 both fail), every required cash object
    /// must exist, and the whole database must report no foreign-key violations.
    /// </summary>
    private static async Task ValidateLocalCurrentCashMovementSchemaAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        if (await ReadMigrationMarkerCountAsync(
                    connection,
                    transaction,
                    "20260912_0133_hybrid_edge_local_current_cash_movement_v1",
                    cancellationToken)
                .ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The local-current cash migration marker is invalid.");
        }

        HashSet<string> cashObjects = await ReadSchemaObjectNamesAsync(
                connection,
                transaction,
                HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects,
                cancellationToken)
            .ConfigureAwait(false);
        if (cashObjects.Count !=
            HybridEdgeLocalCurrentCashMovementMigrationV1.RequiredSchemaObjects.Length)
        {
            throw new InvalidDataException(
                "The local-current cash schema is incomplete.");
        }

        // The violation count is taken across the database, not only the cash tables, so an
        // unrelated broken reference also fails this check.
        if (await ReadForeignKeyViolationCountAsync(
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException(
                "The local-current cash schema has foreign-key violations.");
        }
    }

    /// <summary>
    /// Internal and static so that callers elsewhere in the assembly can reuse the attestation gate
    /// inside their own transaction. It compares the fingerprint stored in metadata with one
    /// computed from the live schema.
    /// </summary>
    internal static async Task RequireAttestedCurrentSchemaFingerprintAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        string? stored = await ReadMetadataValueAsync(
                connection,
                transaction,
                CurrentOperationalSchemaFingerprintMetadataKey,
                cancellationToken)
            .ConfigureAwait(false);
        string actual = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken)
            .ConfigureAwait(false);
        // A missing, empty or whitespace stored value fails before any comparison. A match with
        // one or more foreign-key violations also fails.
        if (string.IsNullOrWhiteSpace(stored) ||
            !string.Equals(stored, actual, StringComparison.Ordinal) ||
            await ReadForeignKeyViolationCountAsync(
                connection,
                transaction,
                cancellationToken)
                .ConfigureAwait(false) != 0)
        {
            throw new InvalidDataException(
                "The Local Node schema is not attested for the local-current startup boundary.");
        }
    }

    /// <summary>
    /// Compares the live schema with the reference after removing the source-journal boundary
    /// objects and migration ids from both. Any difference outside that region throws.
    /// </summary>
    private async Task ValidateLocalCurrentSourceNeutralFingerprintAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        string actual = await ComputeCurrentOperationalSchemaFingerprintAsync(
                connection,
                transaction,
                cancellationToken,
                schemaObjectNamesToExclude: LocalCurrentSourceMigrationBoundaryObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest:
                    LocalCurrentSourceMigrationBoundaryMigrationIds)
            .ConfigureAwait(false);
        string expected = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                cancellationToken,
                schemaObjectNamesToExclude: LocalCurrentSourceMigrationBoundaryObjectNames,
                migrationIdsToExcludeFromAppliedMigrationDigest:
                    LocalCurrentSourceMigrationBoundaryMigrationIds)
            .ConfigureAwait(false);
        if (!string.Equals(actual, expected, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The local-current order/cash schema differs outside the source-journal predecessor boundary.");
        }
    }

    /// <summary>
    /// Replaces the stored fingerprint and stamps updated_at_utc with the round-trip "O" UTC text.
    /// The update matches on key alone, so it must run only after the caller has verified the old
    /// attestation.
    /// </summary>
    private static async Task UpdateLocalCurrentStartupAttestationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string fingerprint,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand metadata = connection.CreateCommand();
        metadata.Transaction = transaction;
        metadata.CommandText = """
UPDATE local_node_metadata
SET value = $fingerprint,
    updated_at_utc = $updatedAtUtc
WHERE key = $fingerprintKey;
""";
        metadata.Parameters.AddWithValue("$fingerprint", fingerprint);
        metadata.Parameters.AddWithValue(
            "$fingerprintKey",
            CurrentOperationalSchemaFingerprintMetadataKey);
        metadata.Parameters.AddWithValue("$updatedAtUtc", DateTimeOffset.UtcNow.ToString("O"));
        // Zero affected rows means the metadata key row is missing. The upgrade then fails and
        // rolls back, so no store is left without an attestation.
        if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
        {
            throw new InvalidDataException(
                "The local-current startup attestation was not updated exactly once.");
        }
    }

    /// <summary>
    /// Sees which previous fence descriptor set the stored journal triggers match, and replaces it
    /// with the operational set. Stores that do not fit end in a silent no-op commit. An attested
    /// store whose check fails throws instead.
    /// </summary>
    private async Task UpgradeAttestedQuantityCampaignPinFenceAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // The transaction is not declared with await using. It is disposed in the finally block,
        // so every exception leaves it uncommitted.
        SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        try
        {
            // The quantity-campaign descriptors are tried first, and the current operational
            // descriptors are the target of the replacement.
            ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor> previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousQuantityCampaignFenceDescriptors;
            ImmutableArray<HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ExactFenceDescriptor> current = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.OperationalFenceDescriptors;
            // The stored triggers are read once and reused against each candidate below, so each
            // comparison sees the same snapshot.
            var storedFences = await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReadStoredTriggersAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            // Compatible footprints are mutually exclusive. Select by exact
            // marker/schema membership.
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                // Candidates are tried in a fixed order, and the first that matches stays in
                // previous. Because the compatible footprints cannot overlap, the order does not
                // change which one is chosen.
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousCampaignTaxFenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousDeliveryInventoryFenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousMenuAmendFenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousComplimentaryFenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousBridge2610_24FenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousBridge2611_10FenceDescriptors;
            }
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                previous = HybridEdgeCommandJournalV2InventoryLifecycleDescriptorFenceMigration.PreviousBridge2611_14FenceDescriptors;
            }
            // No candidate matched: the store is already current or has an unknown fence layout,
            // and it is left untouched.
            if (!HasExactFenceSchema(storedFences, previous, true))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }
            string? profile = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalProfileMetadataKey, cancellationToken).ConfigureAwait(false);
            // The profile is checked only after a fence match. The string != operator compares
            // ordinally, as on the order/cash path.
            if (profile != CurrentOperationalProfileId)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // From this point on, a failure throws instead of returning. The attested value read
            // here is kept for the compare-and-swap update below.
            string? attested = await ReadMetadataValueAsync(connection, transaction, CurrentOperationalSchemaFingerprintMetadataKey, cancellationToken).ConfigureAwait(false);
            string actualPrevious = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(attested)
                || !string.Equals(attested, actualPrevious, StringComparison.Ordinal)
                || await ReadForeignKeyViolationCountAsync(connection, transaction, cancellationToken).ConfigureAwait(false) != 0)
            {
                throw new InvalidDataException(
                    "The quantity campaign fence predecessor is not attested.");
            }

            // Excluding the pin-fence objects leaves the fence triggers out of this fingerprint. A
            // mismatch with the reference means the rest of the schema is not the expected layout,
            // and the method returns without a change.
            string actualSourceNeutral = await ComputeCurrentOperationalSchemaFingerprintAsync(
                    connection,
                    transaction,
                    cancellationToken,
                    OrderCreateContextPinFenceObjectNames)
                .ConfigureAwait(false);
            string referenceNeutral = await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(
                    cancellationToken,
                    OrderCreateContextPinFenceObjectNames)
                .ConfigureAwait(false);
            if (!string.Equals(actualSourceNeutral, referenceNeutral, StringComparison.Ordinal))
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Before replacement, the existing rows must be compatible with the earlier
            // descriptors. allowTerminalizedLegacyTwoPinOrders permits settled legacy two-pin order rows.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.EnsureExistingFencesAreSourceAwareAsync(
                    connection,
                    transaction,
                    previous,
                    allowTerminalizedLegacyTwoPinOrders: true,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // allowLocalCurrentSource makes the replacement insist that every new trigger has the
            // source-aware form.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.ReplaceFenceGuardsAsync(
                    connection,
                    transaction,
                    current,
                    cancellationToken,
                    allowLocalCurrentSource: true)
                .ConfigureAwait(false);
            // Re-read and prove every target descriptor has the source-aware
            // shape and immutable object-only marker after replacement. Do not
            // trust a compatibility helper's silent skip/normalization path.
            await HybridEdgeCommandJournalV2PaymentReversalDescriptorFenceMigration.EnsureExistingFencesAreSourceAwareAsync(
                    connection,
                    transaction,
                    current,
                    allowTerminalizedLegacyTwoPinOrders: true,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // This fingerprint has no exclusions, so once the fences are replaced the whole schema
            // must equal the reference before the attestation moves.
            string upgraded = await ComputeCurrentOperationalSchemaFingerprintAsync(connection, transaction, cancellationToken).ConfigureAwait(false);
            if (upgraded != await ComputeReferenceCurrentOperationalSchemaFingerprintAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException(
                    "The quantity campaign fence upgrade did not produce the current schema.");
            }

            await using SqliteCommand metadata = connection.CreateCommand();
            metadata.Transaction = transaction;
            // The update works as a compare-and-swap, matching on the previous value as well as
            // the key. If the attestation changed after it was read, zero rows update and the
            // upgrade throws instead of overwriting it.
            metadata.CommandText = "UPDATE local_node_metadata SET value = $value, updated_at_utc = $time WHERE key = $key AND value = $previous;";
            metadata.Parameters.AddWithValue("$value", upgraded);
            metadata.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
            metadata.Parameters.AddWithValue("$key", CurrentOperationalSchemaFingerprintMetadataKey);
            metadata.Parameters.AddWithValue("$previous", attested);
            if (await metadata.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1)
            {
                throw new InvalidDataException(
                    "The quantity campaign fence attestation update was ambiguous.");
            }
            // The log entry is written only after a successful commit, so it never reports an
            // upgrade that rolled back.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "Local Node operational descriptor fences upgraded; journal evidence preserved.");
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
