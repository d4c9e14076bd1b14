/*
 * Describes the reads of locally held order overlays for a business and node. Only
 * ReadActiveOrderChainsAsync must be implemented; every other member has a default body. Most
 * overlay-set reads reach ReadActiveOverlaySetAsync, either directly or through a chain of
 * overloads, and that method wraps the active order chains with an empty discount list and null
 * for its eight remaining fields. Current-order reads chain from the scoped exact read down to the
 * unscoped ReadCurrentLocalOrderOverlaySetAsync, which builds on that same overlay set. Lookups
 * default to null and list reads to empty arrays, so an implementation that overrides nothing
 * exposes only its active order chains.
 */
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Default interface members let an implementation override just the reads it supports. A call made
/// through the interface to a member that is not overridden runs the fallback body shown here.
/// </summary>
internal interface IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// This is the only member without a body. Every default overlay-set read and current-order
    /// read ends up calling it, so its entries become the order list of those results.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeAggregateOverlayEntryV2>> ReadActiveOrderChainsAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns null by default whatever the version. Callers must treat null as "no create facts
    /// available" rather than as an error.
    /// </summary>
    Task<HybridEdgeLocalOrderCreateFactsV1?> ReadLocalOrderCreateFactsAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long version,
        CancellationToken cancellationToken) => Task.FromResult<HybridEdgeLocalOrderCreateFactsV1?>(null);

    /// <summary>
    /// Returns the shared Empty instance by default and ignores orderSignedVersions, so no table
    /// move is ever reported unless an implementation overrides this.
    /// </summary>
    Task<HybridEdgeTableMoveHistoryReadV1> ReadCanonicalizedTableMoveHistoryAsync(
        int businessId,
        string nodeId,
        IReadOnlyDictionary<string, long> orderSignedVersions,
        CancellationToken cancellationToken) => Task.FromResult(
            HybridEdgeTableMoveHistoryReadV1.Empty);

    /// <summary>
    /// The default reports no order as transferred to a customer account, whichever ids are passed
    /// in.
    /// </summary>
    Task<IReadOnlyCollection<string>> ReadCustomerAccountTransferredOrderIdsAsync(
        int businessId,
        string nodeId,
        IReadOnlyCollection<string> orderStableSyncIds,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyCollection<string>>(
            Array.Empty<string>());

    /// <summary>
    /// Without base versions, the cash read is the plain active overlay set with none of the
    /// optional flags set.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadCashOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken) => ReadActiveOverlaySetAsync(
            businessId,
            nodeId,
            cancellationToken);

    /// <summary>
    /// Drops cashReadBaseVersions and forwards to the three-argument overload. An implementation
    /// that overrides only that overload therefore also serves this call.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadCashOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> cashReadBaseVersions,
        CancellationToken cancellationToken) =>
        ReadCashOverlaySetAsync(businessId, nodeId, cancellationToken);

    /// <summary>
    /// By default baseVersions and capturedAtUtc are ignored. The result is the same active overlay
    /// set that the cash read returns.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadPaymentOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> baseVersions,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken) => ReadActiveOverlaySetAsync(
            businessId,
            nodeId,
            cancellationToken);

    /// <summary>
    /// Sets includeInventoryLifecycleEvidence to true, but the default ReadActiveOverlaySetAsync
    /// does not use that flag. Unless it is overridden, the stock read therefore returns the same
    /// set as the other defaults.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadStockOverlaySetAsync(
        int businessId,
        string nodeId,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken) => ReadActiveOverlaySetAsync(
            businessId,
            nodeId,
            cancellationToken,
            includeInventoryLifecycleEvidence: true);

    /// <summary>
    /// orderStableSyncId is not forwarded, so the default returns overlays for every active order
    /// on the node rather than for one order. The scope and the customer-bases flag are passed on
    /// but are ignored by the default body.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadOrderWorkflowOverlaySetAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        CancellationToken cancellationToken) => ReadActiveOverlaySetAsync(
            businessId,
            nodeId,
            cancellationToken,
            floorSignedOrderScope: floorSignedOrderScope,
            includeLocalOrderCustomerBases: true);

    /// <summary>
    /// tableReadBaseVersions, tableKnownVersions and settledExclusion are dropped. The call
    /// forwards with the same scope and flag as the order-workflow read, so by default both reads
    /// produce identical sets.
    /// </summary>
    Task<HybridEdgeOfflineReadOverlaySetV1> ReadFloorOverlaySetAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> tableReadBaseVersions,
        HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, long>? tableKnownVersions = null,
        HybridEdgeSettledExclusionV1? settledExclusion = null) => ReadActiveOverlaySetAsync(
            businessId,
            nodeId,
            cancellationToken,
            floorSignedOrderScope: floorSignedOrderScope,
            includeLocalOrderCustomerBases: true);

    /// <summary>
    /// Returns an empty array by default, regardless of the orders or the floor capture time.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeLocalCourierAssignmentV1>> ReadLocalCourierAssignmentsAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<PosOpenOrderSnapshot> orders,
        DateTimeOffset floorCapturedAtUtc,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<HybridEdgeLocalCourierAssignmentV1>>(
            Array.Empty<HybridEdgeLocalCourierAssignmentV1>());

    /// <summary>
    /// Returns an empty array by default, so no order is treated as missing a local note.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeLocalOperationalOrderNoteSnapshot>> ReadMissingLocalOrderNotesAsync(
        int businessId,
        string nodeId,
        IReadOnlyList<PosOpenOrderSnapshot> orders,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<HybridEdgeLocalOperationalOrderNoteSnapshot>>(
            Array.Empty<HybridEdgeLocalOperationalOrderNoteSnapshot>());

    /// <summary>
    /// The default reports no overlay entry as acknowledged without a canonical effect.
    /// </summary>
    Task<IReadOnlyCollection<string>> ReadAcknowledgedWithoutCanonicalEffectAsync(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyCollection<string>>(
            Array.Empty<string>());
    /// <summary>
    /// Mirrors the entry read above for stored discount overlays and likewise returns an empty
    /// array by default.
    /// </summary>
    Task<IReadOnlyCollection<string>> ReadAcknowledgedDiscountsWithoutCanonicalEffectAsync(
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> entries,
        CancellationToken cancellationToken) => Task.FromResult<IReadOnlyCollection<string>>(
            Array.Empty<string>());

    /// <summary>
    /// Every optional parameter is accepted but unused in this default body; only the order chains
    /// feed the result. For example, if ReadActiveOrderChainsAsync yields three entries, the set
    /// holds those three entries, an empty discount array (not null) and null for the eight other
    /// fields.
    /// </summary>
    async Task<HybridEdgeOfflineReadOverlaySetV1> ReadActiveOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken,
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1>? canonicalCustomerReadBaseVersions = null,
        bool includeInventoryLifecycleEvidence = false,
        HybridEdgeFloorSignedOrderScopeV1? floorSignedOrderScope = null,
        bool includeLocalOrderCustomerBases = false)
    {
        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // synchronization context.
        var orders = await ReadActiveOrderChainsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        return new HybridEdgeOfflineReadOverlaySetV1(
            orders,
            Array.Empty<HybridEdgePosOrderDiscountStoredOverlayV2>(),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Returns null by default whatever the canonical id or revision, so no display sidecar is ever
    /// found.
    /// </summary>
    Task<HybridEdgeCurrentOrderDisplaySidecarV1?> ReadCurrentOrderDisplaySidecarAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        int? canonicalOrderId,
        long revision,
        CancellationToken cancellationToken) => Task.FromResult<HybridEdgeCurrentOrderDisplaySidecarV1?>(null);
    /// <summary>
    /// Returns null by default, so no receipt sidecar is found for any revision.
    /// </summary>
    Task<HybridEdgeCurrentOrderReceiptSidecarV1?> ReadCurrentOrderReceiptSidecarAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long revision,
        CancellationToken cancellationToken) => Task.FromResult<HybridEdgeCurrentOrderReceiptSidecarV1?>(null);

    /// <summary>
    /// Forwards to the scoped stable-id overload. By default that overload drops the scope, the
    /// stable-id overload then drops the id, and the chain ends at
    /// ReadCurrentLocalOrderOverlaySetAsync. The default "exact" read therefore returns overlays
    /// for the whole node, not only the requested order.
    /// </summary>
    Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForExactReadAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeOperationalReadPrincipalCacheScopeV1 verifiedPrincipalCacheScope,
        CancellationToken cancellationToken)
        => ReadCurrentLocalOrderOverlaySetForStableIdAsync(businessId, nodeId, orderStableSyncId, verifiedPrincipalCacheScope, cancellationToken);

    /// <summary>
    /// Builds on ReadActiveOverlaySetAsync, so anything that method leaves null or empty stays that
    /// way here.
    /// </summary>
    async Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetAsync(
        int businessId,
        string nodeId,
        CancellationToken cancellationToken)
    {
        var overlaySet = await ReadActiveOverlaySetAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        // The order-state map is empty but uses ordinal key comparison, so any dictionary derived
        // from it with the immutable API compares keys case-sensitively. The eleven remaining
        // fields are null.
        return new HybridEdgeCurrentLocalOrderOverlayReadV1(
            overlaySet,
            ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty.WithComparers(StringComparer.Ordinal),
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// orderStableSyncId is dropped, so by default every stable id yields the same node-wide read.
    /// </summary>
    Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForStableIdAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken) => ReadCurrentLocalOrderOverlaySetAsync(businessId, nodeId, cancellationToken);

    /// <summary>
    /// Production order-create connections must name the same public
    /// immutable short-lived principal cache scope used by operational reads.
    /// The compatibility hook intentionally ignores it; an uncached implementation
    /// must delegate to the full DB reader, never invent a second trust path.
    /// </summary>
    Task<HybridEdgeCurrentLocalOrderOverlayReadV1> ReadCurrentLocalOrderOverlaySetForStableIdAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        HybridEdgeOperationalReadPrincipalCacheScopeV1 verifiedPrincipalCacheScope,
        CancellationToken cancellationToken) => ReadCurrentLocalOrderOverlaySetForStableIdAsync(
            businessId,
            nodeId,
            orderStableSyncId,
            cancellationToken);

    /// <summary>
    /// Exact terminal archive read. Unlike the open-order current-state
    /// overlay, a missing exact durable row is not authorization to invent a
    /// different order and a bare outer body-head watermark is not proof of
    /// which stable_sync_id was queried. Trusted transports may return a
    /// hydration/verification failure instead of throwing.
    /// </summary>
    Task<HybridEdgeExactTerminalOrderOverlayReadV1?> ReadExactCurrentTerminalOrderOverlaySetAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken) => Task.FromResult<HybridEdgeExactTerminalOrderOverlayReadV1?>(null);
    /// <summary>
    /// Returns null by default, so no canonical order id resolves to a terminal stable id.
    /// </summary>
    Task<string?> ReadExactTerminalOrderStableSyncIdByCanonicalIdAsync(
        int businessId,
        string nodeId,
        int canonicalOrderId,
        CancellationToken cancellationToken) => Task.FromResult<string?>(null);

    /// <summary>
    /// Exact training create-source authority. The compatibility default is
    /// fail-closed null because compiled UI canonical assumptions do not make
    /// a body id transport-owned. Trusted transports must not consult current
    /// order-state into this lookup.
    /// </summary>
    Task<int?> ReadVerifiedOrderCreateCanonicalOrderIdAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        CancellationToken cancellationToken) => Task.FromResult<int?>(null);

    /// <summary>
    /// This base overload returns an empty array. The operation-aware and floor-source overloads
    /// below all reach it by default, so they return nothing as well.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>(
            Array.Empty<HybridEdgeRetainedCurrentOperationalOrderV1>());

    /// <summary>
    /// Active shared-floor retention. Transports carrying durable operation-acceptance
    /// may override this to include nonterminal exact operation rows and
    /// post-source terminal order settlements that the source floor has not
    /// yet admitted. Terminal operation settlements, historical source
    /// tombstones, and reactivation after source capture remain excluded.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> canonicalOrderIds,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken)
        => ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            businessId,
            nodeId,
            canonicalOrderIds,
            cancellationToken);

    /// <summary>
    /// Drops sourceCapturedAtUtc and forwards to the operation-aware canonical-id overload. By
    /// default that overload also drops activeOperationIds.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> sourceCanonicalOrderIds,
            DateTimeOffset sourceCapturedAtUtc,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken)
        => ReadRetainedCurrentOperationalOrdersForCanonicalIdsAsync(
            businessId,
            nodeId,
            sourceCanonicalOrderIds,
            activeOperationIds,
            cancellationToken);

    /// <summary>
    /// Drops the minimum versions, the resolver, the selected ids and the unreadable-id set before
    /// forwarding. The default chain never calls resolveCurrentOrderIds and never writes to
    /// unreadableOrderStableSyncIds, so a set passed in comes back unchanged.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeRetainedCurrentOperationalOrderV1>>
        ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            int businessId,
            string nodeId,
            IReadOnlySet<int> sourceCanonicalOrderIds,
            IReadOnlyDictionary<int, long> sourceCanonicalOrderMinimumVersions,
            DateTimeOffset sourceCapturedAtUtc,
            IReadOnlySet<string> activeOperationIds,
            CancellationToken cancellationToken,
            Func<IReadOnlyList<string>, Task<IReadOnlySet<string>>>? resolveCurrentOrderIds = null,
            IReadOnlySet<string>? selectedOrderStableIds = null,
            ISet<string>? unreadableOrderStableSyncIds = null)
        => ReadRetainedCurrentOperationalOrdersForFloorSourceAsync(
            businessId,
            nodeId,
            sourceCanonicalOrderIds,
            sourceCapturedAtUtc,
            activeOperationIds,
            cancellationToken);

    /// <summary>
    /// The transport verifies the candidate's principal/order evidence in its
    /// canonical source first and resolves only exact non-self receipt-print
    /// overlays; it must not treat this as a new trust channel or rebroadcast the
    /// candidate's own print row. Compatibility/test transports may use this
    /// fail-closed default until they expressly implement the private reader.
    /// </summary>
    Task<HybridEdgeTrustedReceiptPrefixOverlayReadV1?> ReadExactReceiptPrintOrderOverlaySetAsync(
        int businessId,
        string nodeId,
        string orderStableSyncId,
        long targetAggregateVersion,
        CancellationToken cancellationToken) => Task.FromResult<HybridEdgeTrustedReceiptPrefixOverlayReadV1?>(null);
}
