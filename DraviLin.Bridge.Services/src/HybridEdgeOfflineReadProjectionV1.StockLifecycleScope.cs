/*
 * Projects refund overlays onto the cached payment read bodies, records the aggregate versions
 * found in the source read bodies, and checks and indexes the stock lifecycle scope and the
 * evidence chains it covers. A refund rewrites each source payment in the active-order and
 * payment-state arrays, appends a history row to both, and then resets their count headers.
 * Version registration copies order, table, customer and workflow item versions into immutable
 * maps held in _state, and rejects any id seen with two different versions. The stock part builds
 * per-head coverage of lifecycle evidence by walking each endpoint back through its predecessors,
 * and FollowsCoveredStockSource reads that coverage.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Handles each tender allocation of the refund in turn, so a refund split over several
    /// payments updates each source payment separately.
    /// </summary>
    private void ProjectRefundedPayments(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        // Both bodies must be present as arrays; the active list is the required base, while the
        // payment-state copy of a payment may be absent.
        var active = RequireArrayBody(ActiveOrderPaymentsKey);
        var state = RequireArrayBody(PaymentStateKey);
        foreach (var allocation in overlay.TenderAllocations)
        {
            // A refund whose source payment is not in the active list cannot be projected, so it
            // is reported as a base mismatch.
            var activePayment = FindRefundSourcePayment(
                active,
                allocation.PaymentSourceOperationId)
                ?? throw BaseMismatch("base-missing");
            ApplyRefundedSourcePayment(activePayment, entry, overlay, allocation);
            var statePayment = FindRefundSourcePayment(state, allocation.PaymentSourceOperationId);
            if (statePayment is not null)
                ApplyRefundedSourcePayment(statePayment, entry, overlay, allocation);
            ProjectRefundHistoryPayment(
                active,
                entry,
                activePayment,
                overlay.OrderStableSyncId,
                overlay.ResultingVersion,
                overlay.OccurredAtUtc,
                allocation.PaymentSourceOperationId,
                allocation.PaymentTypeStableSyncId,
                allocation.CurrencyCode,
                allocation.AffectsCashDrawer,
                allocation.AllocationAmount);
            // When the payment-state array lacks the source payment, the active payment is the
            // template for the state history row.
            ProjectRefundHistoryPayment(
                state,
                entry,
                statePayment ?? activePayment,
                overlay.OrderStableSyncId,
                overlay.ResultingVersion,
                overlay.OccurredAtUtc,
                allocation.PaymentSourceOperationId,
                allocation.PaymentTypeStableSyncId,
                allocation.CurrencyCode,
                allocation.AffectsCashDrawer,
                allocation.AllocationAmount);
        }

        // Runs after the history rows are appended, so each header counts the new refund rows too.
        SetExactPaymentCountHeader(ActiveOrderPaymentsKey, active.Count);
        SetExactPaymentCountHeader(PaymentStateKey, state.Count);
    }

    private void ApplyRefundedSourcePayment(
        JsonObject payment,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderRefundOverlayV2 overlay,
        DraviLin.PosKernel.PosOrderRefundOperationalTender allocation)
    {
        // The status uses a half-cent tolerance: captured 10.00 with 3.00 already returned and
        // 7.00 allocated gives 10.00, which becomes Refunded; allocating 5.00 instead gives 8.00,
        // stays Completed and leaves a remaining capacity of 2.00.
        var returned =
            allocation.AlreadyReturnedAmount + allocation.AllocationAmount;
        payment["orderVersion"] = overlay.ResultingVersion;
        payment["status"] = returned + 0.005m >= allocation.CapturedAmount
            ? "Refunded"
            : "Completed";
        // Checked arithmetic makes an overflowing revision throw rather than wrap.
        payment["expectedPaymentRevision"] = checked(
            allocation.ExpectedPaymentRevision + 1);
        payment["refundedAmount"] = returned;
        // Clamped at zero so an over-refund never reports a negative capacity.
        payment["remainingReturnCapacity"] = Math.Max(
            0m,
            allocation.CapturedAmount - returned);
        payment["refundOperationId"] = overlay.OperationId;
        payment["refundReceiptId"] = allocation.OriginalPaymentReceiptId;
        payment["localOperational"] = BuildLocalOperationalBinding(entry);
    }

    /// <summary>
    /// Returns the single payment whose identity matches, or null when none does; non-object
    /// elements are skipped.
    /// </summary>
    private static JsonObject? FindRefundSourcePayment(
        JsonArray payments,
        string sourceOperationId)
    {
        JsonObject? result = null;
        foreach (var payment in payments.OfType<JsonObject>())
        {
            // The stable identity wins, and sourceOperationId is the fallback for payments that
            // lack it.
            var source = StringValue(payment, "paymentSourceStableIdentity")
                ?? StringValue(payment, "sourceOperationId");
            if (source != sourceOperationId)
                continue;
            // Two payments with the same source make the refund target ambiguous, so the overlay
            // is rejected.
            if (result is not null)
                throw InvalidOverlay();
            result = payment;
        }

        return result;
    }

    /// <summary>
    /// Picks one registrar by bundle type; any other bundle type registers no versions.
    /// </summary>
    private void RegisterSourceVersions()
    {
        if (_bundleType == FloorBundle) { RegisterFloorVersions(); return; }
        if (_bundleType == CashBundle) { RegisterCashVersions(); return; }
        if (_bundleType == PaymentStateBundle) { RegisterPaymentVersions(); return; }
        if (_bundleType == StockBundle) { RegisterInventoryVersions(); return; }
        if (_bundleType == "pos-customer-read-v1") RegisterCustomerVersions();
    }

    private void RegisterCustomerVersions()
    {
        var list = TryObjectBody(CustomerListKey);
        // List entries without a valid syncId or a positive revision are skipped rather than
        // rejected.
        if (list?["customers"] is JsonArray values)
            foreach (var value in values)
                if (value is JsonObject item && TryGuid(item, "syncId", out var id) &&
                    TryPositiveInt64(item, "hybridEdgeRevision", out var revision))
                    RegisterVersion("customer", id, revision);
        // Customer detail responses count as well, but transaction sub-queries under the same
        // prefix are excluded; a customer found in both the list and a detail must carry the same
        // revision, or RegisterVersion throws.
        foreach (var response in Responses.Values)
            if (response.RequestKey.StartsWith(CustomerDetailKeyPrefix, StringComparison.Ordinal) &&
                !response.RequestKey.Contains("/transactions?", StringComparison.Ordinal) &&
                response.Body is JsonObject item && TryGuid(item, "syncId", out var id) &&
                TryPositiveInt64(item, "hybridEdgeRevision", out var revision))
                RegisterVersion("customer", id, revision);
    }

    private void RegisterFloorVersions()
    {
        var board = TryObjectBody(TableBoardKey);
        if (board is not null)
        {
            // Orders on the board are strict: each must be an object with a syncId and a positive
            // version, while its items are optional.
            foreach (var value in RequireArray(board, "orders"))
            {
                var order = RequireObject(value);
                RegisterVersion(
                    "order",
                    RequireGuid(order, "syncId"),
                    RequirePositiveInt64(order, "version"));
                if (order["items"] is JsonArray children)
                    foreach (var child in children)
                        RegisterWorkflowItemVersion(RequireObject(child));
            }

            // Tables are lenient: one without a syncId or a positive occupancy version is skipped.
            foreach (var value in RequireArray(board, "tables"))
            {
                var table = RequireObject(value);
                if (!TryGuid(table, "syncId", out var id) ||
                    !TryPositiveInt64(table, "occupancyVersion", out var version))
                    continue;
                RegisterVersion("table", id, version);
            }
        }

        // Kitchen and delivery screens run even when the table board is absent.
        RegisterWorkflowVersions(KitchenKey, TryArrayBody(KitchenKey));
        RegisterWorkflowVersions(DeliveryKey, TryArrayBody(DeliveryKey));
    }

    private void RegisterWorkflowVersions(string requestKey, JsonArray? items)
    {
        if (items is null)
            return;
        foreach (var value in items)
        {
            var item = RequireObject(value);
            // Screen items without an order id and version are skipped entirely.
            if (!TryGuid(item, "orderSyncId", out var orderId) ||
                !TryPositiveInt64(item, "orderVersion", out var orderVersion))
                continue;
            RegisterVersion("order", orderId, orderVersion);
            if (TryGuid(item, "syncId", out var itemId) &&
                TryPositiveInt64(item, "version", out var itemVersion))
            {
                // The item version is registered first, so a version clash with the board is
                // reported before any template clash.
                RegisterWorkflowItemVersion(item);
                // Each workflow item may be templated only once across all screens, so the same
                // item on both the kitchen and the delivery screen is rejected.
                if (WorkflowItemTemplates.ContainsKey(itemId) ||
                    WorkflowItemScreens.ContainsKey(itemId))
                    throw InvalidOverlay();
                // _state is replaced with a new record rather than mutated, and the template is a
                // deep clone, so later edits to the response body do not reach it.
                _state = _state with
                {
                    WorkflowItemTemplates = WorkflowItemTemplates.Add(
                        itemId,
                        item.DeepClone() as JsonObject
                        ?? throw InvalidOverlay()),
                    WorkflowItemScreens = WorkflowItemScreens.Add(
                        itemId,
                        requestKey)
                };
            }
        }
    }

    private void RegisterWorkflowItemVersion(JsonObject item)
    {
        if (!TryGuid(item, "syncId", out var id) ||
            !TryPositiveInt64(item, "version", out var version))
            return;
        // Registering the same version again is allowed; only a differing version for the same
        // item throws.
        if ((WorkflowItemVersions.TryGetValue(id, out var existing) &&
             existing != version))
            throw InvalidOverlay();
        _state = _state with
        {
            WorkflowItemVersions =
                WorkflowItemVersions.SetItem(
                    id,
                    version)
        };
    }

    /// <summary>
    /// Same rule per aggregate type and id: a repeat with an equal version is a no-op, a
    /// conflicting one throws.
    /// </summary>
    private void RegisterVersion(string aggregateType, string aggregateId, long version)
    {
        var key = new AggregateKey(aggregateType, aggregateId);
        if (Versions.TryGetValue(key, out var existing) && existing != version)
            throw InvalidOverlay();
        _state = _state with
        {
            Versions = Versions.SetItem(key, version)
        };
    }

    private void ReadStockLifecycleScope()
    {
        if (_bundleType != StockBundle)
            return;
        // SingleOrDefault throws if the key appears more than once, so a duplicated scope response
        // fails instead of one being picked.
        var response = _source.Responses.SingleOrDefault(value =>
            value.RequestKey == "GET /api/v1/inventory/stock-lifecycle-read-scope");
        if (response is null)
            return;
        // Web defaults give camel-case, case-insensitive property matching.
        var scope = JsonSerializer.Deserialize<PosStockLifecycleReadScopeV1>(
            response.Body,
            new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // A scope issued for another node is treated like an invalid one.
        if (scope is null || !scope.IsValid || scope.NodeId != _nodeId)
            throw InvalidOverlay();
        _stockLifecycleReadScope = scope;
        _stockLifecycleReadScopeIds = scope.OrderItemStableSyncIds
            .ToHashSet(StringComparer.Ordinal);
        // The order-lifecycle body must exist, and each row must be an object naming an order item
        // inside the scope; an empty array passes.
        var rows = TryArrayBody(InventoryOrderLifecycleKey);
        if (rows is null || rows.Any(row =>
            row is not JsonObject item ||
            !_stockLifecycleReadScopeIds.Contains(
                RequireGuid(item, "orderItemStableSyncId"))))
            throw InvalidOverlay();
    }

    /// <summary>
    /// Maps each order item id to its row and position; the result is cached, so later calls return
    /// the first index and ignore their argument.
    /// </summary>
    private Dictionary<string, (JsonObject Row, int SourceIndex)> IndexStockLifecycleRows(
        JsonArray rows)
    {
        if (_stockLifecycleRows is not null)
            return _stockLifecycleRows;
        var indexed = new Dictionary<string, (JsonObject Row, int SourceIndex)>(
            StringComparer.Ordinal);
        for (var index = 0; index < rows.Count; index++)
        {
            // A non-object row or a second row for the same order item is rejected.
            if (rows[index] is not JsonObject row ||
                !indexed.TryAdd(
                    RequireGuid(row, "orderItemStableSyncId"),
                    (row, index)))
                throw InvalidOverlay();
        }

        return _stockLifecycleRows = indexed;
    }

    /// <summary>
    /// True only when the highest locally covered resulting version for this source head equals
    /// previousVersion, that is, when the new step directly extends the covered prefix.
    /// </summary>
    private bool FollowsCoveredStockSource(
        StockLifecycleSourceHead head,
        long previousVersion)
    {
        // Built on the first call from the covered entries and reused afterwards.
        _stockCoveredLocalVersions ??=
            _stockCoveredLifecycleEntries.Values
                .GroupBy(value => value.SourceHead)
                .ToDictionary(
                    group => group.Key,
                    group => group.Max(value => value.LocalResultingVersion));
        return _stockCoveredLocalVersions.TryGetValue(head, out var current) &&
               current == previousVersion;
    }

    private ImmutableArray<HybridEdgePosInventoryActiveLifecycleEvidenceV2>
        SnapshotInventoryLifecycleEvidence(
            IReadOnlyList<HybridEdgePosInventoryActiveLifecycleEvidenceV2> values)
    {
        // Only stock bundles may carry lifecycle evidence, and null elements are rejected.
        if ((_bundleType != StockBundle && values.Count != 0) ||
            values.Any(value => value is null))
            throw InvalidOverlay();
        return ImmutableArray.ToImmutableArray(values);
    }

    /// <summary>
    /// Maps each evidence entry that lies on a fully acknowledged chain ending at a current stock
    /// head to that head and the entry's resulting version; any doubt yields no coverage for that
    /// head.
    /// </summary>
    private ImmutableDictionary<LifecycleEvidenceKey, StockLifecyclePrefixCoverage>
        PrepareStockCoveredLifecycleEntries(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        // Any missing input or an inexact read returns an empty map rather than throwing.
        if (_bundleType != StockBundle ||
            _inventoryLifecycleEvidence.IsDefaultOrEmpty ||
            TryArrayBody(InventoryOrderLifecycleKey) is not { } orderRows ||
            !TryReadExactStockLifecycleHeads(orderRows, out var heads) ||
            heads.IsDefaultOrEmpty ||
            !TryReadExactActiveLifecycleEvidence(entries, out var candidates))
            return ImmutableDictionary<LifecycleEvidenceKey, StockLifecyclePrefixCoverage>.Empty;

        var covered =
            ImmutableDictionary.CreateBuilder<LifecycleEvidenceKey, StockLifecyclePrefixCoverage>();
        // Candidates are grouped by order and order item, the same key as a head.
        var byItemAndVersion = candidates
            .GroupBy(candidate => new LifecycleSourceKey(
                candidate.Overlay.OrderStableSyncId,
                candidate.Overlay.OrderItemStableSyncId))
            .ToDictionary(group => group.Key, group => group.ToArray());
        foreach (var head in heads)
        {
            if (!byItemAndVersion.TryGetValue(
                    new LifecycleSourceKey(head.OrderStableSyncId, head.OrderItemStableSyncId),
                    out var sourceCandidates))
                continue;
            var byResult = sourceCandidates
                .GroupBy(candidate => candidate.Overlay.ResultingLifecycleVersion)
                .ToDictionary(group => group.Key, group => group.ToArray());
            // The endpoint must match the head and be either acknowledged or the exact pending
            // head; taking two is enough to detect ambiguity.
            var endpoint = sourceCandidates.Where(candidate =>
                (HasProtectedAppliedAck(candidate) ||
                 HasExactPendingStockHead(candidate, head)) &&
                MatchesStockLifecycleHead(candidate, head))
                .Take(2)
                .ToArray();
            if (endpoint.Length != 1)
            {
                // Fallback used only when no endpoint exists: a single acknowledged
                // ReconcileReservation step from 0 to 1, created with the order or item, while the
                // head is already past 1.
                var reconcile = sourceCandidates.Where(candidate =>
                    HasProtectedAppliedAck(candidate) &&
                    candidate.Entry.CommandType is
                        "order.created" or
                        "order.item-added" &&
                    candidate.Overlay.Action ==
                        "ReconcileReservation" &&
                    candidate.Overlay.PreviousLifecycleVersion == 0 &&
                    candidate.Overlay.ResultingLifecycleVersion == 1 &&
                    head.LifecycleVersion > 1)
                    .Take(2)
                    .ToArray();
                // The reconcile step is covered only if it is also the only candidate that results
                // in version 1; the index into byResult is safe because that reconcile candidate
                // itself results in 1.
                if (endpoint.Length == 0 && reconcile.Length == 1 &&
                    byResult[1].Length == 1)
                    covered.Add(
                        LifecycleEvidenceKey.From(reconcile[0].Entry),
                        new StockLifecyclePrefixCoverage(
                            head,
                            reconcile[0].Overlay.ResultingLifecycleVersion));
                continue;
            }

            var chain = new List<LifecycleEvidenceCandidate> { endpoint[0] };
            var coveredKeys = new HashSet<LifecycleEvidenceKey>
            {
                LifecycleEvidenceKey.From(endpoint[0].Entry)
            };
            // Walks back by previous version: with an endpoint going from 2 to 3, it next looks
            // for the single candidate ending at 2, then for the one ending at 1, and stops at 0
            // or at the first version that no candidate reaches.
            var expected = endpoint[0].Overlay.PreviousLifecycleVersion;
            var closed = true;
            while (expected > 0 &&
                   byResult.TryGetValue(expected, out var previous))
            {
                // A fork, an unacknowledged predecessor or an entry seen before (a loop) leaves
                // the chain open.
                if (previous.Length != 1 ||
                    !HasProtectedAppliedAck(previous[0]) ||
                    !coveredKeys.Add(LifecycleEvidenceKey.From(previous[0].Entry)))
                {
                    closed = false;
                    break;
                }
                chain.Add(previous[0]);
                expected = previous[0].Overlay.PreviousLifecycleVersion;
            }

            // Any candidate at or below the endpoint's version that is not on the chain means the
            // prefix is not exact, so this head gets no coverage; candidates above the endpoint
            // are allowed.
            if (!closed || sourceCandidates.Any(candidate =>
                    candidate.Overlay.ResultingLifecycleVersion <=
                    endpoint[0].Overlay.ResultingLifecycleVersion &&
                    !coveredKeys.Contains(
                        LifecycleEvidenceKey.From(candidate.Entry))))
                continue;
            // If an entry is already covered through another head, the whole result is dropped and
            // an empty map is returned.
            foreach (var candidate in chain)
                if (!covered.TryAdd(
                        LifecycleEvidenceKey.From(candidate.Entry),
                        new StockLifecyclePrefixCoverage(
                            head,
                            candidate.Overlay.ResultingLifecycleVersion)))
                    return ImmutableDictionary<
                        LifecycleEvidenceKey,
                        StockLifecyclePrefixCoverage>.Empty;
        }
        return covered.ToImmutable();
    }
}
