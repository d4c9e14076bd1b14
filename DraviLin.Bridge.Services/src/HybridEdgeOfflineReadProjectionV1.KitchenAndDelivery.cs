/*
 * Applies kitchen item-workflow and delivery-lifecycle overlay entries to the offline read
 * projection. It updates the shared `_state` maps and the board, kitchen and delivery JSON bodies.
 * Each apply method first checks that the overlay matches its journal entry. It then skips entries
 * already covered by a durable floor head or marked superseded. Where a strictly newer source
 * board shows that an acknowledged order has gone, it removes that order's projection instead.
 * Otherwise it checks every item line against its tracked base version, and entries whose result
 * is already current must match the board and queues exactly. Only after `AdvanceVersion` accepts
 * the order step are item versions, board lines, queue rows and order workflow state written.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Projects only canonical PosKernel workflow deltas onto a complete frozen V1 snapshot.
/// Stale authority or a noncanonical path fails closed; the method never repairs, guesses, or patches local state.
/// </summary>
internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Validates the whole overlay in one pass over the items before any write, so a bad line
    /// throws without leaving a partly applied order.
    /// </summary>
    private void ApplyKitchen(HybridEdgeAggregateOverlayEntryV2 entry, HybridEdgePosKitchenItemWorkflowOverlayV2 overlay)
    {
        // Any mismatch between the overlay and its journal entry is treated as a malformed overlay
        // (`InvalidOverlay`), not as a base-version conflict.
        if (entry.CommandType != "kitchen.item-workflow" || !MatchesWorkflowEntry(
                entry,
                overlay.OperationId,
                overlay.OrderStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256))
            throw InvalidOverlay();
        // Returning here leaves the projection untouched, because a durable head or a superseding
        // state already reflects this result.
        if (IsWorkflowCoveredByDurableLocalHead(entry) || IsSupersededAcknowledgedState(entry))
            return;
        // When the entry's result is already the current state, the base each line is checked
        // against switches from the previous item version to the resulting one. For example, a
        // line going from item version 3 to 4 must be tracked at 3 when it is pending, and at 4
        // when it is already current.
        var alreadyCanonical = IsCurrentResultingState(entry);
        // This can only be true when the entry is not already current, so a current acknowledged
        // result is verified rather than removed.
        if (IsObsoleteAcknowledgedKitchenOverlay(entry, overlay, alreadyCanonical))
        {
            RemoveSupersededKitchenProjection(entry, overlay);
            return;
        }
        foreach (var line in overlay.Items)
        {
            var lineTracked = WorkflowItemVersions.TryGetValue(line.OrderItemStableSyncId, out var actualLineVersion);
            var expectedLineVersion = alreadyCanonical ? line.ResultingItemVersion : line.PreviousItemVersion;
            // Only these three statuses are accepted, and a line whose result bypasses the
            // preparation workflow is rejected outright.
            var statusAllowed = line.ResultingPreparationStatus is
                "Pending" or
                "ReadyForDelivery" or
                "Delivered";
            if (line.ResultingPreparationWorkflowBypassed || !statusAllowed)
                throw InvalidOverlay();
            // An item that is not tracked counts as moved state, the same as a version mismatch.
            // The message records the durable, tracked and expected versions for diagnosis.
            if (!lineTracked || actualLineVersion != expectedLineVersion)
            {
                var currentOrderTracked = Versions.TryGetValue(
                    new AggregateKey("order", entry.AggregateId),
                    out var actualOrderVersion);
                var relation = "state-moved";
                throw BaseMismatch(
                    relation,
                    $"Kitchen workflow projection state mismatch: " +
                    $"order={entry.AggregateId}; operation={entry.OperationId}; " +
                    $"sequence={entry.LocalSequence}; " +
                    $"durableOrderVersion={_durableLocalCurrentFloorHeads.FirstOrDefault(order => order.OrderStableSyncId == entry.AggregateId)?.Version}; " +
                    $"itemVersionKnown={lineTracked}; " +
                    $"actualItemVersion={actualLineVersion}; " +
                    $"expectedItemVersion={expectedLineVersion}; " +
                    $"previousItemVersion={line.PreviousItemVersion}; " +
                    $"resultingItemVersion={line.ResultingItemVersion}; " +
                    $"alreadyCanonical={alreadyCanonical}; " +
                    $"currentOrderVersionKnown={currentOrderTracked}; " +
                    $"currentOrderVersion={actualOrderVersion}; " +
                    $"bypass={line.ResultingPreparationWorkflowBypassed}; " +
                    $"statusAllowed={statusAllowed}.");
            }
            // A current result must already appear exactly on the board and in the queues. The
            // delivery snapshot hash only takes part for lines that end in `ReadyForDelivery`.
            if (alreadyCanonical &&
                !HasExactCanonicalWorkflowLine(
                    entry.AggregateId,
                    line.OrderItemStableSyncId,
                    line.ResultingItemVersion,
                    line.ResultingPreparationStatus,
                    line.ResultingPreparationWorkflowBypassed,
                    line.ResultingPreparationStatus == "ReadyForDelivery"
                        ? overlay.ResultingDeliverySnapshotSha256
                        : null))
                throw BaseMismatch("acknowledged-state-differs");
        }
        // After all lines pass, the order-level status and delivery flags must match as well, or
        // the current result counts as differing.
        if (alreadyCanonical &&
            !HasExactCanonicalWorkflowOrder(
                entry.AggregateId,
                overlay.ResultingVersion,
                overlay.ResultingStatus,
                overlay.ResultingDeliveryStatus,
                overlay.ResultingDeliveryWorkflowBypassed,
                overlay.ResultingActuallyDelivered))
            throw BaseMismatch("acknowledged-state-differs");
        // When `AdvanceVersion` does not advance the order, none of the item, queue or order
        // writes below happen.
        if (!AdvanceVersion("order", entry.AggregateId, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion, entry.TransportState))
            return;
        foreach (var line in overlay.Items)
        {
            // `_state` is replaced through a record `with` expression, one item version at a time.
            _state = _state with
            {
                WorkflowItemVersions = WorkflowItemVersions.SetItem(line.OrderItemStableSyncId, line.ResultingItemVersion)
            };
            UpdateBoardWorkflowLine(
                entry.AggregateId,
                line.OrderItemStableSyncId,
                line.ResultingItemVersion,
                line.ResultingPreparationStatus,
                line.ResultingPreparationWorkflowBypassed);
            // Pending lines carry the kitchen snapshot hash only when a trusted one is present.
            // `ReadyForDelivery` lines carry the delivery snapshot hash, and `Delivered` lines
            // carry neither.
            ProjectWorkflowLine(
                line.OrderItemStableSyncId,
                line.ResultingItemVersion,
                overlay.ResultingVersion,
                line.ResultingPreparationStatus,
                entry,
                line.ResultingPreparationStatus == "ReadyForDelivery"
                    ? overlay.ResultingDeliverySnapshotSha256
                    : null,
                line.ResultingPreparationStatus == "Pending" &&
                HasTrustedKitchenSnapshot
                    ? TrustedKitchenSnapshotSha256
                    : null);
        }
        // Order-level workflow state is written last, after every item line has been projected.
        UpdateProjectedOrderWorkflowState(
            entry.AggregateId,
            overlay.ResultingVersion,
            overlay.ResultingStatus,
            overlay.ResultingDeliveryStatus,
            overlay.ResultingDeliveryWorkflowBypassed,
            overlay.ResultingActuallyDelivered,
            entry);
    }

    /// <summary>
    /// True only for a floor bundle and an order aggregate, when a durable floor head for the same
    /// order is at or beyond the entry's resulting version. For example, with a head at version 7,
    /// an entry resulting in 6 or 7 is covered and one resulting in 8 is not.
    /// </summary>
    private bool IsWorkflowCoveredByDurableLocalHead(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var requiredVersion = entry.ResultingAggregateVersion;
        return _bundleType == FloorBundle &&
               entry.AggregateType == "order" &&
               _durableLocalCurrentFloorHeads.Any(order =>
                   order.OrderStableSyncId == entry.AggregateId &&
                   order.Version >= requiredVersion);
    }

    /// <summary>
    /// A newer durable server board proves the acknowledged local result was committed and
    /// has since left the operational snapshot. Replaying the old overlay would resurrect
    /// a completed/cancelled order, so it must be omitted rather than rejected as stale.
    /// This never proves that a non-acknowledged head is committed.
    /// </summary>
    private bool IsObsoleteAcknowledgedKitchenOverlay(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosKitchenItemWorkflowOverlayV2 overlay,
        bool alreadyCanonical)
    {
        // These three bodies come from the source responses, so the obsolete check reads the
        // server snapshot and not the projected state.
        var board = TrySourceObjectBody(TableBoardKey);
        var kitchen = TrySourceArrayBody(KitchenKey);
        var delivery = TrySourceArrayBody(DeliveryKey);
        // Every condition must hold. A missing kitchen or delivery body counts as not containing
        // the order, but a missing board body makes the overlay not obsolete.
        return !alreadyCanonical &&
               entry.TransportState == "acked" &&
               board is not null &&
               HasStrictlyNewerBoardSnapshot(board, overlay.OccurredAtUtc) &&
               FindByGuid(RequireArray(board, "orders"), "syncId", entry.AggregateId) is null &&
               (kitchen is null ||
                   !SourceWorkflowContainsOrderOrItem(kitchen, entry.AggregateId, overlay)) &&
               (delivery is null ||
                   !SourceWorkflowContainsOrderOrItem(delivery, entry.AggregateId, overlay));
    }

    /// <summary>
    /// Same test as the kitchen variant, but removal also requires the delivery result to be a
    /// completed, fully delivered order.
    /// </summary>
    private bool IsObsoleteAcknowledgedDeliveryOverlay(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosDeliveryLifecycleOverlayV2 overlay,
        bool alreadyCanonical)
    {
        var board = TrySourceObjectBody(TableBoardKey);
        var kitchen = TrySourceArrayBody(KitchenKey);
        var delivery = TrySourceArrayBody(DeliveryKey);
        return !alreadyCanonical &&
               entry.TransportState == "acked" &&
               IsTerminalCompletedDeliveryResult(overlay) &&
               board is not null &&
               HasStrictlyNewerBoardSnapshot(board, overlay.OccurredAtUtc) &&
               FindByGuid(RequireArray(board, "orders"), "syncId", entry.AggregateId) is null &&
               (kitchen is null ||
                   !SourceWorkflowContainsOrderOrItem(kitchen, entry.AggregateId, overlay)) &&
               (delivery is null ||
                   !SourceWorkflowContainsOrderOrItem(delivery, entry.AggregateId, overlay));
    }

    /// <summary>
    /// Decides whether the resulting order is `Completed`, without delivery bypass, and whether
    /// every transition is a clean `ReadyForDelivery` to `Delivered` step on an active item.
    /// </summary>
    private static bool IsTerminalCompletedDeliveryResult(
        HybridEdgePosDeliveryLifecycleOverlayV2 overlay)
    {
        var order = overlay.ResultingOrder;
        // The status comparison is ordinal and case-sensitive. An overlay with no transitions
        // never counts as terminal.
        if (!string.Equals(
                order.Status,
                "Completed",
                StringComparison.Ordinal) ||
            order.IsDeliveryWorkflowBypassed ||
            overlay.ItemTransitions.IsDefaultOrEmpty)
        {
            return false;
        }

        // `Cancelled` and `Refunded` items are ignored, and every other item counts as active.
        var activeItems = order.Items.Where(item =>
                !string.Equals(
                    item.Status,
                    "Cancelled",
                    StringComparison.Ordinal) &&
                !string.Equals(
                    item.Status,
                    "Refunded",
                    StringComparison.Ordinal))
            .ToArray();
        // Fails when there are no active items, when two transitions name the same item, or when
        // any active item is not `Delivered` without bypass. For example, transitions for items A
        // and A give a distinct count of 1 against a length of 2, so the result is false.
        if (activeItems.Length == 0 ||
            overlay.ItemTransitions
                .Select(transition => transition.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .Count() != overlay.ItemTransitions.Length ||
            !activeItems.All(item =>
                item.PreparationStatus ==
                    "Delivered" &&
                !item.IsPreparationWorkflowBypassed))
        {
            return false;
        }

        // Each transition must point at an active item whose version equals the transition's
        // resulting version. Active items with no transition are accepted, since the previous
        // check already requires them to be delivered.
        return overlay.ItemTransitions.All(transition =>
            activeItems.Any(item =>
                transition.OrderItemStableSyncId == item.OrderItemStableSyncId &&
                transition.PreviousPreparationStatus ==
                    "ReadyForDelivery" &&
                !transition.PreviousPreparationWorkflowBypassed &&
                transition.ResultingItemVersion == item.Version &&
                transition.ResultingPreparationStatus ==
                    "Delivered" &&
                !transition.ResultingPreparationWorkflowBypassed &&
                item.PreparationStatus ==
                    "Delivered" &&
                !item.IsPreparationWorkflowBypassed));
    }

    /// <summary>
    /// `generatedAt` must parse under the invariant culture, carry a zero offset and be strictly
    /// later than the overlay time. An equal timestamp, or one written with a +02:00 offset, does
    /// not count as newer.
    /// </summary>
    private static bool HasStrictlyNewerBoardSnapshot(
        JsonObject board,
        DateTimeOffset occurredAtUtc) =>
        DateTimeOffset.TryParse(
            StringValue(board, "generatedAt"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var generatedAt) &&
        generatedAt.Offset == TimeSpan.Zero &&
        generatedAt > occurredAtUtc;

    /// <summary>
    /// A row matches when its `orderSyncId` is the order, or when its `syncId` equals any item id
    /// in the overlay.
    /// </summary>
    private static bool SourceWorkflowContainsOrderOrItem(
        JsonArray items,
        string orderId,
        HybridEdgePosKitchenItemWorkflowOverlayV2 overlay) =>
        items.OfType<JsonObject>().Any(item =>
            StringValue(item, "orderSyncId") == orderId ||
            overlay.Items.Any(line => StringValue(item, "syncId") == line.OrderItemStableSyncId));

    private static bool SourceWorkflowContainsOrderOrItem(
        JsonArray items,
        string orderId,
        HybridEdgePosDeliveryLifecycleOverlayV2 overlay) =>
        items.OfType<JsonObject>().Any(item =>
            StringValue(item, "orderSyncId") == orderId ||
            overlay.ItemTransitions.Any(transition =>
                StringValue(item, "syncId") == transition.OrderItemStableSyncId));

    /// <summary>
    /// Takes the first response with an ordinal match on the request key. Any status other than
    /// 200, or a missing response, gives null; otherwise it returns `CloneNode` of the body.
    /// </summary>
    private JsonNode? TrySourceBody(string requestKey)
    {
        var response = _source.Responses.FirstOrDefault(candidate =>
            string.Equals(candidate.RequestKey, requestKey, StringComparison.Ordinal));
        return response?.Status == 200
            ? CloneNode(response.Body)
            : null;
    }

    /// <summary>
    /// A body that is not a JSON object gives null here, just as a failed response does.
    /// </summary>
    private JsonObject? TrySourceObjectBody(string requestKey) =>
        TrySourceBody(requestKey) as JsonObject;

    /// <summary>
    /// A body that is not a JSON array gives null here, just as a failed response does.
    /// </summary>
    private JsonArray? TrySourceArrayBody(string requestKey) =>
        TrySourceBody(requestKey) as JsonArray;

    /// <summary>
    /// Passes the overlay's item ids to the shared removal, which adds the board and queue items of
    /// the same order.
    /// </summary>
    private void RemoveSupersededKitchenProjection(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosKitchenItemWorkflowOverlayV2 overlay)
    {
        RemoveSupersededWorkflowProjection(
            entry,
            overlay.Items.Select(line => line.OrderItemStableSyncId));
    }

    /// <summary>
    /// Passes the transitioned item ids to the shared removal, which adds the board and queue items
    /// of the same order.
    /// </summary>
    private void RemoveSupersededDeliveryProjection(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosDeliveryLifecycleOverlayV2 overlay)
    {
        RemoveSupersededWorkflowProjection(
            entry,
            overlay.ItemTransitions.Select(transition => transition.OrderItemStableSyncId));
    }

    /// <summary>
    /// Gathers every item id tied to the order, then drops the board order, the queue items and the
    /// tracked order and item entries.
    /// </summary>
    private void RemoveSupersededWorkflowProjection(
        HybridEdgeAggregateOverlayEntryV2 entry,
        IEnumerable<string> affectedItemIds)
    {
        // An ordinal set merges duplicate ids from the overlay, the board and the queues, so each
        // item is removed once.
        var itemIds = new HashSet<string>(affectedItemIds, StringComparer.Ordinal);
        var board = FindBoardOrder(entry.AggregateId);
        if (board is not null)
        {
            if (board["items"] is JsonArray items)
                AddWorkflowItemIds(items, itemIds);
            // The table is released while the board order still exists, before the order itself is
            // removed.
            ReleaseTableForOrder(board);
            // A newer durable source snapshot proves this acknowledged overlay is obsolete.
            // Remove it instead of reporting a false partial mismatch or leaving stale data.
            RemoveBoardOrder(entry.AggregateId);
        }
        // Rows in the kitchen and delivery bodies that belong to this order add their item ids,
        // which catches items the overlay does not name.
        foreach (var requestKey in new[] { KitchenKey, DeliveryKey })
        {
            var items = TryArrayBody(requestKey);
            if (items is not null)
                AddWorkflowItemIdsForOrder(items, entry.AggregateId, itemIds);
        }
        foreach (var itemId in itemIds)
            RemoveWorkflowItem(itemId);
        // The order's version key and all three per-item maps drop the collected ids in one state
        // replacement.
        _state = _state with
        {
            Versions = Versions.Remove(new AggregateKey("order", entry.AggregateId)),
            WorkflowItemVersions = WorkflowItemVersions.RemoveRange(itemIds),
            WorkflowItemTemplates = WorkflowItemTemplates.RemoveRange(itemIds),
            WorkflowItemScreens = WorkflowItemScreens.RemoveRange(itemIds)
        };
    }

    /// <summary>
    /// Items without a parseable `syncId` are skipped.
    /// </summary>
    private static void AddWorkflowItemIds(JsonArray items, ISet<string> itemIds)
    {
        foreach (var item in items.OfType<JsonObject>())
            if (TryGuid(item, "syncId", out var itemId))
                itemIds.Add(itemId);
    }

    /// <summary>
    /// Only rows whose `orderSyncId` equals the order and whose `syncId` parses are added.
    /// </summary>
    private static void AddWorkflowItemIdsForOrder(
        JsonArray items,
        string orderId,
        ISet<string> itemIds)
    {
        foreach (var item in items.OfType<JsonObject>())
            if (StringValue(item, "orderSyncId") == orderId &&
                TryGuid(item, "syncId", out var itemId))
                itemIds.Add(itemId);
    }

    /// <summary>
    /// Follows the same check, skip, remove or apply sequence as the kitchen path. It also
    /// refreshes the courier data before the skip checks, so that data is updated even for entries
    /// that are later skipped.
    /// </summary>
    private void ApplyDelivery(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosDeliveryLifecycleOverlayV2 overlay)
    {
        var order = overlay.ResultingOrder;
        // Besides matching the journal entry, the resulting order must belong to this business and
        // carry a SHA-256 snapshot hash.
        if (entry.CommandType != "delivery.lifecycle" ||
            order.BusinessId != _businessId ||
            !MatchesWorkflowEntry(
                entry,
                overlay.OperationId,
                order.OrderStableSyncId,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256) ||
            !IsSha256(order.SnapshotHash))
            throw InvalidOverlay();
        // Hashes the resulting order once. Every line check and every queue projection below uses
        // this hash as its delivery snapshot hash.
        var authoritativeOrderHash =
            HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(order);
        // The cache keeps the highest-version order per aggregate. An equal version does not
        // replace the cached one, so with a cached version 5 an incoming version 5 is ignored.
        if (!_deliveryCouriers.TryGetValue(entry.AggregateId, out var cachedCourier) ||
            cachedCourier.Version < order.Version)
            _deliveryCouriers[entry.AggregateId] = order;
        var board = FindBoardOrder(entry.AggregateId);
        // Courier fields are written only when the board order's version is missing, invalid, or
        // not newer than the resulting order. This keeps a newer board from being overwritten with
        // older courier data.
        if (board is not null &&
            (!TryPositiveInt64(board, "version", out var boardOrderVersion) ||
             boardOrderVersion <= order.Version))
        {
            var details = board["deliveryDetails"] as JsonObject ?? new JsonObject();
            // When the courier user changes, the old `courierId` is cleared so it cannot point at
            // the previous courier.
            if (StringValue(details, "courierUserId") != order.CourierUserStableSyncId)
                details["courierId"] = null;
            details["courierUserId"] = order.CourierUserStableSyncId;
            details["courierName"] = order.CourierName;
            board["deliveryDetails"] = details;
        }
        if (IsWorkflowCoveredByDurableLocalHead(entry) || IsSupersededAcknowledgedState(entry))
            return;
        var alreadyCanonical = IsCurrentResultingState(entry);
        if (IsObsoleteAcknowledgedDeliveryOverlay(entry, overlay, alreadyCanonical))
        {
            RemoveSupersededDeliveryProjection(entry, overlay);
            return;
        }
        // All transitions are validated before any write, as in the kitchen path.
        foreach (var transition in overlay.ItemTransitions)
        {
            var itemTracked = WorkflowItemVersions.TryGetValue(
                transition.OrderItemStableSyncId,
                out var actualItemVersion);
            var expectedItemVersion = alreadyCanonical
                ? transition.ResultingItemVersion
                : transition.PreviousItemVersion;
            // Only `ReadyForDelivery` and `Delivered` results without bypass are accepted. The
            // resulting order must contain the item at the same version and status.
            if (transition.ResultingPreparationWorkflowBypassed ||
                transition.ResultingPreparationStatus is not
                    "ReadyForDelivery" and not
                    "Delivered" ||
                !order.Items.Any(item =>
                    item.OrderItemStableSyncId == transition.OrderItemStableSyncId &&
                    item.Version == transition.ResultingItemVersion &&
                    item.PreparationStatus == transition.ResultingPreparationStatus))
                throw InvalidOverlay();
            if (!itemTracked || actualItemVersion != expectedItemVersion)
            {
                var orderTracked = Versions.TryGetValue(
                    new AggregateKey("order", entry.AggregateId),
                    out var orderVersion);
                throw BaseMismatch(
                    "state-moved",
                    $"Delivery workflow projection state mismatch: " +
                    $"orderId={entry.AggregateId}; operationId={entry.OperationId}; " +
                    $"itemVersionKnown={itemTracked}; " +
                    $"actualItemVersion={actualItemVersion}; " +
                    $"expectedItemVersion={expectedItemVersion}; " +
                    $"alreadyCanonical={alreadyCanonical}; " +
                    $"orderVersionKnown={orderTracked}; " +
                    $"orderVersion={orderVersion}; " +
                    $"transportState={entry.TransportState}.");
            }
            // A current result must match the board and queues, using the hash computed from the
            // resulting order.
            if (alreadyCanonical &&
                !HasExactCanonicalWorkflowLine(
                    entry.AggregateId,
                    transition.OrderItemStableSyncId,
                    transition.ResultingItemVersion,
                    transition.ResultingPreparationStatus,
                    transition.ResultingPreparationWorkflowBypassed,
                    authoritativeOrderHash))
                throw BaseMismatch("acknowledged-state-differs");
        }
        if (alreadyCanonical &&
            !HasExactCanonicalWorkflowOrder(
                entry.AggregateId,
                overlay.ResultingVersion,
                order.Status,
                order.DeliveryStatus,
                order.IsDeliveryWorkflowBypassed,
                order.IsActuallyDelivered))
            throw BaseMismatch("acknowledged-state-differs");
        // When `AdvanceVersion` does not advance the order, the item, queue and order writes are
        // skipped.
        if (!AdvanceVersion(
                "order",
                entry.AggregateId,
                entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion,
                entry.TransportState))
            return;
        foreach (var transition in overlay.ItemTransitions)
        {
            _state = _state with
            { WorkflowItemVersions = WorkflowItemVersions.SetItem(transition.OrderItemStableSyncId, transition.ResultingItemVersion) };
            UpdateBoardWorkflowLine(
                entry.AggregateId,
                transition.OrderItemStableSyncId,
                transition.ResultingItemVersion,
                transition.ResultingPreparationStatus,
                transition.ResultingPreparationWorkflowBypassed);
            // Delivery lines never carry a kitchen snapshot hash.
            ProjectWorkflowLine(
                transition.OrderItemStableSyncId,
                transition.ResultingItemVersion,
                overlay.ResultingVersion,
                transition.ResultingPreparationStatus,
                entry,
                authoritativeOrderHash,
                null);
        }
        UpdateProjectedOrderWorkflowState(
            entry.AggregateId,
            overlay.ResultingVersion,
            order.Status,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered,
            entry);
    }

    /// <summary>
    /// Checks that one item's current result is visible exactly, both on the board order and in the
    /// single queue its status maps to.
    /// </summary>
    private bool HasExactCanonicalWorkflowLine(
        string orderId,
        string itemId,
        long itemVersion,
        string preparationStatus,
        bool bypassed,
        string? deliverySnapshotSha256)
    {
        var board = FindBoardOrder(orderId);
        var items = board?["items"] as JsonArray;
        var boardItem = items is null ? null : FindByGuid(items, "syncId", itemId);
        // A board item, if present, must match the version and status and must carry an explicit
        // bypass flag equal to the expected one.
        if (boardItem is not null &&
            (RequirePositiveInt64(boardItem, "version") != itemVersion ||
             PreparationStatusValue(boardItem, "preparationStatus") != preparationStatus ||
             !boardItem.ContainsKey("isPreparationWorkflowBypassed") ||
             BoolValue(boardItem, "isPreparationWorkflowBypassed") != bypassed))
            return false;
        // `Pending` items belong in the kitchen queue and `ReadyForDelivery` items in the delivery
        // queue. `Delivered` items belong in neither, and any other status throws.
        var expectedQueue = preparationStatus switch
        {
            "Pending" => KitchenKey,
            "ReadyForDelivery" => DeliveryKey,
            "Delivered" => null,
            _ => throw InvalidOverlay()
        };
        // Starts as a match only when the board item exists. A `Delivered` item with a board item
        // and no queue rows passes, while one with no board item fails.
        var exactQueueMatch = boardItem is not null;
        foreach (var requestKey in new[] { KitchenKey, DeliveryKey })
        {
            var queue = TryArrayBody(requestKey);
            if (queue is null)
                continue;
            var queueItem = FindByGuid(queue, "syncId", itemId);
            // Finding the item in a queue other than its expected one fails the check.
            if (requestKey != expectedQueue)
            {
                if (queueItem is not null)
                    return false;
                continue;
            }
            // The queue row must name this order and item version, and its `orderVersion` must
            // equal the board order's version. If there is no board order, this throws.
            if (queueItem is null ||
                StringValue(queueItem, "orderSyncId") != orderId ||
                RequirePositiveInt64(queueItem, "version") != itemVersion ||
                RequirePositiveInt64(queueItem, "orderVersion") != RequirePositiveInt64(
                    board ?? throw BaseMismatch("acknowledged-state-differs"),
                    "version"))
                return false;
            // The delivery hash is compared only in the delivery queue, and only when one is
            // expected.
            if (requestKey == DeliveryKey &&
                deliverySnapshotSha256 is not null &&
                StringValue(queueItem, "expectedDeliverySnapshotSha256") != deliverySnapshotSha256)
                return false;
            exactQueueMatch = true;
        }
        // When neither the board nor the expected queue holds the item, the result is false, which
        // also covers both queue bodies being absent.
        return exactQueueMatch;
    }

    /// <summary>
    /// Checks that the board order matches the expected version, status, workflow order version,
    /// table binding and delivery flags.
    /// </summary>
    private bool HasExactCanonicalWorkflowOrder(
        string orderId,
        long orderVersion,
        string status,
        string? deliveryStatus,
        bool deliveryBypassed,
        bool actuallyDelivered)
    {
        var order = FindBoardOrder(orderId);
        if (order is null ||
            RequirePositiveInt64(order, "version") != orderVersion ||
            StringValue(order, "status") != status ||
            !WorkflowOrderVersionMatches(orderId, orderVersion) ||
            !BoardTableMatchesOrder(order))
            return false;
        var details = order["deliveryDetails"] as JsonObject;
        // An order without `deliveryDetails` matches only when no delivery status is expected and
        // both flags are expected false.
        if (details is null)
            return deliveryStatus is null && !deliveryBypassed && !actuallyDelivered;
        // Both flags must be present, not merely false by default, and the delivery status
        // comparison allows null.
        return ReadNullableString(details, "deliveryStatus") == deliveryStatus &&
               details.ContainsKey("isDeliveryWorkflowBypassed") &&
               BoolValue(details, "isDeliveryWorkflowBypassed") == deliveryBypassed &&
               details.ContainsKey("isActuallyDeliveredToCustomer") &&
               BoolValue(details, "isActuallyDeliveredToCustomer") == actuallyDelivered;
    }

    /// <summary>
    /// Matches on the order aggregate type, the operation, the order id and both versions, and
    /// compares both hashes through `FixedSha`.
    /// </summary>
    private static bool MatchesWorkflowEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string operationId,
        string orderId,
        long previousVersion,
        long resultingVersion,
        string commandSha256,
        string resultSha256) =>
        entry.AggregateType == "order" &&
        entry.OperationId == operationId &&
        entry.AggregateId == orderId &&
        entry.PreviousAggregateVersion == previousVersion &&
        entry.ResultingAggregateVersion == resultingVersion &&
        FixedSha(entry.CommandSha256, commandSha256) &&
        FixedSha(entry.ResultSha256, resultSha256);
}
