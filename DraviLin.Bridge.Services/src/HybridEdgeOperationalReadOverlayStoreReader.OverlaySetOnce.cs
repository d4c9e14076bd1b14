/*
 * Builds one snapshot of the offline read overlay for a business and node. Customer contacts and
 * create dependencies are read first, outside any transaction. When both the database and the
 * discount store exist, the remaining reads share one SQLite transaction, so every piece reflects
 * the same database state. A stock-only request returns the stock overlay directly. Otherwise
 * projection entries are read, a quarantined order is filtered out, canonical payments are
 * completed, and that final entry list feeds the floor evidence, canonical id, customer base and
 * inventory lifecycle reads. The transaction is committed before returning and rolled back on any
 * exception.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Each optional input turns on one part of the overlay. A null or false value leaves that part
    /// empty, or skips it, rather than failing.
    /// </summary>
    private async Task<HybridEdgeOfflineReadOverlaySetV1> ReadOverlaySetOnceAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? canonicalCustomerReadBaseVersions,
        bool includeInventoryLifecycleEvidence,
        HybridEdgeFloorSignedOrderScopeV1? floorSignedOrderScope,
        bool includeLocalOrderCustomerBases,
        bool includeLocalCash,
        string? orderProjectionId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? paymentReadBaseVersions,
        DateTimeOffset? paymentReadCapturedAtUtc,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? cashReadBaseVersions,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? tableReadBaseVersions,
        IReadOnlyDictionary<string, long>? tableKnownVersions,
        HybridEdgeSettledExclusionV1? settledExclusion,
        string? quarantinedProjectionId = null,
        DateTimeOffset? canonicalInventoryReadBaseUtc = null)
    {
        using HybridEdgeLocalOperationTiming timing = new("overlay-set");
        // A list exists only when table read base versions are non-empty. The same null check
        // later decides whether those versions reach the store at all. The list's contents after
        // the store read are returned as an ordinal set.
        List<string>? replayedCanonicalTableOperationIds = tableReadBaseVersions is { Count: > 0 }
            ? []
            : null;
        // Contacts are read only when canonical customer base versions are given and a contact
        // source exists. In every other case the list is empty.
        IReadOnlyList<HybridEdgeLocalCustomerContactV1> contacts = canonicalCustomerReadBaseVersions is null || _customerContacts is null
            ? []
            : await _customerContacts.ReadAsync(businessId, cancellationToken).ConfigureAwait(false);
        // This uses the same condition as the contacts read, so dependencies and contacts are
        // always both read or both empty. The empty fallback uses ordinal keys, matching the other
        // lookups here.
        IReadOnlyDictionary<string, HybridEdgeLocalCustomerCreateDependencyV1> customerDependencies = canonicalCustomerReadBaseVersions is not null && _customerContacts is not null
            ? await _customerContacts.ReadCreateDependenciesAsync(businessId, cancellationToken).ConfigureAwait(false)
            : new Dictionary<string, HybridEdgeLocalCustomerCreateDependencyV1>(StringComparer.Ordinal);
        // The merged versions go to the projection read below, so locally created contacts count
        // as part of the customer read base.
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? customerReadBaseVersions =
            HybridEdgeOperationalReadOverlayStoreReader.MergeCustomerReadBaseVersions(
                canonicalCustomerReadBaseVersions,
                contacts);
        // Without a database or discount store, only active order chains are returned, along with
        // contacts and dependencies. Every other overlay part is null or empty.
        if (_database is null || _discounts is null)
            return new HybridEdgeOfflineReadOverlaySetV1(
                await this.ReadActiveOrderChainsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false),
                [],
                null,
                contacts,
                null,
                customerDependencies,
                null,
                null,
                null,
                null);

        await using SqliteConnection connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // Passing true asks Microsoft.Data.Sqlite for a deferred transaction, which takes its
        // locks on first use rather than at begin.
        await using SqliteTransaction transaction = connection.BeginTransaction(true);
        try
        {
            // Stock-only path. Example: inventory evidence requested, no local cash, no floor
            // scope, no local order customer bases, no canonical customer versions, and an
            // inventory base time present. In that case only the stock overlay is read. Payment,
            // table, cash, quarantine and order projection inputs are then ignored.
            if (includeInventoryLifecycleEvidence && !includeLocalCash
                && floorSignedOrderScope is null && !includeLocalOrderCustomerBases
                && canonicalCustomerReadBaseVersions is null
                && canonicalInventoryReadBaseUtc is not null)
            {
                HybridEdgeOfflineReadOverlaySetV1 stockResult =
                    await this.ReadStockOverlaySetInTransactionAsync(
                            connection,
                            transaction,
                            businessId,
                            nodeId,
                            canonicalInventoryReadBaseUtc.Value,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The commit must come before the early return. Otherwise the transaction would be
                // disposed without a commit.
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return stockResult;
            }

            timing.Mark("customers");
            // Provenances are read for the contacts loaded before the transaction opened, not
            // re-read from it.
            IReadOnlyList<HybridEdgeLocalCustomerCreateReadProvenanceV1>
                customerProvenances = await HybridEdgeOperationalReadOverlayStoreReader
                        .ReadLocalCustomerCreateProvenancesInTransactionAsync(
                            connection,
                            transaction,
                            businessId,
                            contacts,
                            cancellationToken)
                    .ConfigureAwait(false);
            timing.Mark("provenances");
            // The exclusion object exists only for non-stock reads. Its excluded operation ids
            // become RetiredStockRowsDroppedOperationIds in the result, so that set is empty
            // whenever inventory evidence is requested.
            var retiredStockExclusion = includeInventoryLifecycleEvidence
                ? null
                : HybridEdgeRetiredStockExclusionV1.ForNonStockRead();
            // The table base versions are passed only when the collector list exists. This keeps
            // the versions and the collector either both present or both null for the store.
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries =
                await _store.ReadActiveProjectionEntriesInTransactionAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        cancellationToken,
                        customerReadBaseVersions,
                        includeLocalCash,
                        false,
                        includeInventoryLifecycleEvidence,
                        canonicalInventoryReadBaseUtc,
                        orderProjectionId,
                        false,
                        cashReadBaseVersions,
                        replayedCanonicalTableOperationIds is null
                            ? null
                            : tableReadBaseVersions,
                        replayedCanonicalTableOperationIds,
                        tableKnownVersions,
                        settledExclusion,
                        retiredStockExclusion)
                    .ConfigureAwait(false);
            // A quarantined terminal order is left out of this one request only.
            if (quarantinedProjectionId is not null)
            {
                // Only entries whose aggregate type is order and whose id matches exactly are
                // removed. An entry of another aggregate type with the same id stays. Every later
                // step sees the filtered list.
                entries = entries
                    .Where(entry => !(entry.AggregateType == "order"
                        && string.Equals(entry.AggregateId, quarantinedProjectionId,
                            StringComparison.Ordinal)))
                    .ToArray();
            }
            // Payment completion needs both the versions and the capture time. If either is
            // missing, the entries pass through unchanged.
            if (paymentReadBaseVersions is not null && paymentReadCapturedAtUtc is not null)
            {
                entries = await _store.CompleteCanonicalPaymentProjectionOperationsAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        entries,
                        paymentReadBaseVersions,
                        paymentReadCapturedAtUtc.Value,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            timing.Mark("entries");
            // Floor evidence is derived from the final entry list, after quarantine filtering and
            // payment completion.
            IReadOnlyList<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>
                floorOutOfScopeEvidence = floorSignedOrderScope is null
                    ? ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty
                    : await this
                        .ReadFloorOutOfScopeFinancialEvidenceInTransactionAsync(
                            connection,
                            transaction,
                            businessId,
                            nodeId,
                            entries,
                            floorSignedOrderScope,
                            cancellationToken)
                        .ConfigureAwait(false);
            timing.Mark("financial-evidence");
            // The result is stored as the overlay's replayed table projection operation indexes,
            // keyed by string.
            IReadOnlyDictionary<string, int>? replayedTableProjectionOperationIndexes =
                await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        entries,
                        cancellationToken).ConfigureAwait(false);
            timing.Mark("canonical-ids");
            // Discount overlays are read by business and node only, independently of the entry
            // list and the quarantine filter.
            IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountOverlays =
                await _discounts.ReadActiveProjectionEntriesInTransactionAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        cancellationToken).ConfigureAwait(false);
            Dictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>
                localOrderCustomerBases = new(StringComparer.Ordinal);
            if (includeLocalOrderCustomerBases)
            {
                // A single cache is shared across all orders in the loop, so a contact payload
                // needed by several orders can be reused. It uses ordinal keys.
                Dictionary<string, PosCustomerContactPayloadV1> customerCache =
                    new(StringComparer.Ordinal);
                // One customer base is read per order.created entry. Each read receives every
                // order entry with the same aggregate id. Example: order A with created and
                // item-added entries passes both.
                foreach (HybridEdgeAggregateOverlayEntryV2 entry in
                         entries.Where(entry =>
                             entry.CommandType == "order.created"
                             && entry.AggregateType == "order"))
                {
                    HybridEdgeExactProtectedLocalOrderCustomerBaseV1? customerBase =
                        await this.ReadExactProtectedLocalOrderCustomerBaseAsync(
                                connection,
                                transaction,
                                businessId,
                                nodeId,
                                entry.AggregateId,
                                entries.Where(candidate =>
                                        candidate.AggregateType == "order"
                                        && candidate.AggregateId == entry.AggregateId)
                                    .ToArray(),
                                cancellationToken,
                                customerCache)
                            .ConfigureAwait(false);
                    // Orders without an exact protected base are omitted. Add throws if two
                    // order.created entries share an aggregate id, and the catch below then rolls
                    // back.
                    if (customerBase is not null)
                        localOrderCustomerBases.Add(entry.AggregateId, customerBase);
                }
            }
            timing.Mark("discounts-and-customer-bases");
            // A missing terminal ACK verifier is an error only when inventory evidence is
            // requested. The throw ends in the rollback below.
            IReadOnlyList<HybridEdgePosInventoryActiveLifecycleEvidenceV2>
                inventoryLifecycleEvidence = includeInventoryLifecycleEvidence
                    ? await _store.ReadActiveInventoryLifecycleEvidenceAsync(
                            connection,
                            transaction,
                            businessId,
                            nodeId,
                            _database.TerminalAckResponseVerifierV2
                                ?? throw new InvalidDataException(
                                    "The protected terminal ACK response verifier is unavailable."),
                            cancellationToken,
                            entries)
                        .ConfigureAwait(false)
                    : ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>.Empty;
            // Cash projections come from a static store read scoped by business and node. They do
            // not depend on the entry list.
            IReadOnlyList<HybridEdgeLocalCurrentCashProjectionV1> localCashProjections =
                includeLocalCash
                    ? await HybridEdgeAggregateOverlayStoreV2
                        .ReadLocalCurrentCashProjectionsAsync(
                            connection,
                            transaction,
                            businessId,
                            nodeId,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : [];

            // The commit happens only after every read has succeeded, so a partial overlay is
            // never returned from a committed read.
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Null sources become empty sets. Both id sets compare ordinally, like the other keyed
            // collections here.
            return new HybridEdgeOfflineReadOverlaySetV1(
                entries,
                discountOverlays,
                replayedTableProjectionOperationIndexes,
                contacts,
                customerProvenances,
                customerDependencies,
                inventoryLifecycleEvidence,
                floorOutOfScopeEvidence,
                localOrderCustomerBases,
                localCashProjections)
            {
                ReplayedCanonicalTableOperationIds = (replayedCanonicalTableOperationIds ?? [])
                    .ToImmutableHashSet(StringComparer.Ordinal),
                RetiredStockRowsDroppedOperationIds = (retiredStockExclusion?.ExcludedOperationIds
                        ?? (IEnumerable<string>)Array.Empty<string>())
                    .ToImmutableHashSet(StringComparer.Ordinal),
            };
        }
        catch (Exception)
        {
            // Rollback uses CancellationToken.None, so a cancelled request token cannot stop the
            // rollback itself. The bare throw then rethrows the original exception.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }
}
