/*
 * Serves offline read overlays of locally pending order, payment, cash, stock and floor changes
 * for one business and node. Every public overlay-set read goes through one bounded retry core.
 * That core takes a fresh snapshot when a cloud terminal projection cannot be read and, for reads
 * aimed at one exact order, reads once more with a terminal order quarantined. Causes travel as
 * boolean markers in Exception.Data, which the retry filters test instead of message text. The
 * current-local-order read walks each candidate order chain inside one deferred SQLite
 * transaction, pairing it with its discounts, verified canonical id and signed base. Floor reads
 * report pending financial heads that provably lie outside a validated signed order scope, and two
 * bounded concurrent dictionaries shared by all calls on an instance remember and trace re-cut
 * attempts.
 */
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
    /// <summary>
    /// Set only by the full constructor; on a store-only instance it stays null, so the
    /// in-transaction stock read and the current-local-order read throw when used.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// The aggregate overlay store most read paths delegate to; both constructors require it, so it
    /// is never null after construction.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _store;

    /// <summary>
    /// Discount overlay entries read per order in the current-local-order read; null on store-only
    /// instances, which that read rejects before opening a connection.
    /// </summary>
    private readonly HybridEdgePosOrderDiscountOverlayStoreV2 _discounts;
    /// <summary>
    /// Per node and projection id, how many snapshot re-cuts an unreadable cloud terminal
    /// projection has forced; shared by every concurrent call on this instance and bounded by
    /// clearing rather than by eviction.
    /// </summary>
    private readonly ConcurrentDictionary<UnreadableOrderKey, RememberedUnreadableOrder>
        _unreadableOrders = new();
    /// <summary>
    /// Pairs of order key and attempt fingerprint that have already been traced, so a repeat with
    /// the same attempt number and cancellation state writes no second warning; the byte value is
    /// ignored.
    /// </summary>
    private readonly ConcurrentDictionary<(UnreadableOrderKey Key, string Fingerprint), byte>
        _loggedUnreadableOrders = new();
    /// <summary>
    /// Once this many distinct orders are remembered, the next new order clears the whole map
    /// instead of evicting the oldest, so every remembered count restarts from one.
    /// </summary>
    private const int MaximumRememberedUnreadableOrders = 64;
    /// <summary>
    /// Bound for the traced-pairs set; reaching it clears every pair, after which attempts that
    /// were traced before may warn again.
    /// </summary>
    private const int MaximumLoggedUnreadableOrders = 256;
    /// <summary>
    /// Builds terminal metadata from a canonical order head: sync id, canonical id, version and
    /// order number from the head's order, plus one refund row per source refund in the same order,
    /// each carrying its original payment allocations. A head without an order throws the
    /// invalid-overlay exception instead of yielding partial metadata.
    /// </summary>
    private static HybridEdgeLocalOperationalCanonicalTerminalMetadataV1
        CreateCanonicalTerminalMetadata(PosAggregateOverlayCanonicalOrderHeadV1 head)
    {
        ArgumentNullException.ThrowIfNull(head);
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
    /// <summary>
    /// Together with the bundle verifier, needed for floor out-of-scope evidence and mixed-prefix
    /// proofs; if either is missing those reads return empty evidence or no decision instead of
    /// throwing.
    /// </summary>
    private readonly LocalNodeEdgeBundleCacheStore? _cacheStore;
    private readonly HybridEdgeBundleVerifier? _bundleVerifier;
    private readonly HybridEdgeCustomerContactStore? _customerContacts;
    /// <summary>
    /// Optional resolvers, null unless the full constructor receives them; the store-only
    /// constructor never sets them.
    /// </summary>
    private readonly HybridEdgeCurrentPaymentOrderStateResolver?
        _currentPaymentOrderStateResolver;
    private readonly HybridEdgePosLocalPaymentSourceEvidenceResolverV1?
        _localPaymentSourceEvidenceResolver;
    private readonly HybridEdgeCurrentOrderRefundStateResolverV2?
        _currentOrderRefundStateResolver;

    /// <summary>
    /// Minimal construction with only the aggregate store leaves the database, discount store,
    /// cache store, verifier and resolvers null, so paths that need the database throw on such an
    /// instance.
    /// </summary>
    internal HybridEdgeOperationalReadOverlayStoreReader(
        HybridEdgeAggregateOverlayStoreV2 store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _customerContacts = null;
    }

    /// <summary>
    /// Full construction: the database, aggregate store and discount store are mandatory and throw
    /// ArgumentNullException when null, while the cache store, verifier, customer contacts and the
    /// three resolvers are optional.
    /// </summary>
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

    /// <summary>
    /// Returns the active chains of aggregate type "order" straight from the store, outside the
    /// retry core, so neither snapshot re-cuts nor quarantine apply here.
    /// </summary>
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

    /// <summary>
    /// General overlay read; forwards its options unchanged to the retry core and leaves cash,
    /// payment, table and inventory-base inputs at their defaults.
    /// </summary>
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

    /// <summary>
    /// Floor read: always requests local order customer bases and requires a signed order scope,
    /// plus the table bases, optional known versions and settled exclusion. It names no exact
    /// order, so the quarantine retry never applies to it.
    /// </summary>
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

    /// <summary>
    /// Cash read without signed bases; only the local-cash flag is set.
    /// </summary>
    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadCashOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId,
            nodeId,
            cancellationToken,
            includeLocalCash: true);

    /// <summary>
    /// Cash read that also forwards the signed cash base versions, so they are judged inside the
    /// same snapshot as the cash overlay.
    /// </summary>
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

    /// <summary>
    /// Forwards the signed payment bases and the capture instant. No order projection id is set, so
    /// a resolution fault here is never quarantined, even when every base names the same order.
    /// </summary>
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

    /// <summary>
    /// The only public read here that names one order. Its positional arguments leave customer
    /// bases and inventory evidence off, pass the signed scope, turn local order customer bases on,
    /// leave cash off and the inventory base unset, and pass orderStableSyncId as the order
    /// projection id. Because a scope is always supplied, a terminal order can be quarantined
    /// whenever that id is a lowercase "D" GUID.
    /// </summary>
    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadOrderWorkflowOverlaySetAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(
            businessId, nodeId, cancellationToken, null, false,
            floorSignedOrderScope, true, false, default, orderStableSyncId);

    /// <summary>
    /// Stock read: requests inventory lifecycle evidence and uses the capture instant as the
    /// canonical inventory base.
    /// </summary>
    public Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetAsync(
        int businessId,
        string nodeId,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken) =>
        ReadOverlaySetCoreAsync(businessId, nodeId, cancellationToken,
            includeInventoryLifecycleEvidence: true,
            canonicalInventoryReadBaseUtc: capturedAtUtc);

    /// <summary>
    /// Stock read on the caller's own connection and transaction, bypassing the retry core. It
    /// needs the database's terminal ack verifier; with no database (store-only construction) or no
    /// verifier it throws InvalidDataException before touching the store.
    /// </summary>
    internal Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetInTransactionAsync(
        SqliteConnection connection, SqliteTransaction transaction, int businessId, string nodeId,
        DateTimeOffset capturedAtUtc, CancellationToken cancellationToken) =>
        _store.ReadStockOverlaySetInTransactionAsync(
            connection, transaction, businessId, nodeId, capturedAtUtc,
            _database?.TerminalAckResponseVerifierV2
                ?? throw new InvalidDataException(
                    "The stock terminal verifier is unavailable."), cancellationToken);

    /// <summary>
    /// Retry core behind every public overlay-set read. An attempt failing with the
    /// unreadable-cloud-projection marker is traced and retried on a fresh snapshot, up to eight
    /// attempts, after which the original exception is rethrown. A resolution fault that names a
    /// quarantinable terminal order instead gets exactly one further read with that order excluded.
    /// Any exception from that read propagates, as does every exception whose filters do not match.
    /// </summary>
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
        // The once-read is called with the inventory lifecycle evidence flag and the inventory
        // base instant the caller asked for.
        const int maximumAttempts = 8;
        // Example: if attempts 1 and 2 hit the transient marker and attempt 3 succeeds, two
        // re-cuts are traced and attempt 3's result is returned; if all eight hit it, the eighth
        // rethrows.
        for (var attempt = 1; attempt <= maximumAttempts; attempt++)
        {
            try
            {
                return await ReadOverlaySetOnceAsync(
                        businessId,
                        nodeId,
                        cancellationToken,
                        canonicalCustomerReadBaseVersions,
                        includeInventoryLifecycleEvidence,
                        floorSignedOrderScope,
                        includeLocalOrderCustomerBases,
                        includeLocalCash,
                        orderProjectionId,
                        paymentReadBaseVersions,
                        paymentReadCapturedAtUtc,
                        cashReadBaseVersions,
                        tableReadBaseVersions,
                        tableKnownVersions,
                        settledExclusion,
                        canonicalInventoryReadBaseUtc: canonicalInventoryReadBaseUtc)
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
                // Only the final attempt rethrows; earlier ones fall through to the next loop
                // iteration and read again on a new snapshot.
                if (attempt == maximumAttempts)
                {
                    // A bare rethrow keeps the original stack and its Exception.Data markers for
                    // the caller.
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
                        includeInventoryLifecycleEvidence, floorSignedOrderScope, includeLocalOrderCustomerBases,
                        includeLocalCash, orderProjectionId, paymentReadBaseVersions,
                        paymentReadCapturedAtUtc, cashReadBaseVersions,
                        tableReadBaseVersions, tableKnownVersions, settledExclusion,
                        quarantinedProjectionId, canonicalInventoryReadBaseUtc)
                    .ConfigureAwait(false);
            }
        }

        // Every path through the final attempt returns or throws, so this line is reached only if
        // the attempt bound were set below one.
        throw new InvalidOperationException(
            "The bounded order view invariants were never proven.");
    }

    /// <summary>
    /// Collects floor evidence for pending payment and refund heads that provably belong to orders
    /// outside the signed scope, within the caller's transaction. It returns empty rather than
    /// throwing in several cases: the cache store or verifier is absent, the scope fails
    /// validation, no candidate lies outside the scope, too many anchors are unbound, or an
    /// operation id repeats. Evidence comes out in local-sequence order, then by ordinal operation
    /// id.
    /// </summary>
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
        // Candidates are judged only against a scope whose size and mappings passed validation; a
        // scope that fails returns no evidence at all.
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
        // The cheap scope-membership test runs first, so the anchor resolution below, which reads
        // the store, happens only when at least one candidate could qualify.
        if (!candidates.Any(entry =>
                !floorSignedOrderScope.ContainsOrder(entry.AggregateId)))
        {
            return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
        }

        // Numeric anchors without an exact source binding are resolved from
        // verified retained heads; more than 1024 of them yields no evidence.
        var sourceBoundCanonicalIds = floorSignedOrderScope.ExactStableOrderIds.Keys
            .ToImmutableHashSet();
        // Example: anchors {7, 9} with exact bindings {7: "a"} leave {9}, the only anchor whose
        // stable id must be proven from a retained head.
        var numericOnlyCanonicalIds = floorSignedOrderScope.NumericOrderAnchors
            .Where(canonicalOrderId =>
                !sourceBoundCanonicalIds.Contains(canonicalOrderId))
            .ToImmutableHashSet();
        if (numericOnlyCanonicalIds.Count > 1024)
        {
            return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
        }
        // The store is consulted only when some anchor lacks an exact binding; otherwise the empty
        // map leaves each anchor to be resolved from the scope alone.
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
        // The hash set catches a repeated operation id wherever it sits, even when its copies have
        // different local sequences and are not adjacent after sorting.
        foreach (var entry in candidates)
        {
            // Cancellation is checked per candidate, because each one may trigger a store read for
            // its proof.
            cancellationToken.ThrowIfCancellationRequested();
            if (!seenOperations.Add(entry.OperationId))
            {
                return ImmutableArray<HybridEdgeFloorOutOfScopeFinancialEvidenceV1>.Empty;
            }
            // A candidate must first be shown distinct from every numeric anchor; only then is the
            // store proof read, and both must hold for the entry to be reported.
            var exactOutOfScope =
                IsExactOutOfScopeFloorFinancialCandidate(
                    floorSignedOrderScope,
                    verifiedNumericAnchorStableIds,
                    entry.AggregateId);
            if (exactOutOfScope)
            {
                exactOutOfScope = await HasExactOutOfScopeFinancialProofAsync(
                        connection, transaction, businessId, nodeId,
                        aggregateEntries,
                        entry, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (exactOutOfScope)
            {
                // The evidence copies the entry's identity, hashes, versions and transport state
                // unchanged.
                evidence.Add(new HybridEdgeFloorOutOfScopeFinancialEvidenceV1(
                    entry.OperationId, entry.ReceiptId, entry.LocalSequence,
                    entry.CommandType, entry.CommandSha256, entry.ResultSha256,
                    entry.PayloadSha256, entry.AggregateId,
                    entry.PreviousAggregateVersion,
                    entry.ResultingAggregateVersion, entry.TransportState));
            }
        }
        // Holds only entries that passed both checks; an empty array is also what every early exit
        // above returns.
        return evidence.ToImmutable();
    }

    /// <summary>
    /// Validates a signed floor scope before it is used for exclusion. No collection may exceed
    /// 4096 entries, versioned orders may not outnumber visible ids, and the two exact maps must be
    /// the same size. Each visible id must be a non-empty canonical "D" GUID, and each versioned
    /// order must be visible with a version strictly between 0 and long.MaxValue. Each exact
    /// mapping must round-trip through the reverse map to a positive canonical id that is also a
    /// numeric anchor.
    /// </summary>
    private static bool HasUsableFloorSignedOrderScope(
        HybridEdgeFloorSignedOrderScopeV1 scope)
    {
        var visibleOrders = scope.OrderVersions;
        var visibleStableIds = scope.VisibleOrderStableSyncIds;
        var canonicalOrderIdsByStableSyncId = scope.ExactCanonicalOrderIds;
        var stableSyncIdsByCanonicalOrderId = scope.ExactStableOrderIds;
        var numericOrderAnchors = scope.NumericOrderAnchors;
        // Size rules come first, so the per-entry checks below run over at most 4096 entries per
        // collection.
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

        // Parsing and re-rendering in "D" form accepts only the lowercase hyphenated spelling,
        // because ToString("D") always emits lowercase; an id with uppercase hex digits parses but
        // fails the comparison.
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
        // Example: visible {"g1", "g2"} with exact {"g1": 42} needs the reverse map to hold {42:
        // "g1"} and the anchors to include 42; a reverse entry {42: "g2"} fails the round trip.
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
        // The reverse map must point back through the forward map, with positive keys that are
        // also anchors.
        var exactOrderMappingsAreBidirectional =
            stableSyncIdsByCanonicalOrderId.All(pair =>
                pair.Key > 0 &&
                canonicalOrderIdsByStableSyncId.TryGetValue(
                    pair.Value, out var mappedId) &&
                mappedId == pair.Key &&
                numericOrderAnchors.Contains(pair.Key));
        // Anchors without any exact binding must still be positive.
        var everyBoundNumericAnchorIsPositive = numericOrderAnchors.All(
            canonicalOrderId => canonicalOrderId > 0);

        return allVisibleOrdersAreVersionLinkedCanonicalIds &&
            everyVisibleOrderHasOneExactCanonicalOrder &&
            exactOrderMappingsAreBidirectional &&
            everyBoundNumericAnchorIsPositive;
    }

    /// <summary>
    /// A candidate counts as exactly out of scope only when the scope does not contain it and every
    /// numeric anchor resolves to some other stable id, through the scope's exact binding or a
    /// verified retained link. An anchor that resolves nowhere could be the candidate itself, so it
    /// makes the answer false. With no anchors the loop is skipped and the answer is true.
    /// </summary>
    private static bool IsExactOutOfScopeFloorFinancialCandidate(
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        IReadOnlyDictionary<int, string> verifiedNumericAnchorStableIds,
        string candidateOrderStableSyncId)
    {
        if (floorSignedOrderScope.ContainsOrder(candidateOrderStableSyncId))
        {
            return false;
        }

        foreach (var canonicalOrderId in floorSignedOrderScope.NumericOrderAnchors)
        {
            var hasExactSourceBinding = floorSignedOrderScope.ExactStableOrderIds
                .TryGetValue(canonicalOrderId, out var anchoredStableOrderId);
            // The verified link is looked up only when the scope has no exact binding, so an exact
            // binding always decides even if the store maps that anchor elsewhere.
            var hasVerifiedCloudLink = !hasExactSourceBinding &&
                verifiedNumericAnchorStableIds.TryGetValue(
                    canonicalOrderId, out anchoredStableOrderId);
            // Reads as (no binding and no link) or (anchor names the candidate). Example: anchors
            // {7, 9}, binding 7→"a", verified 9→"b": candidate "c" passes both and is out of
            // scope, candidate "b" fails at 9, and if 9 had no verified link every candidate would
            // fail.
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

    /// <summary>
    /// Resolves numeric anchors to stable order ids from retained canonical heads, keeping a
    /// mapping only when the retained chain independently proves the same canonical id. A store
    /// result naming an unrequested canonical id throws, as do two stable ids proving the same
    /// canonical id; bindings that cannot be verified are simply left out.
    /// </summary>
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

        // Retained heads come back as pairs of stable order id and canonical id; an empty answer
        // means no anchor can be resolved this way.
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
        // Ordering by canonical id, then ordinal stable id, makes processing, and which duplicate
        // triggers the throw, independent of the order the store returns rows in.
        foreach (var binding in retainedHeads.OrderBy(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The store must answer only for ids that were asked for; any other id is rejected as
            // an invalid overlay.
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
            // Stays null when the chain is missing, so that binding produces no mapping.
            int? verifiedCanonicalOrderId = null;
            if (chain is not null)
            {
                // A chain headed by a local order create proves its canonical id through the
                // verified create result; any other chain is matched through its exact cloud link
                // against the expected canonical id.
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
            // Comparing the nullable id with the bound id rejects a missing proof and a different
            // id alike. Example: binding "x"→12 is kept when the chain proves 12 and dropped when
            // it proves 13 or nothing.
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
    /// Selects order heads still awaiting transport (pending, dispatching or uncertain
    /// acknowledgement) whose command and payload kind form one of five exact pairs: a manual, cash
    /// or reversed payment with the payment-state payload, a payment refund with the payment-refund
    /// payload, or an order refund with the order-refund payload. A matching command with a
    /// different payload kind is not a candidate.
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

    /// <summary>
    /// Record-struct value equality makes node id plus projection id the dictionary key; the caller
    /// stores a null projection id as an empty string.
    /// </summary>
    private readonly record struct UnreadableOrderKey(string NodeId, string ProjectionId);

    /// <summary>
    /// Remembered per key: the re-cut count, when it was last seen, and whether the caller had
    /// cancelled at that moment; only the count appears in the trace.
    /// </summary>
    private sealed record RememberedUnreadableOrder(
        int Attempts,
        DateTimeOffset LastSeenAtUtc,
        bool CancelledByCaller);

    // Exception.Data markers the verifying readers set; the retry loop reads them, never the
    // message text.
    internal const string UnreadableCloudTerminalProjectionKey =
        "DraviLin.HybridEdge.UnreadableCloudTerminalProjection";
    internal const string OrderProjectionResolutionFaultKey =
        "DraviLin.HybridEdge.OrderProjectionResolutionFault";
    internal const string TerminalNubOrderProjectionIdKey =
        "DraviLin.HybridEdge.TerminalNubOrderProjectionId";

    /// <summary>
    /// The `is true` pattern matches only a boxed boolean true, so a missing key, false, or a
    /// string "true" fails this filter and the exception goes on to the next one or propagates.
    /// </summary>
    private static bool IsTransientUnreadableCloudTerminalProjection(InvalidDataException exception) =>
        exception.Data[UnreadableCloudTerminalProjectionKey] is true;

    /// <summary>
    /// Same boolean marker test for the resolution fault; on its own it is not enough to quarantine
    /// an order.
    /// </summary>
    private static bool IsCurrentOrderProjectionResolutionFault(InvalidDataException exception) =>
        exception.Data[OrderProjectionResolutionFaultKey] is true;

    /// <summary>
    /// The order a terminal projection fault names, when it names exactly one canonical id.
    /// </summary>
    private static bool TryReadTerminalNubOrderProjectionId(
        InvalidDataException exception,
        out string orderProjectionId)
    {
        // A missing or non-string value fails the parse; the round trip through ToString("D")
        // demands the lowercase hyphenated spelling, and the empty GUID is refused.
        orderProjectionId = exception.Data[TerminalNubOrderProjectionIdKey] as string ?? string.Empty;
        return Guid.TryParseExact(orderProjectionId, "D", out var parsed) &&
            parsed != Guid.Empty &&
            string.Equals(parsed.ToString("D"), orderProjectionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only a read that targets one exact order may quarantine that order; a broad page read
    /// must fail instead of silently leaving an order out.
    /// </summary>
    private static bool IsMarkedOrderReadContract(
        string? orderProjectionId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? paymentReadBaseVersions,
        bool includeLocalOrderCustomerBases,
        HybridEdgeFloorSignedOrderScopeV1? floorSignedOrderScope)
    {
        // Example: ReadOrderWorkflowOverlaySetAsync passes a GUID order id, no payment bases,
        // customer bases switched on, and a scope, so it qualifies; a read with no order id never
        // does.
        if (orderProjectionId is null || !Guid.TryParseExact(orderProjectionId, "D", out _))
            return false;
        // A payment read is order-targeted only when every signed base it carries is that order.
        if (paymentReadBaseVersions is not null &&
            paymentReadBaseVersions.Any(value =>
                value.AggregateType == "order" &&
                !string.Equals(value.AggregateId, orderProjectionId, StringComparison.Ordinal)))
        {
            return false;
        }
        // When customer bases are requested, a signed scope must accompany them; without that flag
        // the read qualifies on the order id alone.
        return !includeLocalOrderCustomerBases || floorSignedOrderScope is not null;
    }

    /// <summary>
    /// Remembers (bounded) that one order's cloud projection needed a fresh snapshot, and traces
    /// each distinct attempt once.
    /// </summary>
    private void ReportRecoveredUnreadableProjection(
        string nodeId,
        string? orderProjectionId,
        int attempt,
        bool cancelledByCaller)
    {
        var key = new UnreadableOrderKey(nodeId, orderProjectionId ?? string.Empty);
        // Clearing happens only for a new key, so updating an order already remembered never wipes
        // the others.
        if (_unreadableOrders.Count >= MaximumRememberedUnreadableOrders &&
            !_unreadableOrders.ContainsKey(key))
        {
            _unreadableOrders.Clear();
        }
        // A new key starts at one and an existing key is incremented, so Attempts counts re-cuts
        // across requests since the key was last cleared, independent of the per-request attempt
        // number.
        var remembered = _unreadableOrders.AddOrUpdate(
            key,
            _ => new RememberedUnreadableOrder(1, DateTimeOffset.UtcNow, cancelledByCaller),
            (_, previous) => previous with
            {
                Attempts = previous.Attempts + 1,
                LastSeenAtUtc = DateTimeOffset.UtcNow,
                CancelledByCaller = cancelledByCaller,
            });
        if (_loggedUnreadableOrders.Count >= MaximumLoggedUnreadableOrders)
            _loggedUnreadableOrders.Clear();
        // Example: a request's third attempt yields "3", or "3:cancelled" if the caller had
        // cancelled; another request reaching attempt 3 for the same order is not traced again.
        var fingerprint = attempt.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            (cancelledByCaller ? ":cancelled" : string.Empty);
        if (_loggedUnreadableOrders.TryAdd((key, fingerprint), 0))
        {
            // The warning shows both the per-request attempt and the remembered count across
            // requests.
            System.Diagnostics.Trace.TraceWarning(
                "Local order read re-cut its snapshot after an unreadable cloud terminal projection " +
                "(attempt {0}, remembered {1}).",
                attempt,
                remembered.Attempts);
        }
    }

    /// <summary>
    /// Reads the current local overlay of printable orders (or of one exact order) in one
    /// snapshot: each order's exact terminal chain, its discount events, its verified canonical
    /// id and signed base where one exists, and the evidence the composer needs.
    /// </summary>
    private async Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetCoreAsync(
        int businessId,
        string nodeId,
        string? requiredOrderStableSyncId,
        HybridEdgeOperationalReadPrincipalCacheScopeV1? verifiedPrincipalCacheScope,
        CancellationToken cancellationToken,
        IReadOnlySet<int>? retainedCanonicalOrderIds,
        bool includeRetainedOrderCreateCandidates = false,
        DateTimeOffset? retainedOrderCreateMinimumHeadCapturedAtUtc = null,
        IReadOnlyDictionary<int, long>? retainedOrderCreateSourceCanonicalOrderMinimumVersions = null,
        Func<IReadOnlyList<string>, Task<IReadOnlySet<string>>>? resolveCurrentOrderIds = null,
        bool retainPayloadCustody = false)
    {
        // Needs the full construction, a positive business id and a non-blank node id; a
        // store-only instance fails here before any connection is opened.
        if (_database is null || _discounts is null || businessId <= 0 ||
            string.IsNullOrWhiteSpace(nodeId))
        {
            throw InvalidCurrentLocalOverlay();
        }
        // The payload custody flag is honoured by the entries themselves: they always carry their
        // own verified payload copy, so nothing more is retained here.
        _ = retainPayloadCustody;
        // The marks below split elapsed time into order-id discovery, per-order reads and
        // discount-source reads.
        using var timing = new HybridEdgeLocalOperationTiming("orders.current-local-overlay");
        var aggregateEntries = new List<HybridEdgeAggregateOverlayEntryV2>();
        var discountEntries = new List<HybridEdgePosOrderDiscountStoredOverlayV2>();
        // The per-order maps below are keyed by the order's stable sync id with ordinal
        // comparison.
        var canonicalOrderIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var signedBases = new Dictionary<string, HybridEdgeCurrentOrderStateV1>(StringComparer.Ordinal);
        var retainedProvenances = new Dictionary<string, HybridEdgeRetainedLocalOrderProvenanceV1>(StringComparer.Ordinal);
        var reversalEvidence = new Dictionary<string, HybridEdgePaymentReversalItemAllocationEvidenceV1>(StringComparer.Ordinal);
        var receiptInclusions = new Dictionary<string, ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>>(StringComparer.Ordinal);
        var cloudOriginIds = new HashSet<string>(StringComparer.Ordinal);
        var customerBases = new Dictionary<string, HybridEdgeExactProtectedLocalOrderCustomerBaseV1>(StringComparer.Ordinal);
        var prefixEntries = new Dictionary<string, ImmutableArray<HybridEdgeAggregateOverlayEntryV2>>(StringComparer.Ordinal);
        var discountPrefixEntries = new Dictionary<string, ImmutableArray<HybridEdgePosOrderDiscountStoredOverlayV2>>(StringComparer.Ordinal);
        var workflowEvidence = new Dictionary<string, ImmutableArray<HybridEdgeRetainedWorkflowEvidenceV1>>(StringComparer.Ordinal);
        var headCapturedAt = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        var terminalMetadata = new Dictionary<string, HybridEdgeLocalOperationalCanonicalTerminalMetadataV1>(StringComparer.Ordinal);
        var candidates = new List<CurrentLocalOrderCandidate>();
        // Passed to every customer-base read in this call, so those reads share one ordinal-keyed
        // contact cache.
        var contactCache = new Dictionary<string, PosCustomerContactPayloadV1>(StringComparer.Ordinal);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken)
            .ConfigureAwait(false);
        // One deferred transaction spans every read below; it is committed on success and rolled
        // back on any exception.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            // The ordinal sorted set removes ids gathered twice from different sources and fixes
            // the processing order, so candidates and entry lists come out in stable id order.
            var orderIds = new SortedSet<string>(StringComparer.Ordinal);
            var retainedBindings = new Dictionary<string, int>(StringComparer.Ordinal);
            // A required id skips active, retained and create-candidate discovery and the
            // current-id resolver; it is read even if no active chain names it, and skipped later
            // if its exact chain is empty.
            if (requiredOrderStableSyncId is not null)
            {
                orderIds.Add(requiredOrderStableSyncId);
            }
            else
            {
                // Without a required id, discovery starts from every active order chain for the
                // node.
                foreach (var entry in await _store.ReadActiveChainsByTypeInTransactionAsync(
                             connection, transaction, businessId, nodeId, "order", cancellationToken)
                         .ConfigureAwait(false))
                {
                    orderIds.Add(entry.AggregateId);
                }
                if (retainedCanonicalOrderIds is { Count: > 0 })
                {
                    // The coverage bounds (minimum head capture instant, the requested ids and
                    // source minimum versions) are passed only when create candidates are
                    // requested and a minimum instant is given; otherwise the plain lookup by
                    // canonical id is used.
                    var coverage = includeRetainedOrderCreateCandidates &&
                        retainedOrderCreateMinimumHeadCapturedAtUtc is not null;
                    var bound = await _store
                        .ReadRetainedCanonicalHeadAggregateIdsForCanonicalOrderIdsInTransactionAsync(
                            connection, transaction, businessId, nodeId, retainedCanonicalOrderIds,
                            cancellationToken,
                            coverage ? retainedOrderCreateMinimumHeadCapturedAtUtc : null,
                            coverage ? retainedCanonicalOrderIds : null,
                            coverage ? retainedOrderCreateSourceCanonicalOrderMinimumVersions : null)
                        .ConfigureAwait(false);
                    foreach (var binding in bound)
                    {
                        orderIds.Add(binding.Key);
                        // Remembers the canonical id each retained stable id was bound to; used
                        // below as the expected id for the cloud head and as a fallback canonical
                        // id.
                        retainedBindings[binding.Key] = binding.Value;
                    }
                }
                if (includeRetainedOrderCreateCandidates)
                {
                    // Create candidates are added even when no retained canonical ids were
                    // supplied, limited only by the optional minimum capture instant.
                    foreach (var created in await _store
                                 .ReadRetainedOrderCreateCanonicalCandidatesInTransactionAsync(
                                     connection, transaction, businessId, nodeId, cancellationToken,
                                     retainedOrderCreateMinimumHeadCapturedAtUtc)
                                 .ConfigureAwait(false))
                    {
                        orderIds.Add(created.AggregateId);
                    }
                }
                // Orders the caller already holds as current are not read again.
                if (resolveCurrentOrderIds is not null && orderIds.Count > 0)
                {
                    // The resolver receives the gathered ids as an array; any id it returns is
                    // dropped, so that order contributes nothing to this read.
                    orderIds.ExceptWith(await resolveCurrentOrderIds(orderIds.ToArray())
                        .ConfigureAwait(false));
                }
            }
            timing.Mark("order-ids");
            foreach (var orderId in orderIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var exact = await _store.ReadExactCurrentTerminalLocalOrderChainInTransactionAsync(
                        connection, transaction, businessId, nodeId, orderId, cancellationToken)
                    .ConfigureAwait(false);
                // An order without an exact current terminal chain is skipped silently, whereas a
                // missing discount projection just below throws.
                if (exact is null || exact.Count == 0)
                    continue;
                var exactDiscounts = await _discounts
                    .ReadExactCurrentTerminalProjectionEntriesInTransactionAsync(
                        connection, transaction, businessId, nodeId, orderId, cancellationToken)
                    .ConfigureAwait(false) ?? throw InvalidCurrentLocalOverlay();
                int? canonicalOrderId = null;
                CurrentFloorScope? scope = null;
                HybridEdgeCurrentOrderStateV1? signedBase = null;
                // Two origins: a chain headed by a local create takes its canonical id from the
                // verified create result, which may have none yet, and its floor scope from the
                // chain. A cloud-created order must yield a signed base or it is skipped.
                if (HasLocalOrderCreateHead(exact))
                {
                    var verified = await _store.ReadVerifiedOrderCreateCanonicalIdsInTransactionAsync(
                            connection, transaction, businessId, nodeId, exact, cancellationToken)
                        .ConfigureAwait(false);
                    if (verified.TryGetValue(orderId, out var createdId))
                        canonicalOrderId = createdId;
                    scope = await ReadCurrentFloorScopeAsync(connection, transaction, businessId,
                        nodeId, orderId, exact, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // A cloud-created order needs a verified signed base to build on.
                    var floor = await ReadVerifiedCurrentProtectedFloorBaseAsync(connection,
                        transaction, businessId, nodeId, orderId, exact, exactDiscounts,
                        cancellationToken).ConfigureAwait(false);
                    if (floor is { } protectedFloor)
                    {
                        signedBase = protectedFloor.State;
                        scope = protectedFloor.Scope;
                    }
                    // The retained binding, when present, is passed as the expected canonical id
                    // for the head lookup.
                    var cloudHead = await ReadVerifiedExactCloudCanonicalOrderHeadAsync(connection,
                        transaction, businessId, nodeId, orderId, exact,
                        retainedBindings.TryGetValue(orderId, out var boundId) ? boundId : null,
                        cancellationToken).ConfigureAwait(false);
                    if (cloudHead is not null)
                    {
                        canonicalOrderId = cloudHead.Head.CanonicalOrderId;
                        // A scope found with the protected floor base wins; the head's scope fills
                        // in only when none was found.
                        scope ??= cloudHead.Scope;
                        // The floor base, which may be absent, and the head's state are reconciled
                        // into one current signed base.
                        signedBase = SelectCurrentSignedBase(signedBase, cloudHead.Head.State);
                        headCapturedAt[orderId] = cloudHead.Head.CapturedAtUtc;
                        terminalMetadata[orderId] = cloudHead.Head.CanonicalTerminalMetadata;
                    }
                    // This skip happens after the head's capture time and terminal metadata may
                    // already have been recorded for the order.
                    if (signedBase is null)
                        continue;
                    cloudOriginIds.Add(orderId);
                }
                // Falls back to the retained binding only when neither the create result nor the
                // cloud head supplied an id.
                canonicalOrderId ??= retainedBindings.TryGetValue(orderId, out var retainedId)
                    ? retainedId
                    : null;
                // The local-create path never sets a signed base, so its floor is 0 and every
                // chain entry with a positive resulting version is readable.
                var signedVersion = signedBase?.Order.Version ?? 0L;
                // Example: a signed base at version 12 with chain entries resulting in 11, 12, 13
                // and 14 leaves only 13 and 14 readable; discounts resulting in 12 and 13 keep
                // only 13.
                var readable = exact.Where(entry => entry.ResultingAggregateVersion > signedVersion)
                    .ToArray();
                var readableDiscounts = exactDiscounts
                    .Where(entry => entry.Payload.ResultingOrderVersion > signedVersion)
                    .ToArray();
                // Provenance of the acknowledged prefix is recorded only for orders with a signed
                // base, measured at the signed version.
                var retainedProvenance = signedBase is null
                    ? null
                    : CreateRetainedAcknowledgedPrefixProvenance(exact, exactDiscounts, signedVersion);
                // Reversal evidence is read against both the whole chain and its readable suffix;
                // its keys are merged into one map below, where a later order overwrites an
                // earlier entry with the same key.
                var evidence = await ReadPaymentReversalItemAllocationEvidenceAsync(connection,
                    transaction, businessId, nodeId, orderId, exact, readable, cancellationToken)
                    .ConfigureAwait(false);
                var inclusions = CreateReceiptInclusions(orderId, exact, exactDiscounts);
                var workflow = await ReadRetainedWorkflowEvidenceAsync(connection, transaction,
                    businessId, nodeId, orderId, exact, cancellationToken).ConfigureAwait(false);
                var customerBase = await ReadExactProtectedLocalOrderCustomerBaseAsync(connection,
                    transaction, businessId, nodeId, orderId, exact, cancellationToken, contactCache)
                    .ConfigureAwait(false);
                // The target is the highest version the order reaches: with the example above,
                // max(12, 13, 14, 13) = 14, while an order with no signed base and no readable
                // entries stays at 0.
                var targetVersion = new[] { signedVersion }
                    .Concat(readable.Select(static entry => entry.ResultingAggregateVersion))
                    .Concat(readableDiscounts.Select(static entry => entry.Payload.ResultingOrderVersion))
                    .Max();
                aggregateEntries.AddRange(readable);
                discountEntries.AddRange(readableDiscounts);
                if (canonicalOrderId is { } resolvedId)
                    canonicalOrderIds[orderId] = resolvedId;
                if (signedBase is not null)
                    signedBases[orderId] = signedBase;
                if (retainedProvenance is not null)
                    retainedProvenances[orderId] = retainedProvenance;
                foreach (var pair in evidence)
                    reversalEvidence[pair.Key] = pair.Value;
                receiptInclusions[orderId] = inclusions;
                if (customerBase is not null)
                    customerBases[orderId] = customerBase;
                // Prefix maps keep the full chain and discount list, while the entry lists above
                // hold only the readable suffix.
                prefixEntries[orderId] = exact.ToImmutableArray();
                discountPrefixEntries[orderId] = exactDiscounts.ToImmutableArray();
                if (!workflow.IsDefaultOrEmpty)
                    workflowEvidence[orderId] = workflow;
                // AllowsUnmappedCanonicalOrderId is true exactly for chains without a local create
                // head.
                candidates.Add(new CurrentLocalOrderCandidate(
                    orderId,
                    readable,
                    readableDiscounts,
                    exactDiscounts,
                    signedBase!,
                    customerBase!,
                    scope!,
                    canonicalOrderId,
                    retainedProvenance!,
                    evidence,
                    inclusions,
                    targetVersion,
                    AllowsUnmappedCanonicalOrderId: !HasLocalOrderCreateHead(exact),
                    exact.ToImmutableArray(),
                    workflow));
            }
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled request still rolls back
            // the transaction before the original exception is rethrown.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        timing.Mark("orders");
        // Discount sources are read after commit and receive only the candidates, not the
        // connection, so they fall outside the transaction above.
        var discountSources = await ReadLocalDiscountSourcesAsync(businessId, nodeId, candidates,
            cancellationToken).ConfigureAwait(false);
        timing.Mark("discount-sources");
        _ = verifiedPrincipalCacheScope;
        return new HybridEdgeCurrentLocalOrderOverlayReadV1(
            new HybridEdgeOfflineReadOverlaySetV1(aggregateEntries, discountEntries, canonicalOrderIds),
            signedBases,
            retainedProvenances,
            reversalEvidence,
            receiptInclusions,
            cloudOriginIds,
            discountSources,
            customerBases,
            prefixEntries,
            workflowEvidence,
            headCapturedAt,
            terminalMetadata,
            discountPrefixEntries);
    }

    /// <summary>The members of a canonical delivery result, in canonical (ordinal) order.</summary>
    private static readonly string[] DeliveryCanonicalResultProperties =
        ["orderId", "orderSyncId", "status", "version"];

    /// <summary>
    /// A signed omission root for the entry's own payment or refund proves the mixed prefix when
    /// it sits at exactly the version the entry was built on. Null when no such root applies, so
    /// the type-specific proofs decide.
    /// </summary>
    private async Task<bool?> HasExactMixedFloorFinancialProofAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        HybridEdgeAggregateOverlayEntryV2 entry,
        CancellationToken cancellationToken)
    {
        // Returns null rather than false when no signed root can apply, leaving the decision to
        // the type-specific proofs; false means a root exists but names another order or another
        // version.
        if (_cacheStore is null || _bundleVerifier is null ||
            !CanSupplyFloorOmissionFinancialRoot(entry))
        {
            return null;
        }
        var command = await _store.ReadExactReceiptPrintProtectedCommandInTransactionAsync(
            connection, transaction, entry, cancellationToken).ConfigureAwait(false);
        var root = await TryReadFloorOmissionFinancialSignedRootAsync(connection, transaction,
            businessId, nodeId, entry, command, _cacheStore, _bundleVerifier, cancellationToken)
            .ConfigureAwait(false);
        if (root is null)
            return null;
        // Example: an entry moving the order from version 7 to 8 is proven by a root for the same
        // order at version 7; a root at version 8, or one for another order, gives false.
        return string.Equals(root.Order.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
            && root.Order.Version == entry.PreviousAggregateVersion;
    }

    /// <summary>A local row the customer floor base already folded in.</summary>
    private static bool IsAlreadyIncludedInCustomerFloorBase(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCurrentOrderCustomerFinancialStateV1 customer) =>
        entry.ResultingAggregateVersion <= customer.AggregateVersion;
}
