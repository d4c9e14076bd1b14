/*
 * Projects retained offline POS orders into the floor bundle's table board, kitchen and delivery
 * rows. BuildBoardOrder and ReplaceWorkflowOrder turn a PosOpenOrderSnapshot into board-order JSON
 * and workflow rows. ReconcileRetainedCurrentOperationalFloorOrders runs three predicates for each
 * retained order against the current bundle bodies. It then may release a terminal board order,
 * replace a locally created one, or rebuild both workflow lists. For each order that passed, it
 * records lineage and the order version in `_state`. CompleteWorkflowOrderNumbers then copies
 * board order numbers onto workflow and delivery-list rows whose number is still blank.
 */
using DraviLin.PosKernel;
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Builds a board order by deep-cloning `existing`, so the caller's node is left unchanged, or
    /// by starting a new skeleton when there is none. Snapshot fields are then laid over it. Fields
    /// taken only from optional arguments keep their existing values when those arguments are null.
    /// </summary>
    private JsonObject BuildBoardOrder(
        PosOpenOrderSnapshot snapshot,
        JsonObject? existing,
        string? notes,
        JsonObject? localOperational,
        int? knownCanonicalOrderId = null,
        string? customerDisplayName = null,
        DateTimeOffset? scheduledForUtc = null)
    {
        // A known canonical id must be positive and must not contradict a positive id already on
        // `existing`. For example, 42 against an existing id of 17 throws. 42 against an id of 0,
        // or no id at all, passes and is written below.
        if (knownCanonicalOrderId is { } canonicalOrderId &&
            (canonicalOrderId <= 0 ||
             ReadNullableInt32(existing, "id") is > 0 and var existingOrderId &&
             existingOrderId != canonicalOrderId))
        {
            throw InvalidOverlay();
        }

        // The skeleton's createdAt is the earliest item timestamp, in round-trip "O" format, or
        // null when no item has one.
        var order = existing?.DeepClone() as JsonObject ?? new JsonObject
        {
            ["id"] = 0,
            ["syncId"] = snapshot.OrderStableSyncId,
            ["orderNumber"] = string.Empty,
            ["businessId"] = _businessId,
            ["customerName"] = null,
            ["customerId"] = null,
            ["createdAt"] = snapshot.Items.Where(item => item.CreatedAtUtc is not null)
                                .Select(item => item.CreatedAtUtc).Min()?.ToString("O")
        };
        // Only a positive known id overrides; otherwise the cloned id, or 0 for a new skeleton,
        // stays.
        if (knownCanonicalOrderId is > 0)
        {
            order["id"] = knownCanonicalOrderId.Value;
        }
        if (customerDisplayName is not null)
        {
            order["customerName"] = customerDisplayName;
        }
        // The schedule is stored in UTC. With no argument, any scheduledForUtc on the clone is
        // kept.
        if (scheduledForUtc is { } upstreamScheduledForUtc)
        {
            order["scheduledForUtc"] = upstreamScheduledForUtc.ToUniversalTime().ToString("O");
        }

        // Table fields come from the board table found by sync id. When no table matches, tableId,
        // tableName and tableAreaName end up null.
        var table = FindBoardTable(snapshot.TableStableSyncId);
        order["tableId"] = ReadNullableInt32(table, "id");
        order["tableSyncId"] = snapshot.TableStableSyncId;
        order["tableName"] = ReadNullableString(table, "name");
        order["tableAreaName"] = ReadNullableString(table, "areaName");
        order["orderType"] = snapshot.OrderType;
        order["status"] = snapshot.Status;
        order["totalAmount"] = snapshot.TotalAmount;
        order["discountAmount"] = snapshot.DiscountAmount;
        order["taxAmount"] = snapshot.TaxAmount;
        order["finalAmount"] = snapshot.FinalAmount;
        order["amountPaid"] = snapshot.AmountPaid;
        order["amountDue"] = snapshot.AmountDue;
        order["changeAmount"] = snapshot.ChangeAmount;
        // refundDueAmount is reset to 0 on every build, whatever the clone held.
        order["refundDueAmount"] = 0m;
        order["isPrePaid"] = snapshot.IsPrePaid;
        order["version"] = snapshot.Version;
        // Null notes fall back to the notes already on `existing`.
        order["notes"] = notes ?? ReadNullableString(existing, "notes");
        // orderId is read after the id override above, so it carries the canonical id when one is
        // known, else 0.
        order["deliveryDetails"] = HasDeliveryState(snapshot)
            ? new JsonObject
            {
                ["orderId"] = ReadNullableInt32(order, "id") ?? 0,
                ["deliveryStatus"] = snapshot.DeliveryStatus,
                ["isDeliveryWorkflowBypassed"] = snapshot.IsDeliveryWorkflowBypassed,
                ["isActuallyDeliveredToCustomer"] = snapshot.IsActuallyDelivered
            }
            : null;
        order["hasOperationalWork"] = snapshot.Items.Any(IsOperationalItem);
        // Both gap flags count only visible items whose preparation status is exactly the given
        // string.
        order["kitchenGap"] = snapshot.Items.Any(item =>
            IsVisibleItem(item) && item.PreparationStatus == "Pending");
        order["deliveryGap"] = snapshot.Items.Any(item =>
            IsVisibleItem(item) && item.PreparationStatus == "ReadyForDelivery");
        // hasWaitingItems is present only when true. It is removed otherwise so that a flag cloned
        // from `existing` cannot outlive the waiting items.
        if (snapshot.Items.Any(item =>
            IsVisibleItem(item) && PosHeldLineRule.IsWaiting(item)))
        {
            order["hasWaitingItems"] = true;
        }
        else
        {
            order.Remove("hasWaitingItems");
        }
        // The index counts only visible items. Each item is paired with the prior board item that
        // has the same syncId, so values from earlier builds can be carried into BuildBoardItem.
        order["items"] = new JsonArray(snapshot.Items
            .Where(IsVisibleItem)
            .Select((item, index) => (JsonNode)BuildBoardItem(
                item,
                ReadNullableInt32(order, "id") ?? 0,
                index,
                ((existing?["items"] as JsonArray)?.OfType<JsonObject>()
                    .FirstOrDefault(old => StringValue(old, "syncId") ==
                    item.OrderItemStableSyncId))))
            .ToArray());
        // When no local operational object is passed, a localOperational already on the clone is
        // left as is.
        if (localOperational is not null)
        {
            order["localOperational"] = localOperational.DeepClone();
        }
        return order;
    }

    /// <summary>
    /// Rebuilds one workflow list for a single overlay entry. Rows carrying the entry's
    /// clientRequestId are dropped, then one row is added per eligible item. If the list body is
    /// missing, nothing happens.
    /// </summary>
    private void ReplaceWorkflowOrder(
        string requestKey,
        PosOpenOrderSnapshot snapshot,
        HybridEdgeAggregateOverlayEntryV2 entry,
        bool kitchen,
        string? notes)
    {
        if (TryArrayBody(requestKey) is not { } rows)
        {
            return;
        }
        // The matches are copied with ToArray before any removal, so the array is not changed
        // while it is being enumerated.
        foreach (var stale in rows.OfType<JsonObject>().Where(item =>
                        StringValue(item, "clientRequestId") == entry.Identity.ClientRequestId).ToArray())
        {
            rows.Remove(stale);
        }
        // An item without its own order sync id counts as part of the snapshot order. Kitchen
        // takes Pending or InPreparation, and delivery takes Ready or ReadyForDelivery. Quantity
        // minus returned quantity must stay positive, so 3 ordered with 3 returned is skipped.
        // Ordinal sorting keeps the row order stable between runs.
        foreach (var item in snapshot.Items.Where(candidate =>
                        (candidate.OrderStableSyncId ?? snapshot.OrderStableSyncId) == snapshot.OrderStableSyncId &&
                        (kitchen
                            ? candidate.PreparationStatus is "Pending" or "InPreparation"
                            : candidate.PreparationStatus is "Ready" or "ReadyForDelivery") &&
                        IsPendingEligibleWorkflowStatus(candidate.Status) &&
                        candidate.DeliveryStatus is not ("Delivered" or "Cancelled") &&
                        !candidate.IsCancellationRequested &&
                        candidate.Quantity - candidate.ReturnedQuantity > 0)
                        .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal))
        {
            var built = BuildWorkflowItem(snapshot, item, entry, kitchen, notes);
            rows.Add(built);
            TrackProjectedWorkflowItem(built, requestKey);
        }
    }

    /// <summary>
    /// Works only on floor bundles that have retained orders. Every predicate for an order is
    /// evaluated before any mutation for that order. Each predicate therefore sees changes from
    /// earlier orders in the loop but none of its own.
    /// </summary>
    private void ReconcileRetainedCurrentOperationalFloorOrders(
        ImmutableArray<HybridEdgeOfflineReadLineageV1>.Builder lineage)
    {
        ArgumentNullException.ThrowIfNull(lineage);
        if (_bundleType != FloorBundle || _retainedCurrentOperationalOrders.Length == 0)
        {
            return;
        }

        foreach (var retained in _retainedCurrentOperationalOrders)
        {
            var snapshot = retained.State.Order;
            var currentBinding = ShouldReconcileRetainedWorkflowOrder(retained, snapshot);
            var localCreateBinding =
                ShouldReconcileRetainedLocalCreateBoardOrder(retained, snapshot);
            var terminalRemoval =
                ShouldRemoveRetainedTerminalBoardOrder(retained, snapshot);
            if (!currentBinding && !localCreateBinding && !terminalRemoval)
            {
                continue;
            }

            // The retained canonical notes serve as the order number and are passed into the
            // replacements below.
            var canonicalOrderNumber = retained.State.HasCanonicalNotes
                                           ? retained.State.CanonicalNotes
                                           : null;
            // A resolved missing-order note is overwritten only when its version is not newer than
            // the snapshot. For example, a note at version 5 with a snapshot at 7 is replaced by
            // one at version 7. A note at version 9 is kept.
            if (retained.State.HasCanonicalNotes &&
                _resolvedMissingOrderNotes.TryGetValue(
                    snapshot.OrderStableSyncId,
                    out var missingOrderNote) &&
                missingOrderNote.Version <= snapshot.Version)
            {
                _resolvedMissingOrderNotes[snapshot.OrderStableSyncId] =
                    new HybridEdgeLocalOperationalOrderNoteSnapshot(
                        canonicalOrderNumber,
                        snapshot.OrderStableSyncId,
                        snapshot.Version);
            }
            // Terminal removal wins over the local-create replacement. The workflow rebinding
            // below runs independently of both.
            if (terminalRemoval)
            {
                ReleaseRetainedTerminalBoardOrder(retained, snapshot);
            }
            else if (localCreateBinding)
            {
                ReplaceRetainedLocalCreateBoardOrder(retained, canonicalOrderNumber);
            }
            if (currentBinding)
            {
                ReplaceRetainedWorkflowOrder(
                    KitchenKey,
                    retained,
                    kitchen: true,
                    canonicalOrderNumber);
                ReplaceRetainedWorkflowOrder(
                    DeliveryKey,
                    retained,
                    kitchen: false,
                    canonicalOrderNumber);
            }
            // Lineage and the version are recorded only for orders that passed at least one
            // predicate.
            lineage.AddRange(retained.FoldedTailLineage);
            RegisterRetainedWorkflowOrderVersion(snapshot);
        }
    }

    /// <summary>
    /// Keeps the highest version seen for the order aggregate. For example, a stored 9 with a
    /// snapshot at 7 returns early, while an equal or lower stored value is set to the snapshot
    /// version.
    /// </summary>
    private void RegisterRetainedWorkflowOrderVersion(PosOpenOrderSnapshot snapshot)
    {
        var key = new AggregateKey("order", snapshot.OrderStableSyncId);
        if (Versions.TryGetValue(key, out var current) && current > snapshot.Version)
        {
            return;
        }

        _state = _state with { Versions = Versions.SetItem(key, snapshot.Version) };
    }

    /// <summary>
    /// Fills blank order numbers from the board order matched by sync id, on floor bundles only. A
    /// row is filled only when its sync id is a canonical GUID, the board order exists, and the
    /// board order number is not blank. A row with a positive order id must also match the board
    /// order's id. Rows with id 0 or none are matched by sync id alone.
    /// </summary>
    private void CompleteWorkflowOrderNumbers()
    {
        if (_bundleType != FloorBundle)
        {
            return;
        }

        foreach (var requestKey in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(requestKey) is not { } rows)
            {
                continue;
            }

            foreach (var row in rows.OfType<JsonObject>())
            {
                if (!string.IsNullOrWhiteSpace(ReadNullableString(row, "orderNumber")))
                {
                    continue;
                }

                var orderSyncId = ReadNullableString(row, "orderSyncId");
                if (orderSyncId is null || !IsCanonicalGuid(orderSyncId))
                {
                    continue;
                }

                var order = FindBoardOrder(orderSyncId);
                if (order is null)
                {
                    continue;
                }

                if (ReadNullableInt32(row, "orderId") is > 0 and var orderId &&
                    ReadNullableInt32(order, "id") != orderId)
                {
                    continue;
                }

                if (ReadNullableString(order, "orderNumber") is { } orderNumber &&
                    !string.IsNullOrWhiteSpace(orderNumber))
                {
                    row["orderNumber"] = orderNumber;
                }
            }
        }

        // The delivery list holds orders rather than items, so it is keyed by "syncId" and "id"
        // instead of "orderSyncId" and "orderId".
        if (TryArrayBody(DeliveryListKey) is not { } activeOrders)
        {
            return;
        }

        foreach (var activeOrder in activeOrders.OfType<JsonObject>())
        {
            if (!string.IsNullOrWhiteSpace(ReadNullableString(activeOrder, "orderNumber")))
            {
                continue;
            }

            var orderSyncId = ReadNullableString(activeOrder, "syncId");
            if (orderSyncId is null || !IsCanonicalGuid(orderSyncId))
            {
                continue;
            }

            var order = FindBoardOrder(orderSyncId);
            if (order is null)
            {
                continue;
            }

            if (ReadNullableInt32(activeOrder, "id") is > 0 and var orderId &&
                ReadNullableInt32(order, "id") != orderId)
            {
                continue;
            }

            if (ReadNullableString(order, "orderNumber") is { } orderNumber &&
                !string.IsNullOrWhiteSpace(orderNumber))
            {
                activeOrder["orderNumber"] = orderNumber;
            }
        }
    }

    /// <summary>
    /// Decides whether the kitchen and delivery rows of a retained order need rebuilding. Matching
    /// rows are gathered per list first. With no matches anywhere, the decision rests on restore
    /// eligibility. With matches, any newer version or conflicting identity vetoes the rebuild.
    /// Otherwise it returns true once any list needs restoring.
    /// </summary>
    private bool ShouldReconcileRetainedWorkflowOrder(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        PosOpenOrderSnapshot snapshot)
    {
        var sources = new List<(bool Kitchen, JsonArray Rows, JsonObject[] Matches)>();
        foreach (var (requestKey, kitchen) in
                 new[] { (KitchenKey, true), (DeliveryKey, false) })
        {
            if (TryArrayBody(requestKey) is not { } rows)
            {
                continue;
            }

            sources.Add((
                kitchen,
                rows,
                rows.OfType<JsonObject>()
                    .Where(item => IsRetainedWorkflowSourceOrder(
                        item,
                        retained.CanonicalOrderId,
                        snapshot.OrderStableSyncId))
                    .ToArray()));
        }

        if (!sources.Any(source => source.Matches.Length > 0))
        {
            // With no rows to compare, only orders that supersede the selected signed floor source
            // or have durable local membership can be restored. They also need no identity
            // conflict in any list and at least one eligible item.
            if (!retained.SupersedesSelectedSignedFloorSource &&
                !retained.HasDurableLocalMembership)
            {
                return false;
            }

            return IsAbsentSignedFloorRestoreEligible(snapshot) &&
                   sources.All(source => !HasConflictingRetainedWorkflowIdentity(
                       source.Rows,
                       retained.CanonicalOrderId,
                       snapshot.OrderStableSyncId)) &&
                   sources.Any(source => snapshot.Items.Any(item =>
                       IsEligibleWorkflowItem(snapshot, item, source.Kitchen)));
        }

        var restoredEligibleItems = false;
        foreach (var source in sources)
        {
            var eligibleItems = snapshot.Items
                .Where(item => IsEligibleWorkflowItem(snapshot, item, source.Kitchen))
                .ToArray();
            // A list with no matches, while the other list has some, needs restoring when the
            // snapshot has eligible items for it.
            if (source.Matches.Length == 0)
            {
                if (sources.Any(current => current.Matches.Length > 0) &&
                    eligibleItems.Length > 0)
                {
                    restoredEligibleItems = true;
                }
                continue;
            }

            // A row holding a newer order or item version, or a conflicting identity, means the
            // rows are ahead of the snapshot. The whole order is then left alone.
            if (source.Matches.Any(item =>
                    TryPositiveInt64(item, "orderVersion", out var version) &&
                    version > snapshot.Version) ||
                HasNewerRetainedWorkflowItemVersion(source.Matches, snapshot) ||
                HasConflictingRetainedWorkflowIdentity(
                    source.Rows,
                    retained.CanonicalOrderId,
                    snapshot.OrderStableSyncId))
            {
                return false;
            }
            var sourceMatches = RetainedWorkflowMatchesSnapshot(
                source.Matches,
                snapshot,
                source.Kitchen);
            // Rows that differ from the snapshot's eligible items mark the order for rebuild.
            if (!sourceMatches)
            {
                restoredEligibleItems = true;
                continue;
            }
            // Rows that already match only need rebuilding when a non-blank canonical number
            // differs from one of their order numbers.
            if (string.IsNullOrWhiteSpace(retained.CanonicalOrderNumber) ||
                !source.Matches.Any(item =>
                    !string.Equals(
                        ReadNullableString(item, "orderNumber"),
                        retained.CanonicalOrderNumber,
                        StringComparison.Ordinal)))
            {
                continue;
            }
            restoredEligibleItems = true;
        }

        return restoredEligibleItems;
    }

    /// <summary>
    /// Rules out finished or delivered orders. It requires at least one operational, non-refunded
    /// item that has not bypassed preparation.
    /// </summary>
    private static bool IsAbsentSignedFloorRestoreEligible(PosOpenOrderSnapshot snapshot)
        => snapshot.Status is not ("Completed" or "Cancelled" or "Refunded"
                               or "Merged" or "Delivered") &&
           !snapshot.IsActuallyDelivered &&
           !string.Equals(
               snapshot.DeliveryStatus,
               "Delivered",
               StringComparison.Ordinal) &&
           snapshot.Items.Any(item =>
               IsOperationalItem(item) &&
               !item.IsPreparationWorkflowBypassed &&
               !string.Equals(item.Status, "Refunded", StringComparison.Ordinal));

    /// <summary>
    /// Allows a locally created board order to be replaced only when there is no customer or
    /// open-account ledger history and the snapshot is restore-eligible. A board order with the
    /// same sync id must not carry another positive canonical id. It must also hold a positive
    /// version older than the snapshot: 4 against 6 passes, while a missing version fails.
    /// </summary>
    private bool ShouldReconcileRetainedLocalCreateBoardOrder(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        PosOpenOrderSnapshot snapshot)
    {
        if ((!retained.SupersedesSelectedSignedFloorSource &&
             !retained.HasDurableLocalMembership) ||
            retained.State.HasCustomerOrOpenAccountLedgerHistory ||
            !IsAbsentSignedFloorRestoreEligible(snapshot) ||
            TryObjectBody(TableBoardKey) is not { } board)
        {
            return false;
        }

        var orders = RequireArray(board, "orders");
        var existing = FindByGuid(orders, "syncId", snapshot.OrderStableSyncId);
        if (existing is not null)
        {
            if (ReadNullableInt32(existing, "id") is > 0 and var existingCanonicalId &&
                existingCanonicalId != retained.CanonicalOrderId)
            {
                return false;
            }
            if (!TryPositiveInt64(existing, "version", out var existingVersion) ||
                existingVersion >= snapshot.Version)
            {
                return false;
            }
        }

        // An order without a table cannot collide with table occupancy. An unknown table, or one
        // without an id, blocks the replacement. Otherwise another sync id's binding order on the
        // same table blocks it.
        if (snapshot.TableStableSyncId is not { } tableSyncId)
        {
            return true;
        }
        if (FindBoardTable(tableSyncId) is not { } table ||
            ReadNullableInt32(table, "id") is not { } tableId)
        {
            return false;
        }
        return !orders.OfType<JsonObject>().Any(order =>
            !string.Equals(
                StringValue(order, "syncId"),
                snapshot.OrderStableSyncId,
                StringComparison.Ordinal) &&
            ReadNullableInt32(order, "tableId") == tableId &&
            IsTableOccupancyBindingOrder(order));
    }

    /// <summary>
    /// Unlike the local-create path, durable membership alone is not enough here. The board order
    /// must exist with exactly the canonical id and an older positive version. Its table must not
    /// be bound by another order.
    /// </summary>
    private bool ShouldRemoveRetainedTerminalBoardOrder(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        PosOpenOrderSnapshot snapshot)
    {
        if (!retained.SupersedesSelectedSignedFloorSource ||
            retained.State.HasCustomerOrOpenAccountLedgerHistory ||
            !IsTerminalRetainedBoardState(snapshot) ||
            TryObjectBody(TableBoardKey) is not { } board)
        {
            return false;
        }
        var orders = RequireArray(board, "orders");
        var existing = FindByGuid(orders, "syncId", snapshot.OrderStableSyncId);
        if (existing is null ||
            ReadNullableInt32(existing, "id") != retained.CanonicalOrderId ||
            !TryPositiveInt64(existing, "version", out var existingVersion) ||
            existingVersion >= snapshot.Version)
        {
            return false;
        }
        if (ReadNullableInt32(existing, "tableId") is not { } tableId)
        {
            return true;
        }
        return !orders.OfType<JsonObject>().Any(order =>
            !string.Equals(
                StringValue(order, "syncId"),
                snapshot.OrderStableSyncId,
                StringComparison.Ordinal) &&
            ReadNullableInt32(order, "tableId") == tableId &&
            IsTableOccupancyBindingOrder(order));
    }

    /// <summary>
    /// "Delivered" is not terminal here, although restore eligibility excludes it.
    /// </summary>
    private static bool IsTerminalRetainedBoardState(PosOpenOrderSnapshot snapshot)
        => snapshot.Status is "Completed" or "Cancelled" or "Refunded" or "Merged";

    /// <summary>
    /// Rechecks the removal conditions and throws InvalidOverlay if the board changed. The local
    /// operational binding is stamped before the table is released and the order is removed.
    /// </summary>
    private void ReleaseRetainedTerminalBoardOrder(
        HybridEdgeRetainedCurrentOperationalOrderV1 retained,
        PosOpenOrderSnapshot snapshot)
    {
        var existing = FindBoardOrder(snapshot.OrderStableSyncId) ?? throw InvalidOverlay();
        if (ReadNullableInt32(existing, "id") != retained.CanonicalOrderId ||
            !TryPositiveInt64(existing, "version", out var currentVersion) ||
            currentVersion >= snapshot.Version)
        {
            throw InvalidOverlay();
        }
        existing["localOperational"] = BuildLocalOperationalBinding(
            retained.LocalProvenance.LocalOperational);
        ReleaseTableForOrder(existing);
        RemoveBoardOrder(snapshot.OrderStableSyncId);
    }
}
