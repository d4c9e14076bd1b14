using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeAggregateOverlayStoreV2 _store;

    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discounts;
    private readonly ConcurrentDictionary<UnreadableOrderKey, RememberedUnreadableOrder>
        _unreadableOrders = new();
    private readonly ConcurrentDictionary<(UnreadableOrderKey Key, string Fingerprint), byte>
        _loggedUnreadableOrders = new();
    private const int MaximumRememberedUnreadableOrders = 64;
    private const int MaximumLoggedUnreadableOrders = 256;
    private static HybridEdgeLocalOperationalCanonicalTerminalMetadataV1
        CreateCanonicalTerminalMetadata(PosAggregateOverlayCanonicalOrderHeadV1 head)
    {
        ArgumentNullException.ThrowIfNull(head);
        // A head without an order body means the local overlay is inconsistent. It fails instead
        // of producing empty terminal metadata.
        var order = head.Order ??
            throw InvalidCurrentLocalOverlay();
        return new(
            order.SyncId, head.CanonicalOrderId, order.Version,
            order.OrderNumber,
            order.Refunds.Select(refund => new HybridEdgeLocalOperationalCanonicalRefundRowV1(
                refund.StableReadKey, refund.Amount, refund.Method, refund.Status, refund.Reason,
                refund.Currency, refund.RefundDateUtc, refund.RefundedItemSyncIds)
            { OriginalPaymentAllocations = refund.OriginalPaymentAllocations })
                .ToImmutableArray())
        { CreatedAtUtc = order.CreatedAtUtc };
    }
    private readonly LocalNodeEdgeBundleCacheStore? _cacheStore;
    private readonly HybridEdgeBundleVerifier? _bundleVerifier;
    private readonly HybridEdgeCustomerContactStore? _customerContacts;
    private readonly HybridEdgeCurrentPaymentOrderStateResolver?
        _currentPaymentOrderStateResolver;
    private readonly HybridEdgePosLocalPaymentSourceEvidenceResolverV1?
        _localPaymentSourceEvidenceResolver;
    private readonly HybridEdgeCurrentOrderRefundStateResolverV2?
        _currentOrderRefundStateResolver;

    /// <summary>
    /// This overload sets only the store. Any path that touches the database service or the
    /// discount store will find them null.
    /// </summary>
    internal HybridEdgeOperationalReadOverlayStoreReader(
        HybridEdgeAggregateOverlayStoreV2 store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _customerContacts = null;
    }

    internal HybridEdgeOperationalReadOverlayStoreReader(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 store,
        HybridEdgePosOrderDiscountOverlayStoreV2 discounts,
        LocalNodeEdgeBundleCacheStore? cacheStore = null,
        HybridEdgeBundleVerifier? bundleVerifier = null,
        HybridEdgeCustomerContactStore? customerContacts = null,
        HybridEdgeCurrentPaymentOrderStateResolver?
            currentPaymentOrderStateResolver = null,
        HybridEdgePosLocalPaymentSourceEvidenceResolverV1?
            localPaymentSourceEvidenceResolver = null,
        HybridEdgeCurrentOrderRefundStateResolverV2?
            currentOrderRefundStateResolver = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _discounts = discounts ?? throw new ArgumentNullException(
            nameof(discounts));
        _cacheStore = cacheStore;
        _bundleVerifier = bundleVerifier;
        _customerContacts = customerContacts;
        _currentPaymentOrderStateResolver = currentPaymentOrderStateResolver;
        _localPaymentSourceEvidenceResolver = localPaymentSourceEvidenceResolver;
        _currentOrderRefundStateResolver = currentOrderRefundStateResolver;
    }

    public Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>>
        ReadActiveOrderChainsAsync(
            int businessId,
            string nodeId,
            CancellationToken cancellationToken) =>
        _store.ReadActiveChainsByTypeAsync(
            businessId,
            nodeId,
            "order",
            cancellationToken);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadActiveOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>?
            canonicalCustomerReadBaseVersions = null,
        bool includeInventoryLifecycleEvidence = false,
        HybridEdgeFloorSignedOrderScopeV1? floorSignedOrderScope = null,
        bool includeLocalOrderCustomerBases = false) =>
        ReadOverlaySetCoreAsync(
            businessId, nodeId, cancellationToken, canonicalCustomerReadBaseVersions,
            includeInventoryLifecycleEvidence, floorSignedOrderScope,
            includeLocalOrderCustomerBases);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadFloorOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>
            tableReadBaseVersions,
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, long>? tableKnownVersions = null,
        HybridEdgeSettledExclusionV1? settledExclusion = null) =>
        ReadOverlaySetCoreAsync(
            businessId,
            nodeId,
            cancellationToken,
            floorSignedOrderScope: floorSignedOrderScope,
            includeLocalOrderCustomerBases: true,
            tableReadBaseVersions: tableReadBaseVersions,
            tableKnownVersions: tableKnownVersions,
            settledExclusion: settledExclusion);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadCashOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId,
            nodeId,
            cancellationToken,
            includeLocalCash: true);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadCashOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>
            cashReadBaseVersions,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId, nodeId, cancellationToken,
            includeLocalCash: true,
            cashReadBaseVersions: cashReadBaseVersions);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadPaymentOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>
            baseVersions,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId,
            nodeId,
            cancellationToken,
            paymentReadBaseVersions: baseVersions,
            paymentReadCapturedAtUtc: capturedAtUtc);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadOrderWorkflowOverlaySetAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId, nodeId, cancellationToken, null, false,
            floorSignedOrderScope, true, false, default, orderStableSyncId);

    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetAsync(
        int businessId,
        string nodeId,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(businessId, nodeId, cancellationToken,
            includeInventoryLifecycleEvidence: true,
            canonicalInventoryReadBaseUtc: capturedAtUtc);

    /// <summary>
    /// This fails when there is no database service or no terminal verifier. The single-argument
    /// constructor leaves the database service null, so readers built that way cannot read stock in
    /// a transaction.
    /// </summary>
    internal Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetInTransactionAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId,
        DateTimeOffset capturedAtUtc, CancellationToken cancellationToken) =>
        _store.ReadStockOverlaySetInTransactionAsync(
            connection, transaction, businessId, nodeId, capturedAtUtc,
            _database?.TerminalAckResponseVerifierV2
                ?? throw new InvalidDataException(
                    "The stock terminal verifier is unavailable."), cancellationToken);

    private async Task<HybridEdgeOfflineReadOverlaySetV1> ReadOverlaySetCoreAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>?
            canonicalCustomerReadBaseVersions = null,
        bool includeInventoryLifecycleEvidence = false,
        HybridEdgeFloorSignedOrderScopeV1? floorSignedOrderScope = null,
        bool includeLocalOrderCustomerBases = false,
        bool includeLocalCash = false,
        DateTimeOffset? canonicalInventoryReadBaseUtc = null,
        string? orderProjectionId = null,
        // Inside the single all-authority snapshot: the signed payment base
        // lease rows, and the CAPTURE instant (lease expiry is judged here —
        // never earlier).
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>?
            paymentReadBaseVersions = null,
        DateTimeOffset? paymentReadCapturedAtUtc = null,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>?
            cashReadBaseVersions = null,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>?
            tableReadBaseVersions = null,
        IReadOnlyDictionary<string, long>? tableKnownVersions = null,
        HybridEdgeSettledExclusionV1? settledExclusion = null)
    {
        // The inventory base instant is accepted but never forwarded. The once-read is always
        // called with inventory lifecycle evidence set to false, whatever the caller asked for.
        _ = canonicalInventoryReadBaseUtc;
        const int maximumAttempts = 8;
        // Up to 8 fresh snapshots are attempted. Only a transient unreadable cloud terminal
        // projection loops. The quarantine branch returns after a single extra read, and any other
        // InvalidDataException propagates on the first attempt.
        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            try
            {
                return await ReadOverlaySetOnceAsync(
                        businessId,
                        nodeId,
                        cancellationToken,
                        canonicalCustomerReadBaseVersions,
                        false,
                        floorSignedOrderScope,
                        includeLocalOrderCustomerBases,
                        includeLocalCash,
                        orderProjectionId,
                        paymentReadBaseVersions,
                        paymentReadCapturedAtUtc,
                        cashReadBaseVersions,
                        tableReadBaseVersions,
                        tableKnownVersions,
                        settledExclusion)
                    .ConfigureAwait(false);
            }
            catch (InvalidDataException exception)
                when (IsTransientUnreadableCloudTerminalProjection(exception))
            {
                // The cloud head observed at the start of this attempt bound
                // an anchor whose terminal command/result row could not
                // verify. Projection materialization is atomically serialized
                // with forward command inserts, so repeating the SAME
                // snapshot would resolve the identical anchor. Re-cut a
                // fresh all-authority snapshot and rebind to the newest
                // cloud head; a genuinely unrecoverable corruption still
                // fails closed after the bounded attempts.
                ReportRecoveredUnreadableProjection(
                    nodeId, orderProjectionId, attempt,
                    cancellationToken.IsCancellationRequested);
                // On the last attempt the original exception is rethrown rather than the generic
                // invariant failure below. This keeps the verification fault visible to the
                // caller.
                if (attempt == maximumAttempts)
                {
                    throw;
                }
            }
            catch (InvalidDataException exception)
                when (IsCurrentOrderProjectionResolutionFault(exception)
                      // Order-targeted contracts only. A broad page read is
                      // protected by required source-id resolution;
                      // silently dropping one unreadable retained order would
                      // manufacture an apparently verified page.
                      && IsMarkedOrderReadContract(
                          orderProjectionId, paymentReadBaseVersions,
                          includeLocalOrderCustomerBases,
                          floorSignedOrderScope) &&
                      // A request already cancelled by its caller must NEVER
                      // waive the comparator and create an application
                      // tombstone — the request stops here with Cancelled
                      // (observability via the selection-cancelled signal).
                      !cancellationToken.IsCancellationRequested &&
                      TryReadTerminalNubOrderProjectionId(
                          exception, out var quarantinedProjectionId))
            {
                // A TERMINAL order (refunded / payment_reversed /
                // label_invalidated / label_reprint_bound) whose comparator
                // back-link has exactly the shape signed-drift tolerance
                // permits is excluded SELECTIVELY for this request, and its
                // identity is written to the typed quarantine table. ANY
                // doubt — scan/shape check, marked outcome mismatch, store
                // fault — keeps the original contract fault below; the
                // quarantined identity never becomes committed scope,
                // replay, settled, or history truth.
                return await ReadOverlaySetOnceAsync(businessId, nodeId,
                        cancellationToken, canonicalCustomerReadBaseVersions,
                        false, floorSignedOrderScope, includeLocalOrderCustomerBases,
                        includeLocalCash, orderProjectionId, paymentReadBaseVersions,
                        paymentReadCapturedAtUtc, cashReadBaseVersions,
                        tableReadBaseVersions, tableKnownVersions, settledExclusion,
                        quarantinedProjectionId)
                    .ConfigureAwait(false);
            }
        }

        // This is reached only if the loop exits without returning or throwing. Every path above
        // either returns or rethrows on the final attempt, so this guards against a change to the
        // loop bounds.
        throw new InvalidOperationException(
            "The bounded order view invariants were never proven.");
    }

    private async Task<ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>>
        ReadFloorOutOfScopeFinancialEvidenceInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        ArgumentNullException.ThrowIfNull(floorSignedOrderScope);
        // Without the cache store, the bundle verifier or a well-formed signed scope, no proof can
        // be built, so no evidence is reported instead of failing.
        if (_cacheStore is null ||
            _bundleVerifier is null ||
            !HasUsableFloorSignedOrderScope(floorSignedOrderScope))
        {
            return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
        }

        // Only non-terminal order payment and refund heads are candidates;
        // when every candidate lies inside the signed scope there is nothing
        // to report.
        var candidates = aggregateEntries
            .Where(IsNonTerminalFloorFinancialCandidate)
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .ToArray();
        // This is a cheap early exit done before any database work. The exact out-of-scope check
        // below is stricter, so passing this test does not guarantee evidence.
        if (!candidates.Any(entry =>
                !floorSignedOrderScope.ContainsOrder(entry.AggregateId)))
        {
            return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
        }

        // Numeric anchors without an exact source binding are resolved from
        // verified retained heads; more than 1024 of them yields no evidence.
        var sourceBoundCanonicalIds = floorSignedOrderScope.ExactStableOrderIds.Keys
            .ToImmutableHashSet();
        var numericOnlyCanonicalIds = floorSignedOrderScope.NumericOrderAnchors
            .Where(canonicalOrderId =>
                !sourceBoundCanonicalIds.Contains(canonicalOrderId))
            .ToImmutableHashSet();
        // The cap bounds the query size and the per-anchor chain reads. Over 1024 unbound anchors,
        // no evidence is reported at all rather than a partial set.
        if (numericOnlyCanonicalIds.Count > 1024)
        {
            return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
        }
        var verifiedNumericAnchorStableIds = numericOnlyCanonicalIds.Count == 0
            ? ImmutableDictionary<int, string>.Empty
            : await ReadVerifiedFloorNumericAnchorStableIdsInTransactionAsync(
                    connection, transaction, businessId, nodeId,
                    numericOnlyCanonicalIds, cancellationToken)
                .ConfigureAwait(false);
        var evidence = ImmutableArray.CreateBuilder<
            HybridEdgeFloorOutOfScopeFinancialEvidenceV1>();
        // A duplicate operation id yields no evidence at all.
        var seenOperations = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A repeated operation id discards everything already collected. Reporting evidence
            // from an inconsistent entry list could double-count a payment or refund change.
            if (!seenOperations.Add(entry.OperationId))
            {
                return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
            }
            var exactOutOfScope =
                IsExactOutOfScopeFloorFinancialCandidate(
                    floorSignedOrderScope,
                    verifiedNumericAnchorStableIds,
                    entry.AggregateId);
            if (exactOutOfScope)
            {
                // The scope test alone is not enough. The entry must also carry exact financial
                // proof, otherwise it is silently left out of the evidence.
                exactOutOfScope = await HasExactOutOfScopeFinancialProofAsync(
                        connection, transaction, businessId, nodeId,
                        aggregateEntries,
                        entry, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (exactOutOfScope)
            {
                evidence.Add(new HybridEdgeFloorOutOfScopeFinancialEvidenceV1(
                    entry.OperationId, entry.ReceiptId, entry.LocalSequence,
                    entry.CommandType, entry.CommandSha256, entry.ResultSha256,
                    entry.PayloadSha256, entry.AggregateId,
                    entry.PreviousAggregateVersion,
                    entry.ResultingAggregateVersion, entry.TransportState));
            }
        }
        return evidence.ToImmutable();
    }

    private static bool HasUsableFloorSignedOrderScope(
        HybridEdgeFloorSignedOrderScopeV1 scope)
    {
        var visibleOrders = scope.OrderVersions;
        var visibleStableIds = scope.VisibleOrderStableSyncIds;
        var canonicalOrderIdsByStableSyncId = scope.ExactCanonicalOrderIds;
        var stableSyncIdsByCanonicalOrderId = scope.ExactStableOrderIds;
        var numericOrderAnchors = scope.NumericOrderAnchors;
        // Every collection is capped at 4096 entries. There can be no more versioned orders than
        // visible stable ids, and the two exact maps must have equal sizes to possibly be
        // inverses.
        if (visibleOrders is null || visibleStableIds is null ||
            visibleOrders.Count > 4096 ||
            visibleStableIds.Count > 4096 ||
            canonicalOrderIdsByStableSyncId.Count > 4096 ||
            stableSyncIdsByCanonicalOrderId.Count > 4096 ||
            numericOrderAnchors.Count > 4096 ||
            visibleOrders.Count > visibleStableIds.Count ||
            canonicalOrderIdsByStableSyncId.Count !=
                stableSyncIdsByCanonicalOrderId.Count)
        {
            return false;
        }

        // Keys must be canonical lowercase "D"-format non-empty GUIDs that round-trip exactly.
        // Versions must lie in the range 1 to long.MaxValue - 1, and every versioned order must
        // also be visible.
        var allVisibleOrdersAreVersionLinkedCanonicalIds =
            visibleOrders.All(pair =>
                Guid.TryParseExact(pair.Key, "D", out var visibleCanonicalId) &&
                visibleCanonicalId != Guid.Empty &&
                string.Equals(
                    visibleCanonicalId.ToString("D"), pair.Key,
                    StringComparison.Ordinal) &&
                pair.Value > 0 &&
                pair.Value < long.MaxValue &&
                visibleStableIds.Contains(pair.Key));
        var everyVisibleOrderHasOneExactCanonicalOrder =
            visibleStableIds.All(value =>
                Guid.TryParseExact(value, "D", out var visibleCanonicalId) &&
                visibleCanonicalId != Guid.Empty &&
                string.Equals(
                    visibleCanonicalId.ToString("D"), value,
                    StringComparison.Ordinal)) &&
            canonicalOrderIdsByStableSyncId.All(pair =>
                visibleStableIds.Contains(pair.Key) &&
                pair.Value > 0 &&
                stableSyncIdsByCanonicalOrderId.TryGetValue(
                    pair.Value, out var mappedStableId) &&
                string.Equals(
                    mappedStableId, pair.Key, StringComparison.Ordinal) &&
                numericOrderAnchors.Contains(pair.Value));
        // This is the reverse direction of the check above. Together they require the two exact
        // maps to be a one-to-one pair contained in the anchor set.
        var exactOrderMappingsAreBidirectional =
            stableSyncIdsByCanonicalOrderId.All(pair =>
                pair.Key > 0 &&
                canonicalOrderIdsByStableSyncId.TryGetValue(
                    pair.Value, out var mappedId) &&
                mappedId == pair.Key &&
                numericOrderAnchors.Contains(pair.Key));
        var everyBoundNumericAnchorIsPositive = numericOrderAnchors.All(
            canonicalOrderId => canonicalOrderId > 0);

        return allVisibleOrdersAreVersionLinkedCanonicalIds &&
            everyVisibleOrderHasOneExactCanonicalOrder &&
            exactOrderMappingsAreBidirectional &&
            everyBoundNumericAnchorIsPositive;
    }

    private static bool IsExactOutOfScopeFloorFinancialCandidate(
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        IReadOnlyDictionary<int, string> verifiedNumericAnchorStableIds,
        string candidateOrderStableSyncId)
    {
        if (floorSignedOrderScope.ContainsOrder(candidateOrderStableSyncId))
        {
            return false;
        }

        // Every anchor is checked, not only the first match. A single unbound anchor is enough to
        // withhold the out-of-scope claim.
        foreach (var canonicalOrderId in floorSignedOrderScope.NumericOrderAnchors)
        {
            var hasExactSourceBinding = floorSignedOrderScope.ExactStableOrderIds
                .TryGetValue(canonicalOrderId, out var anchoredStableOrderId);
            // A verified cloud link is only consulted when there is no exact source binding. The
            // exact binding from the signed scope always takes precedence.
            var hasVerifiedCloudLink = !hasExactSourceBinding &&
                verifiedNumericAnchorStableIds.TryGetValue(
                    canonicalOrderId, out anchoredStableOrderId);
            if (!hasExactSourceBinding && !hasVerifiedCloudLink ||
                string.Equals(
                    anchoredStableOrderId, candidateOrderStableSyncId,
                    StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    private async Task<ImmutableDictionary<int, string>>
        ReadVerifiedFloorNumericAnchorStableIdsInTransactionAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            CancellationToken cancellationToken)
    {
        if (canonicalOrderIds.Count == 0)
        {
            return ImmutableDictionary<int, string>.Empty;
        }

        var retainedHeads = await _store
            .ReadRetainedCanonicalHeadAggregateIdsForCanonicalOrderIdsInTransactionAsync(
                connection, transaction, businessId, nodeId, canonicalOrderIds,
                cancellationToken).ConfigureAwait(false);
        if (retainedHeads.Count == 0)
        {
            return ImmutableDictionary<int, string>.Empty;
        }

        var stableIdsByCanonicalOrderId =
            ImmutableDictionary.CreateBuilder<int, string>();
        var canonicalIdsByStableOrderId = new Dictionary<string, int>(
            StringComparer.Ordinal);
        // Heads are processed by canonical id, then by stable id in ordinal order. This makes the
        // first-seen mapping, and any resulting conflict, deterministic.
        foreach (var binding in retainedHeads.OrderBy(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The store returned an anchor that was not requested. This is treated as a corrupt
            // overlay rather than being ignored.
            if (!canonicalOrderIds.Contains(binding.Value))
            {
                throw InvalidCurrentLocalOverlay();
            }

            // The identity of the anchored chain is proven from its verified
            // create event or from its exact cloud link; a chain that cannot
            // be read or does not match yields no mapping.
            var chain = await _store
                .ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                    connection, transaction, businessId, nodeId,
                    binding.Key, cancellationToken).ConfigureAwait(false);
            int? verifiedCanonicalOrderId = null;
            if (chain is not null)
            {
                // A locally created order proves its canonical id through its verified create
                // event. Any other chain needs an exact verified cloud link to the expected id.
                if (HasLocalOrderCreateHead(chain))
                {
                    verifiedCanonicalOrderId = (await _store
                        .ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                            connection, transaction, businessId, nodeId, chain,
                            cancellationToken).ConfigureAwait(false))
                        .TryGetValue(binding.Key, out var assignedCanonicalId)
                        ? assignedCanonicalId
                        : null;
                }
                else
                {
                    verifiedCanonicalOrderId = await
                        ReadVerifiedExactCloudCanonicalOrderIdAsync(
                            connection, transaction, businessId, nodeId,
                            binding.Key, chain, binding.Value, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
            // A null or different verified id adds no mapping. The anchor then stays unbound, and
            // the scope check above will refuse out-of-scope claims.
            if (verifiedCanonicalOrderId == binding.Value)
            {
                // Both directions must be added; an existing mapping for
                // either key is treated as corruption.
                if (!stableIdsByCanonicalOrderId.TryAdd(
                        binding.Value, binding.Key) ||
                    !canonicalIdsByStableOrderId.TryAdd(
                        binding.Key, binding.Value))
                {
                    throw InvalidCurrentLocalOverlay();
                }
            }
        }

        return stableIdsByCanonicalOrderId.ToImmutable();
    }

    /// <summary>
    /// Only order aggregates still in flight qualify, meaning pending, dispatching or
    /// acknowledgement uncertain. The command type must also be paired with its exact payload kind.
    /// A known command carrying a different payload kind is not a candidate.
    /// </summary>
    private static bool IsNonTerminalFloorFinancialCandidate(
        HybridEdgeAggregateOverlayEntryV2 entry) =>
        string.Equals(entry.AggregateType, "order", StringComparison.Ordinal) &&
        entry.TransportState is "pending" or "dispatching" or "ack_uncertain" &&
        ((string.Equals(entry.CommandType, "payment.manual-created",
              StringComparison.Ordinal) &&
          string.Equals(entry.PayloadKind, "pos-order-payment-state-v1",
              StringComparison.Ordinal)) ||
         (string.Equals(entry.CommandType, "payment.cash-created",
              StringComparison.Ordinal) &&
          string.Equals(entry.PayloadKind, "pos-order-payment-state-v1",
              StringComparison.Ordinal)) ||
         (string.Equals(entry.CommandType, "payment.reversed",
              StringComparison.Ordinal) &&
          string.Equals(entry.PayloadKind, "pos-order-payment-state-v1",
              StringComparison.Ordinal)) ||
         (string.Equals(entry.CommandType, "payment.refunded",
              StringComparison.Ordinal) &&
          string.Equals(entry.PayloadKind, "pos-payment-refund-v1",
              StringComparison.Ordinal)) ||
         (string.Equals(entry.CommandType, "order.refunded",
              StringComparison.Ordinal) &&
          string.Equals(entry.PayloadKind, "pos-order-refund-v1",
              StringComparison.Ordinal)));
}
