/*
 * Builds verified per-order "current state" bases for point-of-sale orders from a cached, signed
 * floor bundle. The bundle is keyed by business, user scope, role version and device. The main
 * reader loads the cached artifact, verifies its signature envelope, decodes and validates the
 * floor payload, and maps each requested open order into a HybridEdgeCurrentOrderStateV1. It is
 * all-or-nothing: any missing dependency, failed check, mapping error or listed exception yields
 * an empty ordinal dictionary, never a partial one. Static helpers locate exactly one matching
 * open order in a V2 or V3 floor payload before deriving customer-financial or item-return facts.
 */
using System;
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
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns states keyed by order sync id with ordinal comparison; requested ids that are absent
    /// from the floor are simply missing from the result.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, HybridEdgeCurrentOrderStateV1>>
        ReadCurrentVerifiedFloorBasesAsync(
            int businessId,
            CurrentFloorScope scope,
            IEnumerable<string> orderStableSyncIds,
            CancellationToken cancellationToken)
    {
        // Disposed when the method exits; records "load" and "verify" phase marks along the way.
        using var timing = new HybridEdgeLocalOperationTiming("orders.current-floor");
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(orderStableSyncIds);
        // Without a cache store or a verifier nothing can be read, so callers get an empty ordinal
        // dictionary instead of null.
        if (_cacheStore is null || _bundleVerifier is null)
        {
            return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                .WithComparers(StringComparer.Ordinal);
        }

        // Repeated ids collapse into one set entry, and the set gives constant-time membership
        // checks in the loop below.
        var requestedOrderIds = orderStableSyncIds.Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);
        // An empty request returns before touching the cache or doing any cryptographic work.
        if (requestedOrderIds.Count == 0)
        {
            return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                .WithComparers(StringComparer.Ordinal);
        }
        try
        {
            // The cache key combines bundle kind "pos-floor-v2", business id, a null slot, user
            // scope hash, role version and device id.
            var artifact = await _cacheStore.TryGetForCanonicalReconciliationAsync(
                new LocalNodeEdgeBundleCacheKey(
                    "pos-floor-v2", businessId, null, scope.UserScopeSha256,
                    scope.RoleVersion, scope.DeviceId),
                cancellationToken).ConfigureAwait(false);
            timing.Mark("load");
            if (artifact is null) return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                .WithComparers(StringComparer.Ordinal);
            // The verification context repeats the key's identity fields except the device id,
            // together with the fixed time spans and flags the verifier requires.
            var verified = _bundleVerifier.Verify(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-floor-v2", businessId, null, scope.UserScopeSha256, scope.RoleVersion,
                    TimeSpan.FromSeconds(60), TimeSpan.FromHours(24), null, false));
            timing.Mark("verify");
            // A failed verification, or a valid result without an envelope, is treated the same as
            // a missing bundle.
            if (!verified.IsValid || verified.Envelope is null)
                return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                    .WithComparers(StringComparer.Ordinal);
            // Starts as an empty array so the finally block can zero it even if decoding throws
            // before assignment.
            var payloadBytes = Array.Empty<byte>();
            try
            {
                payloadBytes = verified.Envelope.DecodeCanonicalPayloadUtf8();
                // Parsing checks the payload against the same business, scope hash and role
                // version used for the cache key.
                var floor = PosFloorPayloadV2Validator.ParseAndValidate(
                    payloadBytes, businessId, scope.UserScopeSha256, scope.RoleVersion);
                // Open orders are usable only when the order-details section is marked Available
                // and actually carries data.
                if (floor.OrderDetails.State != PosBundleSectionStateV1.Available ||
                    floor.OrderDetails.Data is null)
                    return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                        .WithComparers(StringComparer.Ordinal);
                var builder = new Dictionary<string, HybridEdgeCurrentOrderStateV1>(
                    StringComparer.Ordinal);
                foreach (var order in floor.OrderDetails.Data.OpenOrders)
                {
                    // Orders that were not requested are skipped without being mapped, so their
                    // mapping errors cannot empty the result.
                    if (!requestedOrderIds.Contains(order.SyncId)) continue;
                    PosOpenOrderSnapshot snapshot;
                    try
                    {
                        snapshot = PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(
                            order, verified.Envelope.PayloadSha256);
                    }
                    catch (PosFloorOpenOrderSnapshotMappingException)
                    {
                        // One requested order that fails to map discards every other order too,
                        // keeping the result consistent.
                        return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                            .WithComparers(StringComparer.Ordinal);
                    }
                    // Cross-checks the mapped snapshot against the signed source order; a
                    // different sync id or version invalidates the whole read.
                    if (!string.Equals(snapshot.OrderStableSyncId, order.SyncId, StringComparison.Ordinal) ||
                        snapshot.Version != order.Version)
                        return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                            .WithComparers(StringComparer.Ordinal);
                    // Null when the floor's customer-contacts section is unavailable; the state is
                    // still built without it.
                    var customerFinancial = TryCreateVerifiedCurrentOrderCustomerFinancialBase(
                        snapshot, order, floor.CustomerContacts);
                    // Floor-derived bases are marked not locally created and without a local
                    // overlay. IsCourierCollection is true only for "Delivery" orders with a
                    // positive amount due: a delivery owing 12.50 gives true, one owing 0 gives
                    // false. Only delivery orders get a courier fact.
                    var baseState = new HybridEdgeCurrentOrderStateV1(
                        Order: snapshot,
                        RevenueCenterStableSyncId: null,
                        HasCustomerOrOpenAccountLedgerHistory: false,
                        IsCourierCollection: string.Equals(
                            snapshot.OrderType, "Delivery", StringComparison.Ordinal)
                            && snapshot.AmountDue > 0m,
                        HasUnsupportedPaymentHistory: snapshot.HasRefundHistory,
                        IsLocallyCreated: false,
                        HasActiveLocalOverlay: false,
                        CanonicalNotes: order.Notes,
                        HasCanonicalNotes: true,
                        CustomerFinancialBase: customerFinancial,
                        ItemReturns: HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(
                            snapshot, order),
                        HasQualifiedItemReturnCollection: false,
                        HasItemReturnCollectionDisqualifier: false,
                        OperationalPredecessor: null,
                        OperationalPredecessorAmbiguityVersion: null,
                        DeliveryState: null,
                        CanonicalDeliverySnapshotSha256: order.DeliverySnapshotSha256,
                        CanonicalDeliverySnapshotVersion: order.Version,
                        CancellationTombstones: default(ImmutableArray<PosOpenOrderItemSnapshot>),
                        CanonicalDeliveryCourier: string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal)
                            ? HybridEdgeDeliveryCourierFactV1.FromFloor(floor, order) : null,
                        CloudDeliveryFacts: null);
                    // A sync id that appears twice among the floor's open orders makes the payload
                    // ambiguous, so the whole result is dropped.
                    if (!builder.TryAdd(order.SyncId, baseState))
                        return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                            .WithComparers(StringComparer.Ordinal);
                }
                // Copies into an immutable dictionary that keeps ordinal key comparison, matching
                // the empty results returned elsewhere.
                return builder.ToImmutableDictionary(StringComparer.Ordinal);
            }
            finally { CryptographicOperations.ZeroMemory(payloadBytes); }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException
            or JsonException or IOException or CryptographicException
            or SqliteException or ObjectDisposedException)
        {
            // Only these exception types from storage, verification, decoding and parsing become
            // an empty result; any other exception propagates to the caller.
            return ImmutableDictionary<string, HybridEdgeCurrentOrderStateV1>.Empty
                .WithComparers(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Returns null when contacts are unavailable; otherwise delegates to the kernel evaluator with
    /// the snapshot, its signed source order and the contacts data.
    /// </summary>
    private static HybridEdgeCurrentOrderCustomerFinancialStateV1?
        TryCreateVerifiedCurrentOrderCustomerFinancialBase(
            PosOpenOrderSnapshot snapshot,
            PosFloorOpenOrderV2 source,
            PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(customerContacts);
        // The property pattern both checks for non-null data and binds it to contacts for the
        // delegate call.
        if (customerContacts.State != PosBundleSectionStateV1.Available ||
            customerContacts.Data is not { } contacts)
        {
            return null;
        }

        return HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
            .CreateVerifiedSignedOrderCustomerFinancialBase(snapshot, source, contacts);
    }

    /// <summary>
    /// Finds the V2 floor's source order for the snapshot, then derives item returns from it; it
    /// returns null rather than throwing when no single matching order exists.
    /// </summary>
    private static HybridEdgeCurrentOrderItemReturnsV1?
        TryCreateVerifiedCurrentOrderItemReturns(
            PosOpenOrderSnapshot snapshot,
            PosFloorPayloadV2 floor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(floor);
        if (floor.OrderDetails is not
            {
                State: PosBundleSectionStateV1.Available,
                Data: { } orderDetails
            })
        {
            return null;
        }

        // Take(2) stops after a second match, which is enough to tell "exactly one" from
        // "duplicate" without scanning further.
        var exactOrders = orderDetails.OpenOrders
            .Where(order => string.Equals(
                order.SyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Zero matches, two matches, or a version differing from the snapshot (for example 7
        // against 8) all yield null.
        if (exactOrders.Length != 1 || exactOrders[0].Version != snapshot.Version) return null;

        return HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(
            snapshot, exactOrders[0]);
    }

    /// <summary>
    /// Same lookup and null-on-mismatch behaviour as the V2 overload, applied to a V3 floor
    /// payload.
    /// </summary>
    private static HybridEdgeCurrentOrderItemReturnsV1?
        TryCreateVerifiedCurrentOrderItemReturns(
            PosOpenOrderSnapshot snapshot,
            PosFloorPayloadV3 floor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(floor);
        if (floor.OrderDetails is not
            {
                State: PosBundleSectionStateV1.Available,
                Data: { } orderDetails
            })
        {
            return null;
        }

        var exactOrders = orderDetails.OpenOrders
            .Where(order => string.Equals(
                order.SyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (exactOrders.Length != 1 || exactOrders[0].Version != snapshot.Version) return null;

        return HybridEdgeCurrentOrderItemReturnsV1.TryCreateVerifiedFloor(
            snapshot, exactOrders[0]);
    }

    /// <summary>
    /// Shares the V2 lookup rules with the item-return helper, but a missing, duplicated or
    /// version-mismatched order throws instead of returning null.
    /// </summary>
    private static HybridEdgeCurrentOrderCustomerFinancialStateV1?
        TryCreateVerifiedCurrentOrderCustomerFinancialBase(
            PosOpenOrderSnapshot snapshot,
            PosFloorPayloadV2 floor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(floor);
        if (floor.OrderDetails is not
            {
                State: PosBundleSectionStateV1.Available,
                Data: { } orderDetails
            })
        {
            return null;
        }

        var exactOrders = orderDetails.OpenOrders
            .Where(order => string.Equals(
                order.SyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Unlike the item-return overloads, a mismatch here is an error; null is returned only
        // when the order-details section is unavailable.
        if (exactOrders.Length != 1 || exactOrders[0].Version != snapshot.Version)
        {
            throw InvalidCurrentLocalOverlay();
        }

        // The three-argument overload may still return null if the customer-contacts section is
        // unavailable.
        return TryCreateVerifiedCurrentOrderCustomerFinancialBase(
            snapshot, exactOrders[0], floor.CustomerContacts);
    }

    /// <summary>
    /// Same as the V2 overload above, but over a V3 floor payload, with the same throw-on-mismatch
    /// rule.
    /// </summary>
    private static HybridEdgeCurrentOrderCustomerFinancialStateV1?
        TryCreateVerifiedCurrentOrderCustomerFinancialBase(
            PosOpenOrderSnapshot snapshot,
            PosFloorPayloadV3 floor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(floor);
        if (floor.OrderDetails is not
            {
                State: PosBundleSectionStateV1.Available,
                Data: { } orderDetails
            })
        {
            return null;
        }

        var exactOrders = orderDetails.OpenOrders
            .Where(order => string.Equals(
                order.SyncId, snapshot.OrderStableSyncId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (exactOrders.Length != 1 || exactOrders[0].Version != snapshot.Version)
        {
            throw InvalidCurrentLocalOverlay();
        }

        return TryCreateVerifiedCurrentOrderCustomerFinancialBase(
            snapshot, exactOrders[0], floor.CustomerContacts);
    }
}
