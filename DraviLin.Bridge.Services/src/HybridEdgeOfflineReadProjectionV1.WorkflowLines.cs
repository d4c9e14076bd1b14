/*
 * Projects offline workflow changes onto cached read responses: the kitchen and delivery item
 * lists, board orders, the delivery list and courier details. An item's status picks the list its
 * line goes to. Tombstones record lines that leave a list or that land on a list with no cached
 * body. Each projected line is kept as a template so a later status change can rebuild it without
 * a durable snapshot. Order updates rewrite the board order first, then carry it into the table
 * view, the delivery list and the workflow entries. Every state change replaces the whole
 * immutable state record through `with` copies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Web defaults give camelCase names. Property matching is then made case-sensitive, and
    /// nesting deeper than 64 levels fails.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 64,
        PropertyNameCaseInsensitive = false
    };
    /// <summary>
    /// Membership ignores case, so "completed" and "Completed" both match.
    /// </summary>
    private static readonly HashSet<string> NonOccupyingOrderStatuses = new(
        ["PartiallyRefunded", "Completed", "Cancelled", "Refunded", "Merged"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Moves one order item onto the list for its status: Pending goes to Kitchen, ReadyForDelivery
    /// goes to Delivery, and Delivered leaves every list. The line is built from a stored template,
    /// or from a durable head when no template is stored, then stamped with the overlay versions
    /// and the snapshot hashes.
    /// </summary>
    private void ProjectWorkflowLine(
        string itemId,
        long itemVersion,
        long orderVersion,
        string status,
        HybridEdgeAggregateOverlayEntryV2 entry,
        string? deliverySnapshotSha256,
        string? kitchenSnapshotSha256)
    {
        // This runs before any early return, so the delivered and unavailable-list cases also pass
        // through it.
        RemoveWorkflowItem(itemId);
        // A status outside these three is rejected as an invalid overlay rather than skipped.
        var targetScreen = status switch
        {
            "Pending" => KitchenKey,
            "ReadyForDelivery" => DeliveryKey,
            "Delivered" => null,
            _ => throw InvalidOverlay(null)
        };
        if (targetScreen is null)
        {
            _state = _state with { WorkflowItemScreens = WorkflowItemScreens.Remove(itemId) };
            AddTombstone("workflow-item", itemId, "delivered", entry);
            return;
        }
        var targetList = TryArrayBody(targetScreen);
        // The target screen is still recorded, so state knows where the item belongs even though
        // no line is added.
        if (targetList is null)
        {
            // The read snapshot is not available for the target operational
            // list; remember the target screen and record a tombstone.
            _state = _state with { WorkflowItemScreens = WorkflowItemScreens.SetItem(itemId, targetScreen) };
            AddTombstone("workflow-item", itemId, "not-authorized", entry);
            return;
        }
        // A head qualifies only if it is at least as new as the overlay. For an overlay
        // orderVersion of 4, a head at version 4 or 5 is accepted and a head at version 3 is not.
        if (!WorkflowItemTemplates.TryGetValue(itemId, out var template))
        {
            var orderSnapshot = _durableLocalCurrentFloorHeads.FirstOrDefault(
                order => order.OrderStableSyncId == entry.AggregateId && order.Version >= orderVersion);
            var itemSnapshot = orderSnapshot?.Items.FirstOrDefault(
                item => item.OrderItemStableSyncId == itemId && item.Version >= itemVersion);
            if (orderSnapshot is null || itemSnapshot is null)
            {
                throw BaseMismatch(
                    "base-missing",
                    $"Workflow template unavailable: destinationBodyPresent={targetList is not null}; templateExists={WorkflowItemTemplates.ContainsKey(itemId)}.");
            }
            var board = FindBoardOrder(entry.AggregateId);
            // When the board order is absent or has no id, the template gets order id 0.
            template = BuildWorkflowItemCore(
                orderSnapshot,
                itemSnapshot,
                ReadNullableInt32(board, "id") ?? 0,
                null,
                targetScreen == KitchenKey,
                ReadNullableString(board, "notes"),
                kitchenSnapshotSha256,
                deliverySnapshotSha256);
        }
        // The clone keeps the stored template free of the version and hash edits below.
        var projected = template.DeepClone() as JsonObject ?? throw InvalidOverlay(null);
        projected["version"] = itemVersion;
        projected["orderVersion"] = orderVersion;
        projected["localOperational"] = BuildLocalOperationalBinding(entry);
        // The Kitchen action stays hidden unless a Kitchen snapshot hash
        // for this item is available.
        projected["offlineKitchenItemWorkflowCapabilityEnabled"] = false;
        // Both hashes are cleared first, so a template carried over from the other screen does not
        // keep its old screen's hash.
        projected.Remove("expectedKitchenSnapshotSha256");
        projected.Remove("expectedDeliverySnapshotSha256");
        if (targetScreen == KitchenKey
            && kitchenSnapshotSha256 is not null)
        {
            projected["expectedKitchenSnapshotSha256"] = kitchenSnapshotSha256;
            projected["offlineKitchenItemWorkflowCapabilityEnabled"] = true;
        }
        if (targetScreen == DeliveryKey
            && deliverySnapshotSha256 is not null)
        {
            projected["expectedDeliverySnapshotSha256"] = deliverySnapshotSha256;
        }
        targetList.Add(projected);
        // Adding projected to the list gives it a parent, so a second clone is stored as the
        // template. Storing projected itself would let later edits to the list change the
        // template.
        _state = _state with
        {
            WorkflowItemTemplates = WorkflowItemTemplates.SetItem(
                itemId,
                projected.DeepClone() as JsonObject ?? throw InvalidOverlay(null)),
            WorkflowItemScreens = WorkflowItemScreens.SetItem(itemId, targetScreen)
        };
        // An item that reaches Delivery also gets a kitchen-item tombstone, which marks its
        // kitchen line as finished.
        if (targetScreen == DeliveryKey)
        {
            AddTombstone("kitchen-item", itemId, "ready", entry);
        }
    }

    /// <summary>
    /// Does nothing when the board order, its items array or the matching syncId is missing.
    /// </summary>
    private void UpdateBoardWorkflowLine(
        string orderId,
        string itemId,
        long version,
        string preparationStatus,
        bool bypassed)
    {
        var items = FindBoardOrder(orderId)?["items"] as JsonArray;
        var item = items is null ? null : FindByGuid(items, "syncId", itemId);
        if (item is not null)
        {
            item["version"] = version;
            item["preparationStatus"] = preparationStatus;
            item["isPreparationWorkflowBypassed"] = bypassed;
        }
    }

    /// <summary>
    /// Writes an order's new version and status onto its board entry and recomputes its work flags.
    /// It then pushes the result to the table view and the delivery list, and stamps the same
    /// version onto the order's workflow lines.
    /// </summary>
    private void UpdateProjectedOrderWorkflowState(
        string orderId,
        long orderVersion,
        string status,
        string? deliveryStatus,
        bool deliveryBypassed,
        bool actuallyDelivered,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var order = FindBoardOrder(orderId);
        if (order is not null)
        {
            order["version"] = orderVersion;
            order["status"] = status;
            order["localOperational"] = BuildLocalOperationalBinding(entry);
            // Delivery details are kept for any delivery-typed order, and for other orders only
            // while a delivery flag or status is set. Otherwise they are cleared to null.
            if (deliveryStatus is not null
                || deliveryBypassed
                || actuallyDelivered
                || StringValue(order, "orderType") == "Delivery")
            {
                // Existing details are reused so that fields not set here, such as the courier,
                // survive.
                var details = order["deliveryDetails"] as JsonObject ?? new JsonObject
                {
                    ["orderId"] = ReadNullableInt32(order, "id") ?? 0
                };
                details["deliveryStatus"] = deliveryStatus;
                details["isDeliveryWorkflowBypassed"] = deliveryBypassed;
                details["isActuallyDeliveredToCustomer"] = actuallyDelivered;
                order["deliveryDetails"] = details;
            }
            else
            {
                order["deliveryDetails"] = null;
            }
            var items = order["items"] as JsonArray;
            // Cancelled items never count. With items Pending, Delivered and a cancelled Pending,
            // hasOperationalWork and kitchenGap are true and deliveryGap is false. A missing items
            // array makes all three false.
            order["hasOperationalWork"] = items?.OfType<JsonObject>()
                .Any(item => StringValue(item, "status") != "Cancelled"
                             && PreparationStatusValue(item, "preparationStatus") != "Delivered") ?? false;
            order["kitchenGap"] = items?.OfType<JsonObject>()
                .Any(item => StringValue(item, "status") != "Cancelled"
                             && PreparationStatusValue(item, "preparationStatus") == "Pending") ?? false;
            order["deliveryGap"] = items?.OfType<JsonObject>()
                .Any(item => StringValue(item, "status") != "Cancelled"
                             && PreparationStatusValue(item, "preparationStatus") == "ReadyForDelivery") ?? false;
            // These run after the flags are set, so the table view and the delivery list see the
            // final order.
            RefreshTableForOrder(order);
            ReconcileDeliveryListOrder(order);
        }
        // This still runs when the order has no board entry.
        UpdateWorkflowOrder(orderId, item =>
        {
            item["orderVersion"] = orderVersion;
            item["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// Merges server courier data with local assignments, keeping the higher version per order. It
    /// then writes the courier onto every matching row in the table board and the delivery list.
    /// </summary>
    private void CompleteDeliveryCouriers()
    {
        var orders = new Dictionary<string, PosDeliveryOrderSnapshot>(
            _deliveryCouriers,
            StringComparer.Ordinal);
        foreach (var one in _localCourierAssignments.Values)
        {
            var incoming = one.Assignment;
            // On equal versions the server entry stays, because only a strictly newer local
            // assignment replaces it.
            if (!orders.TryGetValue(incoming.OrderStableSyncId, out var current)
                || current.Version < incoming.Version)
            {
                orders[incoming.OrderStableSyncId] = incoming;
            }
        }
        if (orders.Count == 0)
        {
            return;
        }
        var rows = new List<JsonObject>();
        var table = TryObjectBody(TableBoardKey);
        if (table is not null)
        {
            rows.AddRange(RequireArray(table, "orders").OfType<JsonObject>());
        }
        var delivery = TryArrayBody(DeliveryListKey);
        if (delivery is not null)
        {
            rows.AddRange(delivery.OfType<JsonObject>());
        }
        foreach (var row in rows)
        {
            // Rows without a syncId, a known assignment, a details object or a positive version
            // are left as they are.
            if (!TryGuid(row, "syncId", out var stableSyncId)
                || !orders.TryGetValue(stableSyncId, out var incoming)
                || row["deliveryDetails"] is not JsonObject details
                || !TryPositiveInt64(row, "version", out var orderVersion))
            {
                continue;
            }
            var headExists = _durableLocalCurrentFloorHeads.Any(
                head => head.OrderStableSyncId == stableSyncId && head.Version == orderVersion);
            // A row newer than the assignment is skipped unless a durable head matches its exact
            // version and it has no courier yet. Row 7 with assignment 5 is updated only if head
            // version 7 exists and the row has no courier.
            if (orderVersion > incoming.Version && (!headExists || HasCourier(details)))
            {
                continue;
            }
            // A different courier user makes the old numeric courierId meaningless, so it is
            // cleared.
            if (StringValue(details, "courierUserId") != incoming.CourierUserStableSyncId)
            {
                details["courierId"] = null;
            }
            details["courierUserId"] = incoming.CourierUserStableSyncId;
            details["courierName"] = incoming.CourierName;
        }
    }

    /// <summary>
    /// A courier counts as set by a positive numeric id or by a courierUserId that parses as a
    /// GUID.
    /// </summary>
    private static bool HasCourier(JsonObject details)
    {
        var positiveId = ReadNullableInt32(details, "courierId") is > 0;
        return positiveId || TryGuid(details, "courierUserId", out _);
    }

    private void CompleteOperationalDeliveryList()
    {
        var delivery = TryArrayBody(DeliveryListKey);
        if (delivery is null)
        {
            return;
        }
        // Newest createdAt comes first. Unparseable dates sort last as MinValue, and higher id
        // breaks ties.
        var orders = delivery
            .OfType<JsonObject>()
            .OrderByDescending(
                row => DateTimeOffset.TryParse(
                    ReadNullableString(row, "createdAt"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var createdAt)
                    ? createdAt
                    : DateTimeOffset.MinValue)
            .ThenByDescending(row => ReadNullableInt32(row, "id") ?? 0)
            .ToArray();
        // The array is cleared before the rows are re-added because a JsonNode can have only one
        // parent, and Add throws for a node still attached.
        delivery.Clear();
        var inactiveBudget = 0;
        foreach (var order in orders)
        {
            var status = StringValue(order, "status");
            // Active orders are all kept. Completed, cancelled, refunded and merged orders keep
            // only the newest 25: with 30 completed orders, the 26th through 30th are dropped.
            if ((status is "Completed" or "Cancelled" or "Refunded" or "Merged")
                && ++inactiveBudget > 25)
            {
                continue;
            }
            delivery.Add(order);
        }
    }

    /// <summary>
    /// Mirrors a board order into the delivery list. It does nothing for non-delivery orders, a
    /// missing list, or an order without a syncId or a positive version.
    /// </summary>
    private void ReconcileDeliveryListOrder(JsonObject order)
    {
        if (StringValue(order, "orderType") != "Delivery"
            || TryArrayBody(DeliveryListKey) is not { } delivery
            || !TryGuid(order, "syncId", out var stableSyncId)
            || !TryPositiveInt64(order, "version", out var orderVersion))
        {
            return;
        }
        var existing = FindByGuid(delivery, "syncId", stableSyncId);
        if (existing is null)
        {
            // The clone is needed because the board order already has a parent. The new row goes
            // first, matching newest-first order.
            delivery.Insert(0, order.DeepClone());
            return;
        }
        // On an equal version the existing row is still refreshed from the order.
        if (TryPositiveInt64(existing, "version", out var existingVersion)
            && existingVersion > orderVersion)
        {
            // Already-newer canonical truth wins.
            return;
        }
        // Keep existing list identity and enrich it from the same business order.
        foreach (var propertyName in new[]
        {
            "version", "status", "totalAmount", "discountAmount", "taxAmount", "finalAmount",
            "amountPaid", "amountDue", "changeAmount", "isPrePaid", "items", "localOperational",
            "localReceiptAggregateVersion"
        })
        {
            // A listed property that is present on the order is copied even when its value is
            // null.
            if (order.ContainsKey(propertyName))
            {
                existing[propertyName] = order[propertyName]?.DeepClone();
            }
        }
        if (order["customerName"] is not null)
        {
            existing["customerName"] = order["customerName"]!.DeepClone();
        }
        // Identity fields only fill gaps: orderNumber, createdAt and id are copied when the
        // existing row lacks them, never overwriting a value it has.
        if (string.IsNullOrWhiteSpace(ReadNullableString(existing, "orderNumber"))
            && !string.IsNullOrWhiteSpace(ReadNullableString(order, "orderNumber")))
        {
            existing["orderNumber"] = order["orderNumber"]!.DeepClone();
        }
        if (ReadNullableString(existing, "createdAt") is null
            && order["createdAt"] is not null)
        {
            existing["createdAt"] = order["createdAt"]!.DeepClone();
        }
        if (ReadNullableInt32(existing, "id") is null or <= 0
            && ReadNullableInt32(order, "id") is { } businessId
            && businessId > 0)
        {
            existing["id"] = businessId;
        }
        // Details are merged key by key. Source values overwrite, and keys present only on the
        // existing row are kept.
        if (order["deliveryDetails"] is JsonObject sourceDetails)
        {
            var targetDetails = existing["deliveryDetails"] as JsonObject
                ?? new JsonObject();
            foreach (var pair in sourceDetails)
            {
                targetDetails[pair.Key] = pair.Value?.DeepClone();
            }
            existing["deliveryDetails"] = targetDetails;
        }
    }

    /// <summary>
    /// Returns a value only when the node holds a JSON string. Numbers, booleans, objects and
    /// missing properties all yield null.
    /// </summary>
    internal static string? ReadRawString(JsonObject row, string name)
    {
        return row[name] is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;
    }
    /// <summary>
    /// One cached response: its request key, HTTP status, headers and body, which the projection
    /// edits in place.
    /// </summary>
    private sealed record ResponseState(
        string RequestKey,
        int Status,
        JsonElement Headers,
        JsonNode Body);
    private sealed partial record ProjectionState(
        ImmutableSortedDictionary<string, ResponseState> Responses,
        ImmutableDictionary<AggregateKey, long> Versions,
        ImmutableDictionary<string, long> WorkflowItemVersions,
        ImmutableDictionary<string, JsonObject> WorkflowItemTemplates,
        ImmutableDictionary<string, string> WorkflowItemScreens,
        ImmutableArray<HybridEdgeOfflineReadTombstoneV1> Tombstones);
    private const decimal MaximumLifecycleStockQuantity = 999999999.999999m;
}
