/*
 * Projects locally queued customer-balance and order-discount overlay entries onto cached cloud
 * read responses held as mutable JSON nodes, and reconciles which order holds each board item. A
 * balance change rewrites the account and search views and inserts or replaces one row in a
 * transaction history capped at 20 rows. Discount entries are validated as an ordered batch, then
 * applied to the board order by advancing its version lineage, rewriting its financial fields,
 * stamping local-operational bindings and recording tombstones for reversed or overridden
 * discounts. Ownership capture records which orders the cloud responses show holding each kitchen,
 * delivery and table item, so duplicate rows held by other orders can be dropped. These methods
 * share the response map, the version map, `_state` and the ownership sets.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Writes the same balance, revision, timestamp and binding into both the account and search
    /// views so they agree. The binding is built once per view because a `JsonNode` can have only
    /// one parent, so one instance cannot be placed in both objects.
    /// </summary>
    private void ProjectCustomerBalance(
        (JsonObject Account, JsonObject Search) views,
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload,
        HybridEdgeAggregateOverlayEntryV2 entry,
        decimal resultingBalance)
    {
        foreach (var view in new[] { views.Account, views.Search })
        {
            view["balance"] = resultingBalance;
            view["hybridEdgeRevision"] = payload.ResultingCustomerRevision;
            // The "O" round-trip format with the invariant culture gives ISO 8601 text that does
            // not depend on the machine's locale.
            view["updatedAt"] = payload.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture);
            view["localOperational"] = BuildLocalOperationalBinding(entry);
        }
    }

    /// <summary>
    /// Patches the cached transaction-history response for this customer. A row already tied to
    /// this operation is replaced in place; otherwise a new row goes to the front. Rows the payload
    /// reverses are then marked, and the list is trimmed to 20.
    /// </summary>
    private void AppendCustomerTransaction(
        JsonObject detail,
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload,
        HybridEdgeAggregateOverlayEntryV2 entry,
        decimal currentBalance,
        decimal resultingBalance)
    {
        int? customerId = ReadNullableInt32(detail, "id");
        string customerStableId = StringValue(detail, "syncId")
            ?? throw InvalidOverlay();
        // A positive numeric id uses the kernel's request key. A null, zero or negative id falls
        // back to the stable-sync-id key, so both kinds of cached response can be found.
        string requestKey = customerId is > 0
            ? PosCustomerOperationalReadPayloadV1.CustomerTransactionsRequestKey(customerId.Value)
            : CustomerTransactionsRequestKey(customerStableId);
        // Only an already admitted history response is patched. When none is cached, there is
        // nothing to overlay.
        if (!Responses.ContainsKey(requestKey)) return;
        JsonArray transactions = RequireArrayBody(requestKey);
        // More than 20 rows before the insert counts as a malformed overlay, since the list is
        // kept at 20 or fewer.
        if (transactions.Count > 20) throw InvalidOverlay();
        int existingIndex = -1;
        // Finds the single row carrying this operation id, so a replayed entry replaces its row
        // instead of duplicating it. A second match throws.
        for (int index = 0; index < transactions.Count; index++)
        {
            JsonObject item = transactions[index] as JsonObject ?? throw InvalidOverlay();
            string? operationId = StringValue(item, "sourceOperationId");
            if (operationId == entry.OperationId)
            {
                if (existingIndex >= 0) throw InvalidOverlay();
                existingIndex = index;
            }
        }
        // Debits and every reversal are stored as negative amounts. For example, Amount 15 with
        // "Debit" gives -15, and a credit of 15 with no reversal gives 15.
        decimal amount = payload.AdjustmentType == "Debit" || payload.Reversal != null
            ? -payload.Amount
            : payload.Amount;
        // A replaced row keeps its existing id, so the id stays stable across replays. A new row
        // gets a deterministic negative local id.
        JsonObject item2 = new JsonObject
        {
            ["id"] = existingIndex >= 0
                ? Int32Value((JsonObject)transactions[existingIndex]!, "id")
                : CreateLocalCustomerTransactionId(
                    entry.OperationId, payload.CustomerStableSyncId, transactions),
            ["customerId"] = customerId,
            ["customerStableSyncId"] = customerStableId,
            ["orderId"] = null,
            ["type"] = CustomerTransactionType(entry, payload),
            ["amount"] = amount,
            ["balanceAfter"] = resultingBalance,
            ["description"] = payload.Description,
            ["paymentMethod"] = payload.PaymentMethod,
            ["reference"] = payload.Reference,
            ["isFullyPaid"] = false,
            ["isReversed"] = false,
            ["reversedAt"] = null,
            ["paymentId"] = null,
            ["balanceBefore"] = currentBalance,
            ["createdAt"] = payload.OccurredAtUtc.ToString("O", CultureInfo.InvariantCulture),
            ["customerName"] = StringValue(detail, "name"),
            ["orderReference"] = null,
            ["sourceOperationId"] = entry.OperationId,
            ["localQueued"] = true,
            ["cloudSequence"] = 0,
            ["localOperational"] = BuildLocalOperationalBinding(entry)
        };
        // Replacement keeps the row's position. New rows go to index 0, keeping newest first.
        if (existingIndex >= 0) transactions[existingIndex] = item2;
        else transactions.Insert(0, item2);
        // Marks every other row that the payload reverses. Ids of zero or below are passed as
        // null, so local negative-id rows can match only by source operation id. Rows already
        // reversed are skipped so their first `reversedAt` is kept.
        if (payload.Reversal != null)
        {
            foreach (JsonNode? node in transactions)
            {
                if (node is not JsonObject otherNode || otherNode == item2) continue;
                int id = Int32Value(otherNode, "id");
                long? otherId = id <= 0 ? null : id;
                if (!payload.Reverses(otherId, StringValue(otherNode, "sourceOperationId")))
                    continue;
                if (otherNode["isReversed"] is JsonValue value
                    && value.TryGetValue(out bool already) && already)
                    continue;
                otherNode["isReversed"] = true;
                otherNode["reversedAt"] = payload.OccurredAtUtc
                    .ToString("O", CultureInfo.InvariantCulture);
            }
        }
        // Removes from the end, the oldest rows. For example, 20 rows plus one insert becomes 21,
        // and the last row is dropped.
        while (transactions.Count > 20)
            transactions.RemoveAt(transactions.Count - 1);
    }

    /// <summary>
    /// True only for an acked entry whose aggregate's recorded version equals the entry's resulting
    /// version. A missing version entry gives false.
    /// </summary>
    private bool IsExactCurrentCustomerVersion(HybridEdgeAggregateOverlayEntryV2 entry)
        => entry.TransportState == "acked"
            && Versions.TryGetValue(new AggregateKey(
                    entry.AggregateType, entry.AggregateId), out long version)
            && version == entry.ResultingAggregateVersion;

    /// <summary>
    /// Arms are tried in order, and a `when` guard covers both patterns of its `or`. Payment
    /// commands with "NoBalanceChange" therefore become "OrderPayment" before the general "Payment"
    /// arm. A balance adjustment that is both "Debit" and a reversal yields "Debit". Unknown
    /// commands fall to "ManualAdjustment".
    /// </summary>
    private static string CustomerTransactionType(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeCustomerBalanceOverlayPayloadV1 payload)
        => entry.CommandType switch
        {
            "order.customer-account-transferred" => "OrderTransfer",
            "order.customer-account-transfer-reversed" =>
                "OrderTransferReversal",
            "payment.manual-created"
            or "payment.cash-created"
                when payload.AdjustmentType == "NoBalanceChange" => "OrderPayment",
            "payment.manual-created"
            or "payment.cash-created" => "Payment",
            "payment.reversed"
            or "payment.refunded" => "PaymentReversal",
            "customer.balance-adjusted"
                when payload.AdjustmentType == "Debit" => "Debit",
            "customer.balance-adjusted"
                when payload.Reversal != null => "ManualAdjustmentReversal",
            _ => "ManualAdjustment"
        };

    /// <summary>
    /// Derives a negative id from the first four bytes of SHA-256 over "operationId:stableId".
    /// `int.MinValue` is mapped to `MaxValue` first because `Math.Abs(int.MinValue)` overflows.
    /// Zero becomes -1. On a collision the id steps down, for example -5 taken gives -6. Running
    /// past `int.MinValue` throws. Both byte buffers are zeroed after use.
    /// </summary>
    private static int CreateLocalCustomerTransactionId(
        string operationId, string stableId, JsonArray transactions)
    {
        byte[] material = Encoding.UTF8.GetBytes($"{operationId}:{stableId}");
        byte[] digest = SHA256.HashData(material);
        CryptographicOperations.ZeroMemory(material);
        try
        {
            int raw = BitConverter.ToInt32(digest, 0);
            int id = raw == int.MinValue
                ? int.MaxValue
                : Math.Abs(raw);
            id = id == 0 ? -1 : -id;
            while (transactions.OfType<JsonObject>().Any(existing =>
                Int32Value(existing, "id") == id))
            {
                if (id == int.MinValue) throw InvalidOverlay();
                id--;
            }
            return id;
        }
        finally { CryptographicOperations.ZeroMemory(digest); }
    }

    /// <summary>
    /// Accepts values within ±9,999,999.99 whose decimal scale is at most 2. The scale sits in bits
    /// 16–23 of the fourth `GetBits` element. So 12.30m passes, while 12.345m and 1.0000m fail even
    /// though 1.0000m equals 1.
    /// </summary>
    private static bool IsCustomerMoney(decimal value)
    {
        if (value < -9999999.99m || value > 9999999.99m) return false;
        return ((decimal.GetBits(value)[3] >> 16) & 0xff) <= 2;
    }

    /// <summary>
    /// Checks each discount entry against this business and node and requires the active state, a
    /// known transport state and canonical GUIDs. The stored payload hash must match a fresh hash,
    /// and the version must step by exactly one. Each entry is compared only with the entry
    /// directly before it: sequence must strictly increase, and receipt and operation ids must
    /// differ.
    /// </summary>
    private void ValidateDiscountEntries(
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> entries)
    {
        HybridEdgePosOrderDiscountStoredOverlayV2? previous = null;
        foreach (HybridEdgePosOrderDiscountStoredOverlayV2 entry in entries)
        {
            if (entry == null) throw InvalidOverlay();
            var payload = entry.Payload;
            // Re-serializes the payload with `WebJson` to recompute its hash for comparison with
            // `PayloadSha256`. The buffer is zeroed once hashed.
            byte[] encoded =
                JsonSerializer.SerializeToUtf8Bytes(payload, WebJson);
            string payloadHash = CanonicalJsonV1.ComputeSha256Hex(encoded);
            CryptographicOperations.ZeroMemory(encoded);
            if (entry.BusinessId != _businessId || entry.NodeId != _nodeId
                || entry.State != HybridEdgePosOrderDiscountOverlayStateV2.Active || entry.TransportState
                is not ("pending" or "dispatching" or "ack_uncertain" or "acked")
                || !IsCanonicalGuid(payload.OperationId)
                || !IsCanonicalGuid(payload.OrderStableSyncId)
                || !IsBounded(entry.ReceiptId, 128)
                || !IsSha256(entry.PayloadSha256)
                || !FixedSha(entry.PayloadSha256, payloadHash)
                || !IsSha256(payload.CommandSha256)
                || !IsSha256(payload.ResultSha256) || payload.Version != 1
                || payload.PreviousOrderVersion <= 0
                || payload.ResultingOrderVersion != payload.PreviousOrderVersion + 1
                || payload.CommandType is not (
                    "order.discount-applied"
                    or "order.discount-reversed")
                || entry.LocalSequence <= 0 || payload.Ledger.IsDefault
                || payload.Ledger.IsEmpty
                || previous != null && (entry.LocalSequence <= previous.LocalSequence
                    || string.Equals(entry.ReceiptId, previous.ReceiptId, StringComparison.Ordinal)
                    || string.Equals(payload.OperationId, previous.Payload.OperationId,
                        StringComparison.Ordinal)))
                throw InvalidOverlay();
            previous = entry;
        }
    }

    /// <summary>
    /// Operation ids, receipt ids and local sequences must each be unique across the whole list.
    /// Because duplicate sequences already fail, the order check amounts to strictly increasing
    /// `LocalSequence`.
    /// </summary>
    private static void ValidateFoldEvents(IReadOnlyList<FoldEvent> events)
    {
        var operations = new HashSet<string>(StringComparer.Ordinal);
        var receipts = new HashSet<string>(StringComparer.Ordinal);
        var sequences = new HashSet<long>();
        FoldEvent? previous = null;
        foreach (FoldEvent current in events)
        {
            if (!operations.Add(current.OperationId) || !receipts.Add(current.ReceiptId)
                || !sequences.Add(current.LocalSequence)
                || previous != null && (current.LocalSequence < previous.LocalSequence
                    || current.LocalSequence == previous.LocalSequence
                    && string.CompareOrdinal(
                        current.OperationId, previous.OperationId) <= 0))
                throw InvalidOverlay();
            previous = current;
        }
    }

    /// <summary>
    /// True when the entry is acked and the recorded order version already equals its resulting
    /// version.
    /// </summary>
    private bool IsDiscountAlreadyCanonical(
        HybridEdgePosOrderDiscountStoredOverlayV2 entry)
    {
        var key = new AggregateKey("order", entry.Payload.OrderStableSyncId);
        return Versions.TryGetValue(key, out long version)
            && version == entry.Payload.ResultingOrderVersion
            && entry.TransportState == "acked";
    }

    /// <summary>
    /// True for an acked entry whose order is absent from the board and has no durable floor head
    /// at or beyond the resulting version.
    /// </summary>
    private bool IsAcknowledgedDiscountOffFloor(
        HybridEdgePosOrderDiscountStoredOverlayV2 entry)
        => entry.TransportState == "acked"
            && FindBoardOrder(entry.Payload.OrderStableSyncId) == null
            && !_durableLocalCurrentFloorHeads.Any(head => head.OrderStableSyncId
                == entry.Payload.OrderStableSyncId
                && head.Version >= entry.Payload.ResultingOrderVersion);

    private void ApplyDiscount(HybridEdgePosOrderDiscountStoredOverlayV2 entry)
    {
        var payload = entry.Payload;
        JsonObject? order = FindBoardOrder(payload.OrderStableSyncId);
        // A missing board order is tolerated only when a durable floor head shows the order at or
        // past the resulting version. Otherwise the base is missing.
        if (order == null)
        {
            // A partial table response does not define full floor membership.
            if (!_durableLocalCurrentFloorHeads.Any(head => head.OrderStableSyncId
                == payload.OrderStableSyncId
                && head.Version >= payload.ResultingOrderVersion))
                throw BaseMismatch("base-missing");
            // The order is off the board: advance only its version lineage.
            AdvanceVersion(
                "order", payload.OrderStableSyncId,
                payload.PreviousOrderVersion,
                payload.ResultingOrderVersion,
                entry.TransportState, false, null);
            return;
        }
        // An acked entry whose board order already sits at the resulting version must agree on
        // financial fields, workflow version and table. Any difference raises
        // "acknowledged-state-differs" instead of overwriting cloud state.
        if (RequirePositiveInt64(order, "version") == payload.ResultingOrderVersion
            && entry.TransportState == "acked"
            && (!MatchesDiscountFinancialState(order, payload)
                || !WorkflowOrderVersionMatches(payload.OrderStableSyncId, payload.ResultingOrderVersion)
                || !BoardTableMatchesOrder(order)))
            throw BaseMismatch("acknowledged-state-differs");
        // When `AdvanceVersion` returns false, the order, workflow item and tombstones are left
        // unchanged.
        if (!AdvanceVersion("order", payload.OrderStableSyncId,
                payload.PreviousOrderVersion, payload.ResultingOrderVersion,
                entry.TransportState, false, null))
            return;
        // Overwrites the board order's money fields, status and version with the payload's result.
        order["discountAmount"] = payload.TotalDiscountAmount;
        order["taxAmount"] = payload.TaxAmount;
        order["finalAmount"] = payload.FinalAmount;
        order["amountPaid"] = payload.TenderPaidTotal;
        order["amountDue"] = payload.AmountDue;
        order["changeAmount"] = payload.ChangeAmount;
        order["status"] = payload.Status;
        order["version"] = payload.ResultingOrderVersion;
        order["localOperational"] = BuildDiscountLocalOperationalBinding(entry);
        // The workflow item receives the new version and its own binding instance, separate from
        // the order's.
        UpdateWorkflowOrder(payload.OrderStableSyncId, item =>
        {
            item["orderVersion"] = payload.ResultingOrderVersion;
            item["localOperational"] = BuildDiscountLocalOperationalBinding(entry);
        });
        // Only "reverse" and "override" ledger actions add tombstones, keyed by the discount's
        // source operation id. Other actions add none.
        foreach (var ledger in payload.Ledger.Where(value =>
            value.Action is "reverse" or "override"))
        {
            AddDiscountTombstone(ledger.DiscountSourceOperationId, ledger.Action, entry);
        }
        // Runs after the order fields are written, so the table is refreshed from the updated
        // order.
        RefreshTableForOrder(order);
    }

    /// <summary>
    /// Decimal equality ignores scale, so 10.0 matches 10.00. Tax and change are read through
    /// `NullableMoneyValueOrZero`, while the other amounts use `DecimalValue`.
    /// </summary>
    private static bool MatchesDiscountFinancialState(
        JsonObject order,
        HybridEdgePosOrderDiscountOverlayPayloadV2 payload)
        => DecimalValue(order, "discountAmount") == payload.TotalDiscountAmount
            && NullableMoneyValueOrZero(order, "taxAmount") == payload.TaxAmount
            && DecimalValue(order, "finalAmount") == payload.FinalAmount
            && DecimalValue(order, "amountPaid") == payload.TenderPaidTotal
            && DecimalValue(order, "amountDue") == payload.AmountDue
            && NullableMoneyValueOrZero(order, "changeAmount") == payload.ChangeAmount
            && StringValue(order, "status") == payload.Status;

    /// <summary>
    /// Returns a new object on every call, because the order and its workflow item each need their
    /// own node.
    /// </summary>
    private JsonObject BuildDiscountLocalOperationalBinding(
        HybridEdgePosOrderDiscountStoredOverlayV2 entry)
        => new JsonObject
        {
            ["authority"] = "local-operational",
            ["operationId"] = entry.Payload.OperationId,
            ["receiptId"] = entry.ReceiptId,
            ["localSequence"] = entry.LocalSequence,
            ["payloadKind"] = DiscountPayloadKind,
            ["payloadSha256"] = entry.PayloadSha256,
            ["commandSha256"] = entry.Payload.CommandSha256,
            ["resultSha256"] = entry.Payload.ResultSha256,
            ["transportState"] = entry.TransportState
        };

    /// <summary>
    /// Replaces `_state` with a copy through a `with` expression, assigning back the collection
    /// returned by `Tombstones.Add`.
    /// </summary>
    private void AddDiscountTombstone(
        string stableId,
        string reason,
        HybridEdgePosOrderDiscountStoredOverlayV2 entry)
        => _state = _state with
        {
            Tombstones = _state.Tombstones.Add(new HybridEdgeOfflineReadTombstoneV1(
                "order-discount", stableId, reason, entry.Payload.OperationId,
                entry.ReceiptId, entry.LocalSequence))
        };

    /// <summary>
    /// Produces lineage with exactly one claim: the order moving from the previous to the resulting
    /// version, tagged with the discount payload kind and hash.
    /// </summary>
    internal static HybridEdgeOfflineReadLineageV1 BuildDiscountLineage(
        HybridEdgePosOrderDiscountStoredOverlayV2 entry, string projectionDisposition)
        => new(
            entry.Payload.OperationId,
            entry.ReceiptId,
            entry.LocalSequence,
            entry.Payload.CommandType,
            entry.Payload.CommandSha256,
            entry.Payload.ResultSha256,
            entry.TransportState,
            projectionDisposition,
            ImmutableArray.Create(new HybridEdgeOfflineReadLineageClaimV1(
                "order", entry.Payload.OrderStableSyncId,
                entry.Payload.PreviousOrderVersion,
                entry.Payload.ResultingOrderVersion, DiscountPayloadKind,
                entry.PayloadSha256)));

    /// <summary>
    /// Records which orders the admitted cloud responses show holding each
    /// kitchen, delivery and table board item, and which orders the board holds.
    /// </summary>
    private void CaptureCloudItemOwnership()
    {
        // All three sets are cleared, including the applied-local-work set. Orders noted before
        // this call are lost, so `NoteAppliedLocalOrderWork` must run afterwards.
        _cloudWorkflowItemOwners.Clear();
        _cloudBoardOrderIds.Clear();
        _ordersWithAppliedLocalWork.Clear();
        foreach (string key in new[] { KitchenKey, DeliveryKey })
        {
            JsonArray? rows = TryArrayBody(key);
            if (rows == null) continue;
            foreach (JsonObject row in rows.OfType<JsonObject>())
            {
                var owner = TryReadItemOwner(row);
                if (owner is { } value)
                {
                    // An item can appear under several orders, so each key collects every owning
                    // order id.
                    if (!_cloudWorkflowItemOwners.TryGetValue((key, value.ItemStableSyncId), out var owners))
                        _cloudWorkflowItemOwners[(key, value.ItemStableSyncId)] = owners =
                            new HashSet<string>(StringComparer.Ordinal);
                    owners.Add(value.OrderStableSyncId);
                }
            }
        }
        if (TryObjectBody(TableBoardKey) is { } board
            && board["orders"] is JsonArray tables)
        {
            foreach (JsonObject table in tables.OfType<JsonObject>())
            {
                string? orderId = ReadOptionalString(table, "syncId");
                // Table entries without a sync id are skipped along with all their items.
                if (orderId is not { Length: > 0 }) continue;
                _cloudBoardOrderIds.Add(orderId);
                if (table["items"] is not JsonArray items) continue;
                foreach (JsonObject item in items.OfType<JsonObject>())
                {
                    string? itemId = ReadOptionalString(item, "syncId");
                    if (itemId is { Length: > 0 })
                    {
                        if (!_cloudWorkflowItemOwners.TryGetValue((TableBoardKey, itemId), out var owners))
                            _cloudWorkflowItemOwners[(TableBoardKey, itemId)] = owners =
                                new HashSet<string>(StringComparer.Ordinal);
                        owners.Add(orderId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Remembers the orders that the given claims applied local work for.
    /// </summary>
    private void NoteAppliedLocalOrderWork(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> claims)
    {
        // Only claims whose aggregate type is exactly "order" under ordinal comparison are
        // recorded.
        foreach (var claim in claims)
            if (string.Equals(claim.AggregateType, "order", StringComparison.Ordinal))
                _ordersWithAppliedLocalWork.Add(claim.AggregateId);
    }

    /// <summary>
    /// Keeps each kitchen and delivery item only under the order chosen to hold
    /// it and removes rows for the same item under any other order.
    /// </summary>
    private void DropWorkflowItemsHeldByAnotherOrder()
    {
        foreach (string key in new[] { KitchenKey, DeliveryKey })
        {
            JsonArray? rows = TryArrayBody(key);
            if (rows == null) continue;
            // `ToArray` materializes the groups before `rows.Remove` changes the array, so removal
            // does not disturb a running enumeration of `rows`.
            foreach (IGrouping<string, (JsonObject Row, (string ItemId, string OrderStableSyncId)? Owner)> group
                in rows.OfType<JsonObject>()
                    .Select(row => (Row: row, Owner: TryReadItemOwner(row)))
                    .Where(value => value.Owner.HasValue)
                    .GroupBy(value => value.Owner!.Value.ItemStableSyncId, StringComparer.Ordinal)
                    .ToArray())
            {
                // Owners are de-duplicated and sorted ordinally, so `ChooseItemHolder` sees the
                // same order regardless of row order.
                string[] owners = group.Select(value => value.Owner!.Value.OrderStableSyncId)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
                string? holder = ChooseItemHolder(key, group.Key, owners);
                // Removes every row held by an order other than the holder. When the holder is
                // null, all rows for that item are removed.
                foreach (var value in group.Where(candidate =>
                    candidate.Owner!.Value.OrderStableSyncId != holder))
                    rows.Remove(value.Row);
                LogDroppedItemOwners(key, group.Key, holder, owners);
            }
        }
        // Table-board items are reconciled after the kitchen and delivery rows.
        DropBoardItemsHeldByAnotherOrder();
    }
}
