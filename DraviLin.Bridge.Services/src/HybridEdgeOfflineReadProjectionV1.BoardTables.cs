/*
 * Projects offline edits onto a table-board JSON body, which holds "orders" and "tables" arrays,
 * and onto the kitchen and delivery item lists. Orders, tables and workflow items are found by
 * their "syncId". Customer-account charge fields are read from and written to board orders, and a
 * customer balance overlay entry is checked against the operation's primary entry.
 * RefreshAllTables then decides which order occupies each table, using durable floor heads and the
 * bill-yield rule, and ApplyTableOrder writes the table fields. Nodes are changed in place,
 * tombstones are added to _state, and malformed data throws the InvalidOverlay exception.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Orders.Tables;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Returns null when no board body is available. FindByGuid throws if two orders share the id.
    /// </summary>
    private JsonObject? FindBoardOrder(string orderId)
    {
        return TryObjectBody(TableBoardKey) is { } board
            ? FindByGuid(RequireArray(board, "orders"), "syncId", orderId)
            : null;
    }

    /// <summary>
    /// Has three outcomes: false when the property is absent, true with a null id when it is an
    /// explicit JSON null, and true with the id when it is a canonical GUID. A non-string value or
    /// a non-canonical string throws.
    /// </summary>
    private static bool TryReadBoardCustomerSyncId(JsonObject order, out string? customerStableSyncId)
    {
        customerStableSyncId = null;
        if (!order.ContainsKey("customerSyncId"))
        {
            return false;
        }

        // An explicit null means the field is present but cleared, which is distinct from an
        // absent field.
        if (order["customerSyncId"] is null)
        {
            return true;
        }

        // GetValue<string> throws InvalidOperationException for a non-string node such as a
        // number, and that is reported as an invalid overlay.
        try
        {
            customerStableSyncId = order["customerSyncId"]!.GetValue<string>();
        }
        catch (InvalidOperationException)
        {
            throw InvalidOverlay();
        }

        if (!IsCanonicalGuid(customerStableSyncId))
        {
            throw InvalidOverlay();
        }

        return true;
    }

    /// <summary>
    /// The flag and the source-id list are treated as a pair. If both are absent, or both resolve
    /// to null, the result is false with a null state. If only one of them has a value, the method
    /// throws.
    /// </summary>
    private static bool TryReadBoardCustomerAccountChargeState(
        JsonObject order,
        out HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.CustomerAccountChargeStateV2? state)
    {
        state = null;
        bool hasField = order.ContainsKey("hasActiveCustomerAccountCharge");
        bool hasSourcesField = order.ContainsKey("customerAccountSettlementPaymentSourceOperationIds");
        if (!hasField && !hasSourcesField)
        {
            return false;
        }

        if (!hasField || !hasSourcesField ||
            order["hasActiveCustomerAccountCharge"] is null ||
            order["customerAccountSettlementPaymentSourceOperationIds"] is null)
        {
            // The JsonObject indexer returns null for a missing key. So one absent field together
            // with one explicit null also counts as "both null" and returns false.
            if (order["hasActiveCustomerAccountCharge"] is null &&
                order["customerAccountSettlementPaymentSourceOperationIds"] is null)
            {
                return false;
            }

            throw InvalidOverlay();
        }

        bool hasActiveCharge;
        try
        {
            hasActiveCharge = order["hasActiveCustomerAccountCharge"]!.GetValue<bool>();
        }
        catch (InvalidOperationException)
        {
            throw InvalidOverlay();
        }

        // A string, number or object in place of the array fails this cast and is rejected.
        JsonArray? sourceArray = order["customerAccountSettlementPaymentSourceOperationIds"] as JsonArray;
        if (sourceArray is null)
        {
            throw InvalidOverlay();
        }

        ImmutableHashSet<string>.Builder sourceIds = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
        foreach (JsonNode? sourceNode in sourceArray)
        {
            string? sourceId;
            try
            {
                sourceId = sourceNode?.GetValue<string>();
            }
            catch (InvalidOperationException)
            {
                throw InvalidOverlay();
            }

            // Add runs only after the GUID check passes, and it returns false for an id already
            // present under ordinal comparison. So a list that repeats the same GUID twice throws,
            // because duplicates are rejected.
            if (!IsCanonicalGuid(sourceId) || !sourceIds.Add(sourceId!))
            {
                throw InvalidOverlay();
            }
        }

        state = new HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.CustomerAccountChargeStateV2(
            hasActiveCharge,
            sourceIds.ToImmutable(),
            false);
        return true;
    }

    /// <summary>
    /// Writes the charge pair back in the shape TryReadBoardCustomerAccountChargeState accepts. A
    /// state with a null flag or a null id set cannot be written and throws.
    /// </summary>
    private static void WriteBoardCustomerAccountChargeState(
        JsonObject order,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.CustomerAccountChargeStateV2 state)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(state);

        bool hasActiveCharge = state.HasActiveCustomerAccountCharge ?? throw InvalidOverlay();
        ImmutableHashSet<string> sourceIds = state.CustomerAccountSettlementPaymentSourceOperationIds ??
            throw InvalidOverlay();
        JsonArray sourceArray = [];
        // Ids are written in ordinal order, so the JSON output is the same whatever order the set
        // enumerates in.
        foreach (string sourceId in sourceIds.OrderBy(value => value, StringComparer.Ordinal))
        {
            if (!IsCanonicalGuid(sourceId))
            {
                throw InvalidOverlay();
            }

            sourceArray.Add(JsonValue.Create(sourceId));
        }

        order["hasActiveCustomerAccountCharge"] = hasActiveCharge;
        order["customerAccountSettlementPaymentSourceOperationIds"] = sourceArray;
        // The summary flags are written only when there is an active charge, when there are any
        // settlement sources, or when the order is already flagged. Example: active false with one
        // source id sets hasCustomerAccountCharge to true and isCustomerAccountChargeFullyPaid to
        // true. If none of the three conditions holds, both summary fields keep their existing
        // values.
        if (hasActiveCharge ||
            sourceIds.Count > 0 ||
            BoolValue(order, "hasCustomerAccountCharge"))
        {
            order["hasCustomerAccountCharge"] = true;
            order["isCustomerAccountChargeFullyPaid"] = !hasActiveCharge;
        }
    }

    /// <summary>
    /// Returns null when the operation has no customer balance entry and throws when it has more
    /// than one. Take(2) stops the scan as soon as a second entry is found.
    /// </summary>
    private (HybridEdgeAggregateOverlayEntryV2 BalanceEntry, HybridEdgeCustomerBalanceOverlayPayloadV1 Payload)?
        ReadExactCustomerFinancialOverlay(
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation,
            HybridEdgeAggregateOverlayEntryV2 primary)
    {
        ArgumentNullException.ThrowIfNull(fullOperation);
        ArgumentNullException.ThrowIfNull(primary);
        HybridEdgeAggregateOverlayEntryV2[] balanceEntries = fullOperation
            .Where(candidate =>
                candidate.AggregateType == "customer" &&
                candidate.PayloadKind == "pos-customer-balance-overlay-v1")
            .Take(2)
            .ToArray();
        if (balanceEntries.Length == 0)
        {
            return null;
        }

        if (balanceEntries.Length != 1)
        {
            throw InvalidOverlay();
        }

        HybridEdgeAggregateOverlayEntryV2 entry = balanceEntries[0];
        // The balance entry must carry exactly the primary entry's identity and hashes before its
        // payload is trusted.
        if (!string.Equals(entry.OperationId, primary.OperationId, StringComparison.Ordinal) ||
            !string.Equals(entry.ReceiptId, primary.ReceiptId, StringComparison.Ordinal) ||
            entry.LocalSequence != primary.LocalSequence ||
            entry.BusinessId != primary.BusinessId ||
            !string.Equals(entry.NodeId, primary.NodeId, StringComparison.Ordinal) ||
            !string.Equals(entry.CommandType, primary.CommandType, StringComparison.Ordinal) ||
            !FixedSha(entry.CommandSha256, primary.CommandSha256) ||
            !FixedSha(entry.ResultSha256, primary.ResultSha256) ||
            !string.Equals(entry.TransportState, primary.TransportState, StringComparison.Ordinal))
        {
            throw InvalidOverlay();
        }

        // The payload bytes are zeroed in the finally block on every path, including when Parse or
        // the checks below throw.
        byte[] payloadBytes = RequireCanonicalPayload(entry);
        try
        {
            HybridEdgeCustomerBalanceOverlayPayloadV1 payload =
                HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(payloadBytes);
            // The parsed payload must agree with its envelope on operation id, customer id (the
            // aggregate id) and both revision numbers, as well as on the hashes.
            if (!string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
                !string.Equals(payload.CustomerStableSyncId, entry.AggregateId, StringComparison.Ordinal) ||
                payload.PreviousCustomerRevision != entry.PreviousAggregateVersion ||
                payload.ResultingCustomerRevision != entry.ResultingAggregateVersion ||
                !FixedSha(payload.CommandSha256, entry.CommandSha256) ||
                !FixedSha(payload.ResultSha256, entry.ResultSha256))
            {
                throw InvalidOverlay();
            }

            return (entry, payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Rebuilds the balance write from the mutation and compares it with the stored entry, first
    /// field by field and then byte for byte. A mismatch returns false, but a malformed or
    /// duplicated entry still throws from ReadExactCustomerFinancialOverlay.
    /// </summary>
    private bool HasExactFinancialCustomerBalanceWrite(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation,
        HybridEdgeAggregateOverlayEntryV2 primary,
        HybridEdgeCustomerFinancialMutationV1 mutation)
    {
        ArgumentNullException.ThrowIfNull(mutation);
        var balance = ReadExactCustomerFinancialOverlay(fullOperation, primary);
        if (balance is not { } overlay)
        {
            return false;
        }

        // The payload's own OccurredAtUtc is passed in, so the timestamp cannot be a source of
        // mismatch.
        var write = HybridEdgeCustomerOperationalOverlayV1.CreateFinancialCustomerBalanceWrite(
            primary.BusinessId,
            primary.NodeId,
            primary.OperationId,
            primary.CommandType,
            mutation,
            overlay.Payload.OccurredAtUtc,
            primary.CommandSha256,
            primary.ResultSha256);
        if (!string.Equals(write.AggregateType, overlay.BalanceEntry.AggregateType, StringComparison.Ordinal) ||
            !string.Equals(write.AggregateId, overlay.BalanceEntry.AggregateId, StringComparison.Ordinal) ||
            !string.Equals(write.CommandType, overlay.BalanceEntry.CommandType, StringComparison.Ordinal) ||
            write.PreviousAggregateVersion != overlay.BalanceEntry.PreviousAggregateVersion ||
            write.ResultingAggregateVersion != overlay.BalanceEntry.ResultingAggregateVersion ||
            !FixedSha(write.CommandSha256, overlay.BalanceEntry.CommandSha256) ||
            !FixedSha(write.ResultSha256, overlay.BalanceEntry.ResultSha256) ||
            !string.Equals(write.PayloadKind, overlay.BalanceEntry.PayloadKind, StringComparison.Ordinal) ||
            !FixedSha(write.PayloadSha256, overlay.BalanceEntry.PayloadSha256))
        {
            return false;
        }

        byte[] expected = RequireCanonicalPayload(overlay.BalanceEntry);
        byte[] actual = write.GetCanonicalPayloadJsonUtf8();
        try
        {
            // FixedTimeEquals also returns false when the two arrays differ in length.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// A null tableId short-circuits before the board is read, so such a call returns null.
    /// </summary>
    private JsonObject? FindBoardTable(string? tableId)
    {
        return tableId is not null && TryObjectBody(TableBoardKey) is { } board
            ? FindByGuid(RequireArray(board, "tables"), "syncId", tableId)
            : null;
    }

    /// <summary>
    /// Only JsonObject elements are examined, and other elements are skipped. No match returns
    /// null, and a second match throws, so callers can rely on ids being unique.
    /// </summary>
    private static JsonObject? FindByGuid(JsonArray values, string property, string stableId)
    {
        JsonObject? match = null;
        foreach (JsonObject candidate in values.OfType<JsonObject>())
        {
            if (StringValue(candidate, property) != stableId)
            {
                continue;
            }

            if (match is not null)
            {
                throw InvalidOverlay();
            }

            match = candidate;
        }

        return match;
    }

    /// <summary>
    /// For each table, candidate orders are narrowed in stages. First, orders whose durable head
    /// shows they left the table are dropped. Next, if exactly one candidate is not a yielding paid
    /// bill, it wins. Any remaining tie is broken by PickSharedTableOrder. Example: table 5 has a
    /// paid yielding bill and an unpaid order, so the unpaid order occupies it.
    /// </summary>
    private void RefreshAllTables(JsonObject board)
    {
        JsonArray tables = RequireArray(board, "tables");
        JsonArray orders = RequireArray(board, "orders");
        foreach (JsonObject table in tables.OfType<JsonObject>())
        {
            int tableId = Int32Value(table, "id");
            string? tableStableSyncId = ReadNullableString(table, "syncId");
            // Orders are matched to a table by the integer "tableId", not by a syncId, and only
            // occupancy-binding orders count.
            JsonObject[] matches = [.. orders
                .OfType<JsonObject>()
                .Where(order => ReadNullableInt32(order, "tableId") == tableId &&
                                IsTableOccupancyBindingOrder(order))];

            if (matches.Length > 1)
            {
                // This filter can remove every candidate, and the table is then cleared as free.
                matches = [.. matches.Where(order => !HasCommittedHeadLeftTable(order, tableStableSyncId))];
            }

            // This filter applies only when exactly one candidate is non-yielding. If there are
            // zero or several, all candidates go on to the tie-break.
            if (matches.Length > 1 &&
                matches.Count(order => !IsYieldingPaidBill(order, tableStableSyncId)) == 1)
            {
                matches = [.. matches.Where(order => !IsYieldingPaidBill(order, tableStableSyncId))];
            }

            if (matches.Length > 1)
            {
                NoteSharedTable(tableId, matches);
                matches = [PickSharedTableOrder(matches, tableStableSyncId)];
            }

            // At this point matches holds zero or one element, so SingleOrDefault cannot throw.
            ApplyTableOrder(table, matches.SingleOrDefault());
        }
    }

    /// <summary>
    /// True when a durable head for the same order has a releasing status at the same or a newer
    /// version, or when the head is strictly newer and names a different canonical table. Example:
    /// board version 3 and head version 4 on another table means the order left. The order needs a
    /// syncId and a positive version.
    /// </summary>
    private bool HasCommittedHeadLeftTable(JsonObject boardOrder, string? tableStableSyncId)
    {
        string? orderId = StringValue(boardOrder, "syncId");
        return orderId is not null &&
            TryPositiveInt64(boardOrder, "version", out long version) &&
            _durableLocalCurrentFloorHeads.Any(head =>
                head.OrderStableSyncId == orderId &&
                ((IsTableReleasingHeadStatus(head) && head.Version >= version) ||
                 (head.Version > version && IsCanonicalGuid(tableStableSyncId) &&
                  head.TableStableSyncId != tableStableSyncId)));
    }

    private static bool IsTableReleasingHeadStatus(PosOpenOrderSnapshot head)
        => head.Status is "Completed" or "Cancelled" or "Refunded" or
            "PartiallyRefunded" or "Merged";

    /// <summary>
    /// Sort order: non-yielding orders come first, then orders with more than 0.01 due or with
    /// operational work, then the latest activity, then the highest integer id, and finally the
    /// ordinal syncId as a stable tie-break. First() is only reached with at least two matches.
    /// </summary>
    private JsonObject PickSharedTableOrder(
        IReadOnlyList<JsonObject> matches,
        string? tableStableSyncId)
        => matches
            .OrderBy(order => IsYieldingPaidBill(order, tableStableSyncId) ? 1 : 0)
            .ThenByDescending(order => DecimalValue(order, "amountDue") > 0.01m || BoolValue(order, "hasOperationalWork"))
            .ThenByDescending(ReadBoardOrderActivity)
            .ThenByDescending(order => ReadNullableInt32(order, "id") ?? 0)
            .ThenBy(order => ReadNullableString(order, "syncId"), StringComparer.Ordinal)
            .First();

    /// <summary>
    /// "updatedAt" is preferred and "createdAt" is the fallback. Missing or unparseable values give
    /// MinValue, which sorts last in the descending activity order.
    /// </summary>
    private static DateTimeOffset ReadBoardOrderActivity(JsonObject order)
    {
        foreach (string property in new[] { "updatedAt", "createdAt" })
        {
            if (order[property] is JsonValue value &&
                value.TryGetValue<string>(out string? rawValue) &&
                DateTimeOffset.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset parsed))
            {
                return parsed;
            }
        }

        return DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Records the competing orders as sorted "syncId/status" pairs, so the note is the same
    /// whatever the board order. A later note for the same table id replaces the earlier one.
    /// </summary>
    private void NoteSharedTable(int tableId, IReadOnlyList<JsonObject> matches)
    {
        _sharedTables[tableId] = string.Join(", ",
            matches.Select(order =>
                $"{ReadNullableString(order, "syncId")}/{ReadNullableString(order, "status")}")
                .Order(StringComparer.Ordinal));
    }

    /// <summary>
    /// An order carrying a customer account charge, or one whose status is in
    /// NonOccupyingOrderStatuses, never holds a table.
    /// </summary>
    private static bool IsTableOccupancyBindingOrder(JsonObject order)
        => !BoolValue(order, "hasCustomerAccountCharge") &&
            !NonOccupyingOrderStatuses.Contains(ReadNullableString(order, "status") ?? string.Empty);

    private static bool IsYieldingPaidBoardOrder(JsonObject order)
        => PosTableBillYieldRule.CanYield(new PosTableBillYieldCandidate(
            ReadNullableString(order, "status") ?? string.Empty,
            DecimalValue(order, "amountDue"),
            BoolValue(order, "hasCustomerAccountCharge"),
            true));

    /// <summary>
    /// Besides the board order's own state, a floor bundle also counts an order as a yielding bill
    /// when a durable head at the same or a newer version, on this same table, passes the yield
    /// rule. Orders with a customer account charge, or ones recorded in
    /// _customerAccountTransferredOrders, are excluded from that head check.
    /// </summary>
    private bool IsYieldingPaidBill(JsonObject order, string? tableStableSyncId)
    {
        if (IsYieldingPaidBoardOrder(order))
        {
            return true;
        }

        // The durable-head check applies only to the floor bundle type.
        if (_bundleType != FloorBundle)
        {
            return false;
        }

        string? orderId = StringValue(order, "syncId");
        return orderId is not null &&
            TryPositiveInt64(order, "version", out long version) &&
            !BoolValue(order, "hasCustomerAccountCharge") &&
            !_customerAccountTransferredOrders.Contains(orderId) &&
            _durableLocalCurrentFloorHeads.Any(head =>
                head.OrderStableSyncId == orderId &&
                head.Version >= version &&
                tableStableSyncId is not null &&
                head.TableStableSyncId == tableStableSyncId &&
                PosTableBillYieldRule.CanYield(new PosTableBillYieldCandidate(
                    head.Status,
                    head.AmountDue,
                    false,
                    true)));
    }

    /// <summary>
    /// A null order clears every occupancy field. Status becomes "Closed" when isClosed is set,
    /// keeps "Reserved" or "Admin", and otherwise becomes "Free".
    /// </summary>
    private static void ApplyTableOrder(JsonObject table, JsonObject? order)
    {
        if (order is null)
        {
            table["isOccupied"] = false;
            table["hasActiveOrder"] = false;
            table["activeOrderId"] = null;
            table["currentOrderId"] = null;
            table["occupyingOrderSyncId"] = null;
            table["status"] = BoolValue(table, "isClosed") ? "Closed" : StringValue(table, "status") is "Reserved" or "Admin" ? StringValue(table, "status") : "Free";
            table["orderTotalAmount"] = null;
            table["totalPaid"] = null;
            table["amountDue"] = 0m;
            table["changeAmount"] = 0m;
            table["refundDueAmount"] = 0m;
            table["hasUnpaidAmount"] = false;
            table["hasOperationalWork"] = false;
            table["kitchenGap"] = false;
            table["deliveryGap"] = false;
            table["elapsedMinutes"] = null;
            table["orderCreatedAt"] = null;
            return;
        }

        // The 0.01 threshold drives both occupancy and status. Example: amountDue 0.005 with no
        // work gives status "Free" and isOccupied false, yet hasActiveOrder stays true and the
        // order ids stay set.
        decimal amountDue = DecimalValue(order, "amountDue");
        bool hasWork = BoolValue(order, "hasOperationalWork");
        table["isOccupied"] = amountDue > 0.01m || hasWork;
        table["hasActiveOrder"] = true;
        table["activeOrderId"] = ReadNullableInt32(order, "id");
        table["currentOrderId"] = ReadNullableInt32(order, "id");
        table["occupyingOrderSyncId"] = StringValue(order, "syncId");
        table["status"] = amountDue > 0.01m || hasWork ? "Occupied" : "Free";
        table["orderTotalAmount"] = DecimalValue(order, "finalAmount");
        table["totalPaid"] = DecimalValue(order, "amountPaid");
        table["amountDue"] = amountDue;
        table["changeAmount"] = NullableMoneyValueOrZero(order, "changeAmount");
        table["refundDueAmount"] = DecimalValue(order, "refundDueAmount");
        table["hasUnpaidAmount"] = amountDue > 0.01m;
        table["hasOperationalWork"] = hasWork;
        table["kitchenGap"] = BoolValue(order, "kitchenGap");
        table["deliveryGap"] = BoolValue(order, "deliveryGap");
        // The value is cloned because a JsonNode can belong to only one parent, and attaching the
        // order's own node would throw.
        table["orderCreatedAt"] = order["createdAt"]?.DeepClone();
        // When the order has no "localOperational", the table keeps whatever value it already had.
        if (order["localOperational"] is JsonObject localOperational)
        {
            table["localOperational"] = localOperational.DeepClone();
        }
    }

    /// <summary>
    /// The order serves only as a null guard, since every table on the board is recomputed.
    /// </summary>
    private void RefreshTableForOrder(JsonObject? order)
    {
        if (order is null || TryObjectBody(TableBoardKey) is not { } board)
        {
            return;
        }

        RefreshAllTables(board);
    }

    /// <summary>
    /// Clears the table matching the order's integer tableId directly, without running the
    /// selection in RefreshAllTables.
    /// </summary>
    private void ReleaseTableForOrder(JsonObject? order)
    {
        if (ReadNullableInt32(order, "tableId") is not { } tableId || TryObjectBody(TableBoardKey) is not { } board)
        {
            return;
        }

        JsonObject? table = RequireArray(board, "tables").OfType<JsonObject>().SingleOrDefault(value => Int32Value(value, "id") == tableId);
        if (table is not null)
        {
            ApplyTableOrder(table, null);
            // ApplyTableOrder(null) does not touch "localOperational", so the order's copy is
            // written after the clear.
            if (order?["localOperational"] is JsonObject localOperational)
            {
                table["localOperational"] = localOperational.DeepClone();
            }
        }
    }

    /// <summary>
    /// Does nothing when there is no board or no matching order. Duplicate ids throw from
    /// FindByGuid.
    /// </summary>
    private void RemoveBoardOrder(string orderId)
    {
        if (TryObjectBody(TableBoardKey) is not { } board)
        {
            return;
        }

        JsonArray orders = RequireArray(board, "orders");
        if (FindByGuid(orders, "syncId", orderId) is { } order)
        {
            orders.Remove(order);
        }
    }

    /// <summary>
    /// Silently does nothing when the order or its items array is missing, whereas
    /// UpdateBoardOrderItem throws in the same case.
    /// </summary>
    private void RemoveBoardOrderItem(string orderId, string itemId)
    {
        if (FindBoardOrder(orderId)?["items"] is not JsonArray items)
        {
            return;
        }

        if (FindByGuid(items, "syncId", itemId) is { } item)
        {
            items.Remove(item);
        }
    }

    /// <summary>
    /// The callback receives the live item node, so its changes land directly in the board body. A
    /// missing order or item raises BaseMismatch, and a missing items array raises InvalidOverlay.
    /// </summary>
    private void UpdateBoardOrderItem(string orderId, string itemId, Action<JsonObject> update)
    {
        JsonObject order = FindBoardOrder(orderId) ?? throw BaseMismatch("base-missing");
        JsonArray items = order["items"] as JsonArray ?? throw InvalidOverlay();
        update(FindByGuid(items, "syncId", itemId) ?? throw BaseMismatch("base-missing"));
    }

    /// <summary>
    /// Searches both the kitchen and the delivery lists and removes the item from each list that
    /// holds it. A list with no body is skipped.
    /// </summary>
    private void RemoveWorkflowItem(string itemId)
    {
        foreach (string key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } items)
            {
                continue;
            }

            if (FindByGuid(items, "syncId", itemId) is { } item)
            {
                items.Remove(item);
            }
        }
    }

    /// <summary>
    /// The callback may run twice if both lists hold the same item id.
    /// </summary>
    private void UpdateWorkflowItem(string itemId, Action<JsonObject> update)
    {
        foreach (string key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } items)
            {
                continue;
            }

            if (FindByGuid(items, "syncId", itemId) is { } item)
            {
                update(item);
            }
        }
    }

    /// <summary>
    /// Applies the callback to every workflow item whose "orderSyncId" matches, across both lists.
    /// </summary>
    private void UpdateWorkflowOrder(string orderId, Action<JsonObject> update)
    {
        foreach (string key in new[] { KitchenKey, DeliveryKey })
        {
            if (TryArrayBody(key) is not { } items)
            {
                continue;
            }

            foreach (JsonObject item in items.OfType<JsonObject>().Where(value => StringValue(value, "orderSyncId") == orderId))
            {
                update(item);
            }
        }
    }

    /// <summary>
    /// Replaces _state with a copy whose Tombstones include the new record. The record ties the
    /// removed entity to the operation id, receipt id and local sequence of the overlay entry that
    /// removed it.
    /// </summary>
    private void AddTombstone(string entityType, string stableId, string reason, HybridEdgeAggregateOverlayEntryV2 entry)
    {
        _state = _state with
        {
            Tombstones = _state.Tombstones.Add(new HybridEdgeOfflineReadTombstoneV1(entityType, stableId, reason, entry.OperationId, entry.ReceiptId, entry.LocalSequence))
        };
    }
}
