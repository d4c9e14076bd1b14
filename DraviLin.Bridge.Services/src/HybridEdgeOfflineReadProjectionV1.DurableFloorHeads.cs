/*
 * Reconciles the offline floor projection's cached JSON read bodies (table board, kitchen and
 * delivery workflow rows, delivery list, courier active deliveries) with open-order snapshots.
 * Snapshots come either from overlay entries through ProjectSnapshot or from the durable local
 * floor heads through ReconcileDurableLocalCurrentFloorHeads. Writes are version-guarded against
 * the order version already stored in each row. Notes, display numbers, canonical ids, courier
 * assignments and customer-account transfers are pulled from the instance maps the projection
 * shares. When any board row changes, the board's table summaries are refreshed after the board
 * rows are written.
 */
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// True only for a floor bundle whose acknowledged order entry carries the item-cancel
    /// transition payload while Versions holds no key for that order.
    /// </summary>
    private bool IsAcknowledgedOrderItemCancelOutsideFloorSource(
        HybridEdgeAggregateOverlayEntryV2 entry) => _bundleType == FloorBundle &&
        entry.TransportState == "acked" &&
        entry.AggregateType == "order" &&
        entry.PayloadKind == "pos-order-item-cancel-aggregate-transition-v2" &&
        !Versions.ContainsKey(new AggregateKey("order", entry.AggregateId));

    /// <summary>
    /// A matching local order.created base supplies notes, customer name and schedule. Otherwise
    /// notes come from the highest-versioned projected row and the other two stay null.
    /// </summary>
    private void ProjectSnapshot(PosOpenOrderSnapshot snapshot, HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var localCreateBase = ReadLocalCreateDisplayBase(snapshot, entry);
        var notes = localCreateBase is not null ? localCreateBase.OrderNotes : ReadProjectedOrderNotes(snapshot.OrderStableSyncId);
        ProjectSnapshot(
            snapshot,
            entry,
            notes,
            localCreateBase?.CustomerFinancialBase.CustomerDisplayName,
            localCreateBase?.ScheduledForUtc);
    }

    /// <summary>
    /// Upserts the board row, then rewrites the kitchen and delivery workflow rows; the delivery
    /// list is touched only for Delivery orders. Each body is skipped when it is not cached.
    /// </summary>
    private void ProjectSnapshot(
        PosOpenOrderSnapshot snapshot,
        HybridEdgeAggregateOverlayEntryV2 entry,
        string? notes,
        string? customerDisplayName = null,
        DateTimeOffset? scheduledForUtc = null)
    {
        var board = TryObjectBody(TableBoardKey);
        if (board is not null)
        {
            var orders = RequireArray(board, "orders");
            var existing = FindByGuid(orders, "syncId", snapshot.OrderStableSyncId);
            // The builder receives the notes, but "notes" is set again right after, so a null here
            // overwrites whatever the builder derived.
            var projected = BuildBoardOrder(snapshot, existing, notes, this.BuildLocalOperationalBinding(entry), customerDisplayName: customerDisplayName, scheduledForUtc: scheduledForUtc);
            projected["notes"] = notes;
            if (existing is null) orders.Add(projected); else Replace(orders, existing, projected);
            // Table summaries are recomputed from the orders array, so this must follow the add or
            // replace.
            RefreshAllTables(board);
        }
        ReplaceWorkflowOrder(KitchenKey, snapshot, entry, kitchen: true, notes);
        ReplaceWorkflowOrder(DeliveryKey, snapshot, entry, kitchen: false, notes);
        if (snapshot.OrderType == "Delivery")
        {
            var list = TryArrayBody(DeliveryListKey);
            if (list is not null) ReconcileDeliveryListOrder(BuildBoardOrder(snapshot, FindByGuid(list, "syncId", snapshot.OrderStableSyncId), notes, this.BuildLocalOperationalBinding(entry), customerDisplayName: customerDisplayName, scheduledForUtc: scheduledForUtc));
        }
    }

    /// <summary>
    /// Returns null when the entry is not order.created or no base is stored for the aggregate. A
    /// stored base that disagrees with the entry or snapshot is treated as a corrupt overlay rather
    /// than ignored.
    /// </summary>
    private HybridEdgeExactProtectedLocalOrderCustomerBaseV1? ReadLocalCreateDisplayBase(
        PosOpenOrderSnapshot snapshot,
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (entry.CommandType != "order.created" ||
            !_localOrderCustomerBases.TryGetValue(entry.AggregateId, out var localCreateBase))
        {
            return null;
        }

        // All four identities must match: source operation, order sync id, version and snapshot
        // hash. A base for version 4 paired with a snapshot at version 5 throws.
        if (localCreateBase.SourceOperationId != entry.OperationId ||
            localCreateBase.Order.OrderStableSyncId != snapshot.OrderStableSyncId ||
            localCreateBase.Order.Version != snapshot.Version ||
            localCreateBase.Order.SnapshotHash != snapshot.SnapshotHash)
        {
            throw InvalidOverlay();
        }

        return localCreateBase;
    }

    /// <summary>
    /// A resolved-missing entry wins outright. Otherwise the notes come from whichever source
    /// carries the highest positive order version and has the notes key at all.
    /// </summary>
    private string? ReadProjectedOrderNotes(string orderStableSyncId)
    {
        if (_resolvedMissingOrderNotes.TryGetValue(orderStableSyncId, out var resolved)) return resolved.Notes;
        var bestVersion = -1L;
        string? notes = null;
        var board = FindBoardOrder(orderStableSyncId);
        // The board row seeds the best version. Kitchen and delivery rows replace it only when
        // strictly newer, so on a tie the board wins. Example: board version 3 with notes "a" and
        // a kitchen row at orderVersion 5 with "b" yields "b".
        if (board is not null && board.ContainsKey("notes") && TryPositiveInt64(board, "version", out var boardVersion))
        {
            bestVersion = boardVersion;
            notes = ReadNullableString(board, "notes");
        }
        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            var rows = TryArrayBody(key);
            if (rows is null) continue;
            foreach (var row in rows.OfType<JsonObject>())
            {
                // Presence of the key is what counts, so a row holding an explicit null orderNotes
                // can replace earlier non-null notes with null.
                if (StringValue(row, "orderSyncId") != orderStableSyncId ||
                    !row.ContainsKey("orderNotes") ||
                    !TryPositiveInt64(row, "orderVersion", out var rowVersion) ||
                    rowVersion <= bestVersion)
                {
                    continue;
                }
                bestVersion = rowVersion;
                notes = ReadNullableString(row, "orderNotes");
            }
        }
        // Null when no source qualifies, the same result as notes that are explicitly empty of
        // value.
        return notes;
    }

    /// <summary>
    /// Quarantined and excluded orders are filtered once, and both passes use that same list. The
    /// non-board pass runs for every head before any board row is written.
    /// </summary>
    private void ReconcileDurableLocalCurrentFloorHeads()
    {
        if (_bundleType != FloorBundle || _durableLocalCurrentFloorHeads.IsDefaultOrEmpty) return;
        var board = TryObjectBody(TableBoardKey);
        var heads = _durableLocalCurrentFloorHeads
            .Where(head => !IsQuarantinedOrder(head.OrderStableSyncId) && !IsExcludedOrder(head.OrderStableSyncId))
            .ToArray();
        foreach (var snapshot in heads)
        {
            // Only isolation-class failures are converted into an order-scoped isolation error;
            // any other exception propagates unchanged.
            try { ReconcileDurableHeadWithoutBoard(snapshot, board); }
            catch (Exception ex) when (IsOrderIsolationFailure(ex)) { throw IsolateOrder("floor-head", snapshot.OrderStableSyncId, ex); }
        }
        if (board is null) return;
        var orders = RequireArray(board, "orders");
        var changed = false;
        foreach (var snapshot in heads)
        {
            try { changed |= ReconcileDurableHeadOnBoard(snapshot, orders); }
            catch (Exception ex) when (IsOrderIsolationFailure(ex)) { throw IsolateOrder("floor-head", snapshot.OrderStableSyncId, ex); }
        }
        // Tables are refreshed once, and only if at least one head actually changed the board.
        if (changed) RefreshAllTables(board);
    }

    /// <summary>
    /// Courier rows are always reconciled. The delivery list and workflow rows are rebuilt here
    /// only when no board is cached, because otherwise the board pass does it from the board row.
    /// </summary>
    private void ReconcileDurableHeadWithoutBoard(PosOpenOrderSnapshot snapshot, JsonObject? board)
    {
        ReconcileDurableCourierDelivery(snapshot);
        if (board is null &&
            snapshot.OrderType == "Delivery")
        {
            var list = TryArrayBody(DeliveryListKey);
            if (list is not null)
            {
                var existing = FindByGuid(list, "syncId", snapshot.OrderStableSyncId);
                // The list row is rebuilt when it is missing, lacks a positive version, or is not
                // newer than the snapshot. Equal versions are rewritten.
                if (existing is null ||
                    !TryPositiveInt64(existing, "version", out var listVersion) ||
                    listVersion <= snapshot.Version)
                {
                    var listDisplay = _durableOrderDisplayIdentities.GetValueOrDefault(snapshot.OrderStableSyncId);
                    var item = BuildBoardOrder(
                        snapshot,
                        existing,
                        ReadProjectedOrderNotes(snapshot.OrderStableSyncId),
                        existing?["localOperational"] as JsonObject,
                        listDisplay?.CanonicalOrderId);
                    if (listDisplay is not null)
                    {
                        item["orderNumber"] = listDisplay.OrderNumber;
                        item["createdAt"] = listDisplay.CreatedAtUtc.ToString("O");
                    }
                    // The local order number is applied after the display identity, so it takes
                    // precedence over the display's number.
                    if (_durableLocalOrderNumbers.TryGetValue(snapshot.OrderStableSyncId, out var listLocalNumber))
                    {
                        item["orderNumber"] = listLocalNumber;
                    }
                    ReconcileDeliveryListOrder(item);
                }
            }
        }
        // Orders with a local courier assignment keep their workflow rows untouched in this pass.
        if (board is null && !_localCourierAssignments.ContainsKey(snapshot.OrderStableSyncId))
        {
            var durableNotes = ReadProjectedOrderNotes(snapshot.OrderStableSyncId);
            ReconcileDurableWorkflowOrder(KitchenKey, snapshot, kitchen: true, durableNotes);
            ReconcileDurableWorkflowOrder(DeliveryKey, snapshot, kitchen: false, durableNotes);
        }
    }

    /// <summary>
    /// Returns true when the board was modified, including when a terminal order is removed. Every
    /// early false leaves the board, workflow rows and delivery list unchanged.
    /// </summary>
    private bool ReconcileDurableHeadOnBoard(PosOpenOrderSnapshot snapshot, JsonArray orders)
    {
        var existing = FindByGuid(orders, "syncId", snapshot.OrderStableSyncId);
        var transferred = _customerAccountTransferredOrders.Contains(snapshot.OrderStableSyncId);
        // A new row is refused when its table is already held by another occupancy-binding order
        // that is not a yielding paid bill and has not left the table. "Left" means a committed
        // step off the table in simple-trust mode. Otherwise it means a terminal durable head at
        // or above that row's version.
        if (existing is null &&
            snapshot.TableStableSyncId is not null &&
            !IsTerminalRetainedBoardState(snapshot) &&
            snapshot.Status != "PartiallyRefunded" &&
            !transferred &&
            orders.OfType<JsonObject>().Any(other =>
                ReadNullableString(other, "tableSyncId") == snapshot.TableStableSyncId &&
                IsTableOccupancyBindingOrder(other) &&
                !IsYieldingPaidBill(other, snapshot.TableStableSyncId) &&
                !(_simpleTrustTableSteps ?
                    HasCommittedHeadLeftTable(other, snapshot.TableStableSyncId) :
                    _durableLocalCurrentFloorHeads.Any(head =>
                        head.OrderStableSyncId == StringValue(other, "syncId") &&
                        IsTerminalRetainedBoardState(head) &&
                        TryPositiveInt64(other, "version", out var previousVersion) &&
                        head.Version >= previousVersion))))
        {
            return false;
        }
        // With no existing row or no positive version, this is 0, so any snapshot version passes
        // the next guard.
        var currentVersion = existing is not null && TryPositiveInt64(existing, "version", out var version) ? version : 0L;
        if (currentVersion > snapshot.Version) return false;
        var notes = ReadProjectedOrderNotes(snapshot.OrderStableSyncId);
        var localExisting = existing?["localOperational"] as JsonObject;
        _durableOrderDisplayIdentities.TryGetValue(snapshot.OrderStableSyncId, out var display);
        if (display is not null)
        {
            // Refuses when the canonical id is already shown by a different order, or when this
            // row already carries a different positive id, so two rows never share one canonical
            // id.
            if (orders.OfType<JsonObject>().Any(other =>
                    ReadNullableInt32(other, "id") == display.CanonicalOrderId &&
                    StringValue(other, "syncId") != snapshot.OrderStableSyncId))
            {
                return false;
            }
            var occupant = ReadNullableInt32(existing, "id");
            if (occupant.HasValue && occupant.GetValueOrDefault() > 0 && occupant.GetValueOrDefault() != display.CanonicalOrderId)
            {
                return false;
            }
        }
        // A new row for a table the board does not list is not added.
        if (existing is null &&
            snapshot.TableStableSyncId is not null &&
            FindBoardTable(snapshot.TableStableSyncId) is null)
        {
            return false;
        }
        var projected = BuildBoardOrder(snapshot, existing, notes, localExisting, display?.CanonicalOrderId);
        projected["notes"] = notes;
        if (display is not null)
        {
            projected["orderNumber"] = display.OrderNumber;
            projected["createdAt"] = display.CreatedAtUtc.ToString("O");
        }
        if (_durableLocalOrderNumbers.TryGetValue(snapshot.OrderStableSyncId, out var localNumber))
        {
            projected["orderNumber"] = localNumber;
        }
        // Transferred orders are flagged as carrying an unpaid customer-account charge equal to
        // the amount still due, unless the builder already set the flag.
        if (transferred && !BoolValue(projected, "hasCustomerAccountCharge"))
        {
            projected["hasCustomerAccountCharge"] = true;
            projected["isCustomerAccountChargeFullyPaid"] = false;
            projected["customerAccountChargeAmount"] = snapshot.AmountDue;
        }
        // The refund due and any delivery-detail keys the rebuild omits are carried over from the
        // old row; keys the rebuild produced are kept.
        if (existing?["refundDueAmount"] is { } retainedRefund)
            projected["refundDueAmount"] = retainedRefund.DeepClone();
        if (existing?["deliveryDetails"] is JsonObject exactDetails &&
            projected["deliveryDetails"] is JsonObject projectedDetails)
        {
            foreach (var member in exactDetails)
            {
                if (!projectedDetails.ContainsKey(member.Key))
                    projectedDetails[member.Key] = member.Value?.DeepClone();
            }
        }
        // Only on a real version advance: the old version is recorded as the receipt aggregate
        // version when local data existed and none was set, and the predecessor link is dropped.
        if (currentVersion < snapshot.Version)
        {
            if (localExisting is not null && projected["localReceiptAggregateVersion"] is null)
                projected["localReceiptAggregateVersion"] = currentVersion;
            projected.Remove("operationalPredecessor");
        }
        // A terminal snapshot removes the row after releasing its table; if no row existed,
        // nothing is added.
        if (IsTerminalRetainedBoardState(snapshot))
        {
            if (existing is not null)
            {
                ReleaseTableForOrder(existing);
                orders.Remove(existing);
            }
        }
        else if (existing is null) orders.Add(projected); else Replace(orders, existing, projected);
        ReconcileDurableWorkflowOrder(KitchenKey, snapshot, kitchen: true, notes);
        ReconcileDurableWorkflowOrder(DeliveryKey, snapshot, kitchen: false, notes);
        // Runs even for terminal orders, using the projected object that was never placed on the
        // board.
        ReconcileDeliveryListOrder(projected);
        return true;
    }

    /// <summary>
    /// Adds or updates this order's courier row from the local assignment. Rows stamped with a
    /// newer version are left alone.
    /// </summary>
    private void ReconcileDurableCourierDelivery(PosOpenOrderSnapshot snapshot)
    {
        var deliveries = TryArrayBody(CourierActiveDeliveriesKey);
        if (deliveries is null) return;
        var assignment = _localCourierAssignments.GetValueOrDefault(snapshot.OrderStableSyncId);
        // The assignment counts as owned only when it is not ahead of the snapshot and a courier
        // user is known.
        var ownedLocalAssignment = assignment is not null &&
            assignment.Assignment.Version <= snapshot.Version &&
            _courierUserId is not null;
        var sameCourier = ownedLocalAssignment &&
            assignment!.Assignment.CourierUserStableSyncId == _courierUserId;
        // Complete covers the terminal statuses, or a delivered order with at most 0.01 left due.
        var complete = snapshot.Status is "Completed" or
            "Cancelled" or
            "Refunded" or
            "Merged" ||
            (snapshot.IsActuallyDelivered &&
             snapshot.AmountDue <= 0.01m);
        var projectionAddress = assignment?.BoundContact?.DeliveryAddress;
        // The bound address is dropped when it equals the occurred contact's first line or its
        // non-empty parts joined by ", ". It then overrides rows only when it really differs.
        if (projectionAddress is not null &&
            assignment!.Contact is { } occurredAddress &&
            (projectionAddress == occurredAddress.AddressLine1 ||
             projectionAddress == string.Join(", ", new[]
             {
                 occurredAddress.AddressLine1,
                 occurredAddress.AddressLine2,
                 occurredAddress.District,
                 occurredAddress.City,
                 occurredAddress.PostalCode,
             }.Where(value => !string.IsNullOrEmpty(value)))))
        {
            projectionAddress = null;
        }
        // A row is created only for the current courier, on an open order with contact data and no
        // existing row. orderId falls back through the assignment, display identity and retained
        // operational orders to 0.
        if (sameCourier && !complete &&
            assignment!.Contact is { } newAddress &&
            !deliveries.OfType<JsonObject>().Any(row => StringValue(row, "orderSyncId") == snapshot.OrderStableSyncId))
        {
            var latestDisplay = _durableOrderDisplayIdentities.GetValueOrDefault(snapshot.OrderStableSyncId);
            deliveries.Add(new JsonObject
            {
                ["orderId"] = assignment.CanonicalOrderId ??
                    latestDisplay?.CanonicalOrderId ??
                    (_retainedCurrentOperationalOrders.FirstOrDefault(order =>
                        order.State.Order.OrderStableSyncId == snapshot.OrderStableSyncId)?.CanonicalOrderId ?? 0),
                ["syncId"] = snapshot.OrderStableSyncId,
                ["orderSyncId"] = snapshot.OrderStableSyncId,
                ["orderNumber"] = _durableLocalOrderNumbers.GetValueOrDefault(snapshot.OrderStableSyncId) ??
                    latestDisplay?.OrderNumber,
                ["customerName"] = assignment.CustomerName,
                ["customerPhone"] = assignment.CustomerPhone,
                ["address"] = projectionAddress ?? string.Join(", ", new[] { newAddress.AddressLine1, newAddress.AddressLine2 }
                    .Where(value => !string.IsNullOrEmpty(value))),
                ["addressLine1"] = projectionAddress ?? newAddress.AddressLine1,
                ["addressLine2"] = projectionAddress is null ? newAddress.AddressLine2 : null,
                ["district"] = projectionAddress is null ? newAddress.District : null,
                ["city"] = projectionAddress is null ? newAddress.City : null,
                ["deliveryNotes"] = assignment.BoundContact?.DeliveryNotes ?? newAddress.DeliveryNotes,
                ["assignedAt"] = assignment.CreatedAtUtc,
                ["estimatedDeliveryTime"] = newAddress.EstimatedDeliveryMinutes is { } minutes && assignment.CreatedAtUtc is { } assigned
                    ? assigned.AddMinutes(minutes) : null,
            });
        }
        foreach (var row in deliveries.OfType<JsonObject>()
            .Where(row => StringValue(row, "orderSyncId") == snapshot.OrderStableSyncId)
            .ToArray())
        {
            if (TryPositiveInt64(row, "version", out var rowVersion) &&
                rowVersion > snapshot.Version)
            {
                continue;
            }
            // A complete order, or one owned by another courier, loses every row that is not newer
            // than the snapshot.
            if (complete || (ownedLocalAssignment && !sameCourier))
            {
                deliveries.Remove(row);
                continue;
            }
            // The bound address overwrites rows stamped before the binding version, or rows with
            // no positive version. The split address fields are cleared because the bound address
            // is a single line.
            if (projectionAddress is not null &&
                (!TryPositiveInt64(row, "version", out var addressVersion) ||
                 addressVersion < assignment!.BoundAtVersion))
            {
                row["address"] = projectionAddress;
                row["addressLine1"] = projectionAddress;
                row["addressLine2"] = null;
                row["district"] = null;
                row["city"] = null;
                row["customerName"] = assignment.CustomerName;
                row["customerPhone"] = assignment.CustomerPhone;
                if (assignment.BoundContact?.DeliveryNotes is { } instructions)
                    row["deliveryNotes"] = instructions;
            }
            // Version and money fields always follow the snapshot. isPaid uses the same 0.01
            // tolerance as completion.
            row["version"] = snapshot.Version;
            row["deliveryStatus"] = snapshot.DeliveryStatus;
            row["amount"] = snapshot.FinalAmount;
            row["amountPaid"] = snapshot.AmountPaid;
            row["amountDue"] = snapshot.AmountDue;
            row["isPaid"] = snapshot.AmountDue <= 0.01m;
            row["isPrePaid"] = snapshot.IsPrePaid;
        }
    }

    /// <summary>
    /// Replaces all of an order's rows in one workflow body with one row per non-canceled item.
    /// </summary>
    private void ReconcileDurableWorkflowOrder(
        string requestKey,
        PosOpenOrderSnapshot snapshot,
        bool kitchen,
        string? notes)
    {
        var body = TryArrayBody(requestKey);
        if (body is null) return;
        var matches = body.OfType<JsonObject>().Where(row => StringValue(row, "orderSyncId") == snapshot.OrderStableSyncId).ToArray();
        // Kitchen rows are never replaced once any exist for the order. Delivery rows are replaced
        // unless one is newer than the snapshot.
        if (matches.Any(row => kitchen || (TryPositiveInt64(row, "version", out var version) && version > snapshot.Version))) return;
        foreach (var stale in matches)
        {
            RemoveTrackedWorkflowItem(stale, requestKey);
            body.Remove(stale);
        }
        // Prefers the board row's id, then the first orderId among the removed rows, else 0.
        var tableId = ReadNullableInt32(FindBoardOrder(snapshot.OrderStableSyncId), "id") ?? matches.Select(row => ReadNullableInt32(row, "orderId")).FirstOrDefault(id => id.HasValue) ?? 0;
        foreach (var item in snapshot.Items.Where(item => !item.IsCanceled))
        {
            // The trusted kitchen hash is attached only when a trusted kitchen snapshot exists. A
            // canonical order hash is attached only for delivery-body rows of non-Delivery orders.
            var projected = BuildWorkflowItemCore(snapshot, item, tableId, null, kitchen, notes, kitchen && HasTrustedKitchenSnapshot ? TrustedKitchenSnapshotSha256 : null, !kitchen && snapshot.OrderType != "Delivery" ? HybridEdgePosDeliveryLifecycleKernelEvidenceEvaluatorV2.ComputeCanonicalOrderSnapshotHash(snapshot, _businessId) : null);
            var existingItem = matches.FirstOrDefault(row => StringValue(row, "syncId") == item.OrderItemStableSyncId);
            if (existingItem is not null)
            {
                // Identity and menu fields from the removed row for the same item are carried onto
                // the rebuilt row when present.
                foreach (var member in new[] { "id", "productId", "menuId", "menuName", "customerName", "orderSource" })
                {
                    var value = existingItem[member];
                    if (value is not null) projected[member] = value.DeepClone();
                }
            }
            body.Add(projected);
            TrackProjectedWorkflowItem(projected, requestKey);
        }
    }
}
