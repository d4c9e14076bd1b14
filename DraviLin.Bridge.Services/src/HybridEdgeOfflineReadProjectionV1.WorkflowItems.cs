/*
 * Projects retained local orders and their item lines into the cached offline read responses: the
 * table board's order list and the kitchen and delivery workflow screens. Replacing a retained
 * workflow order first strips that order's earlier items from a screen and forgets their tracking.
 * It then rebuilds each eligible item through BuildRetainedWorkflowItem and BuildWorkflowItemCore
 * and records it in the shared _state maps of item version, template and owning screen, all keyed
 * by item sync id. Expected kitchen and delivery snapshot hashes come from retained evidence, the
 * trusted kitchen snapshot or a freshly computed order hash. Later passes add returned quantities
 * and kitchen evidence to rows already in the responses, and signed order sources are gathered
 * from the board, then kitchen rows, then durable identities.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.PosKernel;
using DraviLin.Shared.Constants;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    private void ReplaceRetainedLocalCreateBoardOrder(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        string notes)
    {
        // The table board response must already be cached as an object; without it the overlay is
        // rejected rather than creating a board from nothing.
        var boardBody = TryObjectBody(TableBoardKey)
            ?? throw InvalidOverlay();
        var orders = RequireArray(boardBody, "orders");
        var order = retained.State.Order;
        // Board orders are matched by sync id, not by numeric id, so a local order with no
        // canonical id yet can still be found.
        var existing = FindByGuid(orders, "syncId", order.OrderStableSyncId);
        if (existing != null)
        {
            // An existing board row may only be replaced by a strictly newer snapshot: with a row
            // at version 3, an order at version 4 replaces it, while an order at version 3 or
            // lower, or a row without a positive version, throws.
            if (!TryPositiveInt64(existing, "version", out var existingVersion)
                || existingVersion >= order.Version)
            {
                throw InvalidOverlay();
            }
        }

        var projected = BuildBoardOrder(
            order,
            existing,
            notes,
            BuildLocalOperationalBinding(retained.LocalProvenance.LocalOperational),
            retained.CanonicalOrderId,
            retained.State.CustomerFinancialBase?.CustomerDisplayName);
        // A non-blank canonical order number overrides whatever number BuildBoardOrder produced; a
        // blank one leaves it untouched.
        if (!string.IsNullOrWhiteSpace(retained.CanonicalOrderNumber))
        {
            projected["orderNumber"] = retained.CanonicalOrderNumber;
        }

        if (existing == null)
        {
            orders.Add(projected);
        }
        else
        {
            Replace(orders, existing, projected);
        }

        // Tables are refreshed after the order list changes so per-table data derived from orders
        // matches the new row.
        RefreshAllTables(boardBody);
    }

    /// <summary>
    /// Reports whether any cached source row carries a newer item version than the snapshot,
    /// meaning the snapshot is stale for that row.
    /// </summary>
    private static bool HasNewerRetainedWorkflowItemVersion(
        IReadOnlyList<JsonObject> sourceItems,
        PosOpenOrderSnapshot snapshot)
    {
        // ToDictionary throws if two snapshot items share a sync id, so the snapshot must hold
        // unique item ids.
        var expectedVersions = snapshot.Items.ToDictionary(
            item => item.OrderItemStableSyncId,
            item => item.Version,
            StringComparer.Ordinal);
        // Rows whose sync id is unreadable, absent from the snapshot or without a positive version
        // are ignored; a row at version 3 against a snapshot item at version 2 makes the result
        // true.
        return sourceItems.Any(item =>
            TryGuid(item, "syncId", out var itemId)
            && expectedVersions.TryGetValue(itemId, out var expectedVersion)
            && TryPositiveInt64(item, "version", out var actualVersion)
            && actualVersion > expectedVersion);
    }

    /// <summary>
    /// Finds a row that ties the order to a different identity: the same canonical id under another
    /// sync id, or the same sync id under another canonical id.
    /// </summary>
    private static bool HasConflictingRetainedWorkflowIdentity(
        JsonArray body,
        int canonicalOrderId,
        string orderStableSyncId)
    {
        return body.OfType<JsonObject>().Any(item =>
        {
            var idResolved = TryPositiveInt64(item, "orderId", out var orderId);
            var actualSyncId = ReadNullableString(item, "orderSyncId");
            // Because && binds tighter than ||, this is two separate cases; in the first, a row
            // with no orderSyncId is not a conflict, and in the second, a row without a positive
            // orderId is not a conflict.
            return idResolved && orderId == canonicalOrderId
                && actualSyncId != null
                && !string.Equals(actualSyncId, orderStableSyncId, StringComparison.Ordinal)
                || string.Equals(actualSyncId, orderStableSyncId, StringComparison.Ordinal)
                && idResolved
                && orderId != canonicalOrderId;
        });
    }

    private static bool IsRetainedWorkflowSourceOrder(
        JsonObject item,
        int canonicalOrderId,
        string orderStableSyncId)
    {
        // A row with a readable positive orderId belongs to this order only when that id is the
        // canonical one and its orderSyncId is either missing or equal to the order's sync id.
        if (TryPositiveInt64(item, "orderId", out var orderId))
        {
            if (orderId != canonicalOrderId)
            {
                return false;
            }
            var actualSyncId = ReadNullableString(item, "orderSyncId");
            return actualSyncId == null
                || string.Equals(actualSyncId, orderStableSyncId, StringComparison.Ordinal);
        }

        // Without a usable orderId, membership rests on an exact ordinal match of orderSyncId
        // alone.
        return string.Equals(
            ReadNullableString(item, "orderSyncId"),
            orderStableSyncId,
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks that the cached rows for this order are exactly what the snapshot would project now,
    /// for the kitchen or delivery screen as chosen by the flag.
    /// </summary>
    private bool RetainedWorkflowMatchesSnapshot(
        IReadOnlyList<JsonObject> sourceItems,
        PosOpenOrderSnapshot snapshot,
        bool kitchen)
    {
        // Both sides are sorted by sync id with the same ordinal comparer so that equal sets line
        // up index by index in the loop.
        var expected = snapshot.Items
            .Where(item => IsEligibleWorkflowItem(snapshot, item, kitchen))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        var actual = sourceItems
            .OrderBy(item => StringValue(item, "syncId"), StringComparer.Ordinal)
            .ToArray();
        // A differing count means an item was added or dropped, so no pairwise check is needed.
        if (actual.Length != expected.Length)
        {
            return false;
        }

        for (var index = 0; index < expected.Length; index++)
        {
            var item = expected[index];
            var projected = actual[index];
            // Each row must match on item id and version, order version and sync id, product name,
            // quantity, notes and order type; any mismatch or unreadable number means the screen
            // is out of date.
            if (StringValue(projected, "syncId") != item.OrderItemStableSyncId
                || !TryPositiveInt64(projected, "version", out var itemVersion)
                || itemVersion != item.Version
                || !TryPositiveInt64(projected, "orderVersion", out var orderVersion)
                || orderVersion != snapshot.Version
                || StringValue(projected, "orderSyncId") != snapshot.OrderStableSyncId
                || StringValue(projected, "productName") != item.ProductName
                || !TryDecimalValue(projected, "quantity", out var quantity)
                || quantity != item.Quantity
                || ReadNullableString(projected, "notes") != item.Notes
                || StringValue(projected, "orderType") != snapshot.OrderType)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Rebuilds one workflow screen for a retained order; when that screen's response is not cached
    /// as an array, nothing is written.
    /// </summary>
    private void ReplaceRetainedWorkflowOrder(
        string requestKey,
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        bool kitchen,
        string notes)
    {
        var body = TryArrayBody(requestKey);
        if (body == null)
        {
            return;
        }

        var snapshot = retained.State.Order;
        // ToArray takes a copy of the matching rows before removal so the array is not changed
        // while it is being enumerated.
        foreach (var existing in body.OfType<JsonObject>()
                     .Where(item => IsRetainedWorkflowSourceOrder(
                         item, retained.CanonicalOrderId, snapshot.OrderStableSyncId))
                     .ToArray())
        {
            // Tracking is cleared before the row leaves the body, so the version, template and
            // screen maps do not keep entries for rows no longer shown.
            RemoveTrackedWorkflowItem(existing, requestKey);
            body.Remove(existing);
        }

        // New rows are appended in ordinal sync-id order, giving a stable layout for the same
        // snapshot.
        foreach (var item in snapshot.Items
                     .Where(item => IsEligibleWorkflowItem(snapshot, item, kitchen))
                     .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            var projected = BuildRetainedWorkflowItem(
                snapshot, item, retained.CanonicalOrderId, retained,
                retained.LocalProvenance.LocalOperational,
                kitchen, notes);
            body.Add(projected);
            TrackProjectedWorkflowItem(projected, requestKey);
        }
    }

    /// <summary>
    /// Forgets an item's tracking only when this screen owns it; a row whose sync id is unreadable,
    /// untracked or tracked by another request key leaves all three maps unchanged.
    /// </summary>
    private void RemoveTrackedWorkflowItem(JsonObject item, string requestKey)
    {
        if (!TryGuid(item, "syncId", out var itemId)
            || !WorkflowItemScreens.TryGetValue(itemId, out var owner)
            || !string.Equals(owner, requestKey, StringComparison.Ordinal))
        {
            return;
        }

        // The three maps are updated in one record copy so they always hold the same set of item
        // ids.
        _state = _state with
        {
            WorkflowItemVersions = WorkflowItemVersions.Remove(itemId),
            WorkflowItemTemplates = WorkflowItemTemplates.Remove(itemId),
            WorkflowItemScreens = WorkflowItemScreens.Remove(itemId),
        };
    }

    private JsonObject BuildRetainedWorkflowItem(
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        int canonicalOrderId,
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        HybridEdgeLocalOperationalOrderProvenance localOperational,
        bool kitchen,
        string notes)
    {
        // Kitchen rows receive only a kitchen snapshot hash and delivery rows only a delivery
        // hash.
        var expectedKitchenSnapshotSha256 = kitchen
            ? FindRetainedKitchenSnapshotSha256(retained)
            : null;
        var expectedDeliverySnapshotSha256 = kitchen
            ? null
            : FindRetainedDeliverySnapshotSha256(retained, order, item);
        var workflow = BuildWorkflowItemCore(
            order, item, canonicalOrderId,
            BuildLocalOperationalBinding(localOperational), kitchen, notes,
            expectedKitchenSnapshotSha256, expectedDeliverySnapshotSha256);
        // The customer name from the retained financial base always overwrites the board-derived
        // value, even when it is null.
        workflow["customerName"] = retained.State.CustomerFinancialBase?.CustomerDisplayName;
        if (!string.IsNullOrWhiteSpace(retained.CanonicalOrderNumber))
        {
            workflow["orderNumber"] = retained.CanonicalOrderNumber;
        }

        return workflow;
    }

    private JsonObject BuildWorkflowItem(
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        HybridEdgeAggregateOverlayEntryV2 entry,
        bool kitchen,
        string notes)
    {
        // Rows built from an aggregate overlay entry carry orderId 0, since no canonical id is
        // supplied here.
        return BuildWorkflowItemCore(
            order,
            item,
            0,
            BuildLocalOperationalBinding(entry),
            kitchen,
            notes,
            kitchen && HasTrustedKitchenSnapshot ? TrustedKitchenSnapshotSha256 : null,
            kitchen
                ? null
                : DurableHeadDeliverySnapshotSha256(
                    order.OrderStableSyncId, order.Version, order.TableStableSyncId));
    }

    /// <summary>
    /// Looks for a durable floor head matching the order's sync id, version and table exactly; a
    /// version mismatch yields null.
    /// </summary>
    private string? DurableHeadDeliverySnapshotSha256(
        string orderStableSyncId,
        long version,
        string tableStableSyncId)
    {
        var head = _durableLocalCurrentFloorHeads.FirstOrDefault(value =>
            value.OrderStableSyncId == orderStableSyncId
            && value.Version == version
            && value.TableStableSyncId == tableStableSyncId);
        // No hash is produced when no head matches or the head is a Delivery order; otherwise the
        // canonical hash is computed from the head for this business.
        return head is null || head.OrderType == "Delivery"
            ? null
            : HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(head, _businessId);
    }

    /// <summary>
    /// Adds returnedQuantity to kitchen and delivery rows from durable return records, leaving
    /// screens without a cached array body untouched.
    /// </summary>
    private void CompleteWorkflowItemReturns()
    {
        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            if (!Responses.TryGetValue(key, out var state)
                || state.Body is not JsonArray body)
            {
                continue;
            }

            foreach (var item in body.OfType<JsonObject>())
            {
                // A row is skipped unless its order has a return record whose aggregate version
                // equals the row's orderVersion and the row carries a positive item version, so
                // returns from another order version are never applied.
                if (ReadNullableString(item, "orderSyncId") is not { } orderStableSyncId
                    || !_durableItemReturns.TryGetValue(orderStableSyncId, out var snapshot)
                    || !TryPositiveInt64(item, "orderVersion", out var orderVersion)
                    || orderVersion != snapshot.AggregateVersion
                    || !TryPositiveInt64(item, "version", out var itemVersion))
                {
                    continue;
                }

                var itemId = ReadNullableString(item, "syncId");
                // The returned quantity is written only when the record lists this item at this
                // exact item version; rows with no such line keep their current fields.
                if (snapshot.Items.FirstOrDefault(candidate =>
                        candidate.OrderItemStableSyncId == itemId
                        && candidate.ItemVersion == itemVersion)
                    is { } returned)
                {
                    item["returnedQuantity"] = returned.ReturnedQuantity;
                }
            }
        }
    }

    /// <summary>
    /// Fills missing kitchen evidence on cached kitchen rows, but only when the kitchen snapshot
    /// came from the bridge floor.
    /// </summary>
    private void CompleteKitchenEvidenceFromBridgeFloor()
    {
        if (!_kitchenSnapshotFromBridgeFloor
            || !Responses.TryGetValue(KitchenKey, out var state)
            || state.Body is not JsonArray body)
        {
            return;
        }

        foreach (var item in body.OfType<JsonObject>())
        {
            // Rows that already hold a valid SHA-256 value keep it; others are filled only if
            // their item and order ids are canonical GUIDs and both versions are positive.
            if (!IsSha256(ReadNullableString(item, "expectedKitchenSnapshotSha256"))
                && IsCanonicalGuid(ReadNullableString(item, "syncId"))
                && IsCanonicalGuid(ReadNullableString(item, "orderSyncId"))
                && TryPositiveInt64(item, "version", out _)
                && TryPositiveInt64(item, "orderVersion", out _))
            {
                // Setting the hash and the capability flag together keeps them consistent, as
                // BuildWorkflowItemCore also enables the flag only when a kitchen hash is present.
                item["expectedKitchenSnapshotSha256"] = TrustedKitchenSnapshotSha256;
                item["offlineKitchenItemWorkflowCapabilityEnabled"] = true;
            }
        }
    }

    /// <summary>
    /// Assembles one kitchen or delivery row; menu, product and source fields are always null, and
    /// the order-level fields fall back through board, durable and local data.
    /// </summary>
    private JsonObject BuildWorkflowItemCore(
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        int canonicalOrderId,
        JsonObject localOperational,
        bool kitchen,
        string notes,
        string? expectedKitchenSnapshotSha256,
        string? expectedDeliverySnapshotSha256)
    {
        var boardOrder = FindBoardOrder(order.OrderStableSyncId);
        var projected = new JsonObject
        {
            ["id"] = 0,
            ["syncId"] = item.OrderItemStableSyncId,
            ["version"] = item.Version,
            ["productId"] = null,
            ["productName"] = item.ProductName,
            ["quantity"] = item.Quantity,
            ["notes"] = item.Notes,
            ["menuId"] = null,
            ["menuInstance"] = null,
            ["menuName"] = null,
            ["options"] = new JsonArray(item.SelectedOptions.Select(option => new JsonObject
            {
                ["optionName"] = option.OptionName,
                ["extraPrice"] = option.PriceDelta,
                ["productOptionId"] = null,
            }).ToArray()),
            ["orderId"] = canonicalOrderId,
            ["orderNumber"] = _durableLocalOrderNumbers.GetValueOrDefault(
                order.OrderStableSyncId)
                ?? _durableOrderDisplayIdentities.GetValueOrDefault(
                    order.OrderStableSyncId)?.OrderNumber
                ?? ReadNullableString(boardOrder, "orderNumber"),
            ["orderSyncId"] = order.OrderStableSyncId,
            ["orderVersion"] = order.Version,
            ["expectedKitchenSnapshotSha256"] = kitchen
                ? expectedKitchenSnapshotSha256
                : null,
            ["offlineKitchenItemWorkflowCapabilityEnabled"] = kitchen
                && expectedKitchenSnapshotSha256 is not null,
            ["orderCreatedAt"] = ReadNullableString(boardOrder, "createdAt")
                ?? order.Items.Min(line => line.CreatedAtUtc)?.ToString("O"),
            ["orderNotes"] = notes,
            ["orderType"] = order.OrderType,
            ["tableName"] = ReadNullableString(FindBoardTable(order.TableStableSyncId), "name")
                ?? (order.TableStableSyncId is { } tableId
                    ? _localTableNames.GetValueOrDefault(tableId)
                    : null)
                ?? string.Empty,
            ["isTakeAway"] = string.Equals(order.OrderType, "TakeAway", StringComparison.Ordinal),
            ["customerName"] = ReadNullableString(boardOrder, "customerName"),
            ["orderSource"] = null,
            ["createdAt"] = item.CreatedAtUtc?.ToString("O"),
            ["localOperational"] = localOperational,
        };
        // A null binding removes the key entirely instead of emitting a null localOperational
        // field.
        if (localOperational is null)
        {
            projected.Remove("localOperational");
        }

        // A fire time is written only for kitchen rows of held lines that have fired, converted to
        // UTC in round-trip format.
        if (kitchen && item.IsHeld && item.FiredAtUtc is { } firedAt)
        {
            projected["firedAtUtc"] = firedAt.ToUniversalTime().ToString("O");
        }
        if (!kitchen && expectedDeliverySnapshotSha256 is not null)
        {
            projected["expectedDeliverySnapshotSha256"] = expectedDeliverySnapshotSha256;
        }

        return projected;
    }

    /// <summary>
    /// Takes the kitchen hash from the evidence with the highest resulting order version, ties
    /// going to the greatest operation id by ordinal order; with versions 5 and 7, the version 7
    /// entry is used.
    /// </summary>
    private string? FindRetainedKitchenSnapshotSha256(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained)
    {
        var expected = retained.WorkflowEvidence
            .OrderByDescending(
                static evidence => evidence.ResultingOrderVersion)
            .ThenByDescending(
                static evidence => evidence.OperationId,
                StringComparer.Ordinal)
            .Select(static evidence => evidence.KitchenSnapshotSha256)
            .FirstOrDefault();
        // The trusted kitchen snapshot is the fallback when there is no evidence or the chosen
        // entry has no kitchen hash; without it the result stays null.
        if (expected == null
            && HasTrustedKitchenSnapshot)
        {
            expected = TrustedKitchenSnapshotSha256;
        }

        return expected;
    }

    private string? FindRetainedDeliverySnapshotSha256(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item)
    {
        // Exact evidence must be at the order's current version, carry a delivery hash and show
        // this item, at its current version, reaching ReadyForDelivery without bypass; the
        // greatest operation id wins among several.
        var exact = retained.WorkflowEvidence
            .Where(evidence => evidence.ResultingOrderVersion == order.Version
                && evidence.DeliverySnapshotSha256 != null
                && evidence.Items.Any(line =>
                    line.OrderItemStableSyncId == item.OrderItemStableSyncId
                    && line.ResultingItemVersion == item.Version
                    && line.ResultingPreparationStatus == "ReadyForDelivery"
                    && !line.ResultingPreparationWorkflowBypassed))
            .OrderByDescending(static evidence => evidence.OperationId,
                StringComparer.Ordinal)
            .Select(static evidence => evidence.DeliverySnapshotSha256)
            .FirstOrDefault();
        if (exact != null)
        {
            return exact;
        }

        // Without exact evidence, courier collections and Delivery orders get no hash, while other
        // order types get a hash computed from the snapshot itself.
        return retained.State.IsCourierCollection
               || string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal)
            ? null
            : HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2
                .ComputeCanonicalOrderSnapshotHash(order, _businessId);
    }

    /// <summary>
    /// Records a projected row as owned by a screen; the row must have a GUID sync id and positive
    /// version.
    /// </summary>
    private void TrackProjectedWorkflowItem(JsonObject item, string requestKey)
    {
        var itemId = RequireGuid(item, "syncId");
        var version = RequirePositiveInt64(item, "version");
        _state = _state with
        {
            WorkflowItemVersions = WorkflowItemVersions.SetItem(itemId, version),
            WorkflowItemTemplates = WorkflowItemTemplates.SetItem(
                itemId,
                item.DeepClone() as JsonObject ?? throw InvalidOverlay()),
            WorkflowItemScreens = WorkflowItemScreens.SetItem(itemId, requestKey),
        };
    }

    /// <summary>
    /// A line is visible when its quantity is above zero and it is not Cancelled.
    /// </summary>
    private static bool IsVisibleItem(PosOpenOrderItemSnapshot item) =>
        item.Quantity > 0m
        && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal);

    /// <summary>
    /// An item reaches a workflow screen only if visible, fired, not refunded, not bypassed and at
    /// Pending for kitchen or ReadyForDelivery for delivery, and its order passes the order rule
    /// with its signed source.
    /// </summary>
    private bool IsEligibleWorkflowItem(
        PosOpenOrderSnapshot order,
        PosOpenOrderItemSnapshot item,
        bool kitchen) =>
        IsVisibleItem(item)
        && PosHeldLineRule.IsFired(item)
        && !string.Equals(item.Status, "Refunded", StringComparison.Ordinal)
        && !item.IsPreparationWorkflowBypassed
        && item.PreparationStatus == (kitchen ? "Pending" : "ReadyForDelivery")
        && IsWorkflowOrderEligible(
            order,
            _signedOrderSources.GetValueOrDefault(order.OrderStableSyncId));

    /// <summary>
    /// TakeAway orders defer to the takeaway kitchen rule with the signed order source. Other order
    /// types qualify until they are Completed.
    /// </summary>
    /// <summary>An item line still waiting for work: not cancelled, refunded or returned.</summary>
    private static bool IsPendingEligibleWorkflowStatus(string? status) =>
        status is not ("Cancelled" or "Refunded" or "Returned");

    /// <summary>
    /// Cancelled and Refunded orders are excluded before the order-type branch, whatever their
    /// type.
    /// </summary>
    private static bool IsWorkflowOrderEligible(
        PosOpenOrderSnapshot order,
        string? signedOrderSource) =>
        order.Status is not ("Cancelled" or "Refunded")
        && (!string.Equals(order.OrderType, "TakeAway", StringComparison.Ordinal)
            ? !string.Equals(order.Status, "Completed", StringComparison.Ordinal)
            : TakeAwayKitchenRule.IsKitchenWork(order.Status, signedOrderSource));

    /// <summary>
    /// A visible line stays operational until Delivered, and even then while it can still be fired.
    /// </summary>
    private static bool IsOperationalItem(PosOpenOrderItemSnapshot item) =>
        IsVisibleItem(item)
        && (!string.Equals(item.PreparationStatus, "Delivered", StringComparison.Ordinal)
            || PosOrderItemFireKernel.IsFireable(item));

    /// <summary>
    /// Builds an order sync id to order source map; the first source found wins, so board rows
    /// outrank kitchen rows, which outrank durable display identities.
    /// </summary>
    private ImmutableDictionary<string, string> ReadSignedOrderSources()
    {
        var sources = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        void AddSource(JsonObject row, string idName)
        {
            if (ReadNullableString(row, idName) is not { } orderId
                || ReadNullableString(row, "orderSource") is not { } source)
            {
                return;
            }
            // Later duplicates are ignored instead of overwriting, keeping the precedence set by
            // the order of the scans below.
            if (!sources.ContainsKey(orderId))
            {
                sources.Add(orderId, source);
            }
        }

        if (TryObjectBody(TableBoardKey)?["orders"] is JsonArray boardOrders)
        {
            foreach (var order in boardOrders.OfType<JsonObject>())
            {
                AddSource(order, "syncId");
            }
        }
        if (TryArrayBody(KitchenKey) is { } kitchenItems)
        {
            foreach (var item in kitchenItems.OfType<JsonObject>())
            {
                AddSource(item, "orderSyncId");
            }
        }

        foreach (var (orderId, value) in _durableOrderDisplayIdentities)
        {
            // Durable identities add only non-empty sources, and only for orders not already
            // sourced from the cached responses.
            if (value.Platform?.OrderSource is { Length: > 0 } source
                && !sources.ContainsKey(orderId))
            {
                sources.Add(orderId, source);
            }
        }

        return sources.ToImmutable();
    }
}
