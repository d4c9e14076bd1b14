/*
 * Builds table-board item JSON from kernel order snapshots and checks whether the board, table and
 * kitchen/delivery workflow JSON still agree exactly with a kernel open-order snapshot.
 * BuildBoardItem writes placeholder numeric ids and replaces them with values from an existing
 * board node when one is given. BindCurrentBoardOrderPredecessors runs only for floor bundles. It
 * walks each board order, checks its local operational receipt against applied lineage and
 * retained operational state, then rewrites "localReceiptAggregateVersion" and
 * "operationalPredecessor". HasExactCanonicalOrderSnapshot combines the order, table and two
 * workflow comparisons, and any single mismatch makes the whole check fail.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    private static JsonObject BuildBoardItem(
        global::DraviLin.PosKernel.PosOpenOrderItemSnapshot item,
        int orderId,
        int ordinal,
        JsonObject? existing = null)
    {
        // Numeric database ids start as 0 or null because only stable sync ids are known here;
        // they are taken from an existing node below when one is supplied.
        var created = new JsonObject
        {
            ["id"] = 0,
            ["orderId"] = orderId,
            ["syncId"] = item.OrderItemStableSyncId,
            ["orderItemSyncId"] = item.OrderItemStableSyncId,
            ["version"] = item.Version,
            ["productId"] = null,
            ["productSyncId"] = item.ProductStableSyncId,
            ["productVariantId"] = null,
            ["productVariantSyncId"] = item.VariantStableSyncId,
            ["variantSyncId"] = item.VariantStableSyncId,
            ["variantName"] = item.VariantName,
            ["productName"] = item.ProductName,
            ["quantity"] = item.Quantity,
            ["quantityPaid"] = item.QuantityPaid,
            ["unitPrice"] = item.UnitPrice,
            ["totalPrice"] = item.TotalPrice,
            ["extraCharge"] = item.ExtraChargePerUnit,
            ["notes"] = item.Notes,
            ["status"] = item.Status,
            ["preparationStatus"] = item.PreparationStatus,
            ["isPreparationWorkflowBypassed"] = item.IsPreparationWorkflowBypassed,
            ["menuId"] = null,
            ["menuSyncId"] = item.MenuStableSyncId,
            ["menuInstance"] = item.MenuInstance,
            ["menuItemSyncId"] = item.MenuItemSyncId,
            ["menuItemInstanceIndex"] = item.MenuItemInstanceIndex,
            ["menuItemSelectionType"] = item.MenuItemSelectionType,
            ["menuChoiceGroupId"] = null,
            ["menuChoiceGroupName"] = item.MenuChoiceGroupName,
            ["options"] = new JsonArray(item.SelectedOptions.Select(option =>
                (JsonNode?)new JsonObject
                {
                    // Option ids are zero placeholders too, and each option repeats the parent
                    // item's creation time.
                    ["id"] = 0,
                    ["orderItemId"] = 0,
                    ["productOptionId"] = 0,
                    ["productOptionSyncId"] = option.OptionStableSyncId,
                    ["optionSyncId"] = option.OptionStableSyncId,
                    ["optionGroupName"] = option.OptionGroupName,
                    ["optionGroupSyncId"] = option.OptionGroupStableSyncId,
                    ["optionName"] = option.OptionName,
                    ["extraPrice"] = option.PriceDelta,
                    ["createdAt"] = item.CreatedAtUtc?.ToString("O")
                }).ToArray())
        };
        // Timestamps use the round-trip "O" format, and a missing creation time becomes JSON null.
        created["createdAt"] = item.CreatedAtUtc?.ToString("O");
        created["localOrdinal"] = ordinal;
        // With no existing node, the item keeps its placeholder ids.
        if (existing == null) return created;
        // Server-assigned ids from the existing node replace the placeholders. "menuName" is not
        // written above, so it appears only when the existing node has it.
        foreach (var property in new[] { "id", "productId", "productVariantId", "menuId", "menuName", "menuChoiceGroupId" })
        {
            var value = existing[property];
            // DeepClone is required because a System.Text.Json node can belong to only one parent,
            // and the existing node keeps its own copy.
            if (value != null) created[property] = value.DeepClone();
        }
        if (existing["options"] is JsonArray actualOptions && created["options"] is JsonArray expectedOptions)
        {
            foreach (var expectedOption in expectedOptions.OfType<JsonObject>())
            {
                // Existing options are matched by the option's stable sync id, under either of the
                // two property names used for it.
                var stableId = StringValue(expectedOption, "productOptionSyncId");
                // An empty or missing stable id matches nothing, so such an option keeps its zero
                // ids rather than taking the ids of an unrelated option.
                var actualOption = actualOptions.OfType<JsonObject>().FirstOrDefault(value =>
                    !string.IsNullOrEmpty(stableId) &&
                    (StringValue(value, "productOptionSyncId") == stableId ||
                     StringValue(value, "optionSyncId") == stableId));
                // An option with no counterpart in the existing node keeps its placeholder ids.
                if (actualOption == null) continue;
                foreach (var property in new[] { "id", "orderItemId", "productOptionId" })
                {
                    var value = actualOption[property];
                    if (value != null) expectedOption[property] = value.DeepClone();
                }
            }
        }
        return created;
    }

    private void BindCurrentBoardOrderPredecessors(
        IEnumerable<HybridEdgeOfflineReadLineageV1> lineage)
    {
        // Only floor bundles carry a table board whose orders get predecessor binding.
        if (_bundleType != FloorBundle) return;
        var board = TryObjectBody(TableBoardKey);
        if (board == null) return;
        // Only lineage that was applied or was already canonical can prove a receipt, grouped by
        // operation id with ordinal comparison.
        var appliedByOperation = lineage
            .Where(value =>
                value.ProjectionDisposition is "applied" or "already-canonical")
            .GroupBy(value => value.OperationId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // Retained current orders are keyed by order stable sync id, and ToDictionary throws if
        // two of them share an id.
        var retained = _retainedCurrentOperationalOrders.ToDictionary(value =>
            value.State.Order.OrderStableSyncId, StringComparer.Ordinal);
        foreach (var order in RequireArray(board, "orders").OfType<JsonObject>())
        {
            var orderId = StringValue(order, "syncId");
            var version = RequirePositiveInt64(order, "version");
            // A board order without a canonical GUID sync id makes the whole overlay invalid.
            if (orderId == null || !IsCanonicalGuid(orderId))
                throw InvalidOverlay(null);
            retained.TryGetValue(orderId, out var currentRetained);
            // When the retained state is at this version and marks its predecessor as ambiguous at
            // the same version, no predecessor may be shown. The order is skipped, so its
            // "localReceiptAggregateVersion" is not touched.
            if (currentRetained?.State.Order.Version == version &&
                currentRetained.State.OperationalPredecessorAmbiguityVersion == version)
            {
                order.Remove("operationalPredecessor");
                continue;
            }
            // Orders without a local operational receipt keep their board fields unchanged.
            if (order["localOperational"] is not JsonObject local) continue;
            var operationId = StringValue(local, "operationId");
            var receiptId = StringValue(local, "receiptId");
            var resultSha256 = StringValue(local, "resultSha256");
            var localSequence = RequirePositiveInt64(local, "localSequence");
            // A malformed receipt throws instead of being skipped: the operation id must be a
            // canonical GUID, the receipt id at most 128 and the result hash a SHA-256.
            if (operationId == null || !IsCanonicalGuid(operationId) ||
                receiptId == null || !IsBounded(receiptId, 128) ||
                resultSha256 == null || !IsSha256(resultSha256))
            {
                throw InvalidOverlay(null);
            }
            // Collects the order versions claimed by lineage entries for this exact receipt
            // (operation, receipt id, hash and local sequence). Take(2) is enough to tell none,
            // one or several apart.
            var candidateVersions = appliedByOperation.TryGetValue(operationId,
                out var candidates)
                ? candidates
                    .Where(value =>
                        value.ReceiptId == receiptId &&
                        value.ResultSha256 == resultSha256 &&
                        value.LocalSequence == localSequence)
                    .SelectMany(value => value.Claims)
                    .Where(claim => claim.AggregateType == "order" &&
                                    claim.AggregateId == orderId)
                    .Select(claim => claim.ResultingAggregateVersion)
                    .Distinct()
                    .Take(2)
                    .ToArray()
                : Array.Empty<long>();
            var expectedPredecessor =
                currentRetained?.LocalProvenance.LocalOperational;
            // True only when the retained state is at the board version and its local provenance
            // names the same receipt as the board.
            var sameRetainedCurrentPredecessor =
                currentRetained != null &&
                currentRetained.State.Order.Version == version &&
                expectedPredecessor != null &&
                expectedPredecessor.OperationId == operationId &&
                expectedPredecessor.ReceiptId == receiptId &&
                expectedPredecessor.ResultSha256 == resultSha256 &&
                expectedPredecessor.LocalSequence == localSequence;
            // Exactly one claimed version is taken as proof. With no claims, the retained
            // provenance version is used only if the retained receipt matches. Two or more claims,
            // for example {5, 7}, give null.
            long? provenVersion = candidateVersions.Length == 1
                ? candidateVersions[0]
                : sameRetainedCurrentPredecessor && candidateVersions.Length == 0
                    ? currentRetained!.LocalProvenance.ResultingAggregateVersion
                    : null;
            // If lineage proves a version that differs from the retained provenance for the same
            // receipt, both sources are distrusted, so the proof and any predecessor are dropped.
            if (sameRetainedCurrentPredecessor && provenVersion.HasValue &&
                provenVersion.Value !=
                    currentRetained!.LocalProvenance.ResultingAggregateVersion)
            {
                provenVersion = null;
                order.Remove("operationalPredecessor");
            }
            if (order["operationalPredecessor"] is JsonObject currentPredecessor)
            {
                // An existing predecessor survives only if it names this order at the current
                // version and the claims are not ambiguous. It also fails if it names this same
                // operation while the proof shows that operation produced an earlier version. A
                // null proof makes the "<" comparison false, so that clause does not reject.
                var sameIdentity =
                    StringValue(currentPredecessor, "aggregateId") == orderId &&
                    TryPositiveInt64(currentPredecessor, "resultingAggregateVersion",
                        out var currentPredecessorVersion) &&
                    currentPredecessorVersion == version &&
                    !(provenVersion < version &&
                      StringValue(currentPredecessor, "operationId") == operationId) &&
                    candidateVersions.Length <= 1;
                if (!sameIdentity) order.Remove("operationalPredecessor");
            }
            // The receipt version is always cleared and is written back only when a proof exists
            // at or below the board version.
            order.Remove("localReceiptAggregateVersion");
            // Example at board version 8: proof 8 records 8 and makes this operation the
            // predecessor; proof 6 records 6 and may copy the retained predecessor; proof 9 or
            // null writes nothing.
            if (provenVersion is > 0 && provenVersion.Value <= version)
            {
                order["localReceiptAggregateVersion"] = provenVersion.Value;
                // The receipt produced the current version, so its own operation is the
                // predecessor.
                if (provenVersion == version)
                {
                    order["operationalPredecessor"] = CreateBoardPredecessor(
                        operationId, receiptId, resultSha256, orderId, version);
                }
                else if (sameRetainedCurrentPredecessor &&
                         currentRetained!.State.OperationalPredecessor is { } predecessor &&
                         currentRetained.State.OperationalPredecessorAmbiguityVersion !=
                             version &&
                         predecessor.IsExactFor(orderId, version) &&
                         predecessor.OperationId != operationId)
                {
                    order["operationalPredecessor"] = CreateBoardPredecessor(
                        predecessor.OperationId, predecessor.ReceiptId,
                        predecessor.ResultSha256, orderId, version);
                }
            }
        }
    }

    /// <summary>
    /// Builds the predecessor shape that the identity check in BindCurrentBoardOrderPredecessors
    /// reads back (aggregate id, resulting version and operation id).
    /// </summary>
    private static JsonObject CreateBoardPredecessor(
        string operationId,
        string receiptId,
        string resultSha256,
        string aggregateId,
        long aggregateVersion) => new()
        {
            ["operationId"] = operationId,
            ["receiptId"] = receiptId,
            ["resultSha256"] = resultSha256,
            ["aggregateId"] = aggregateId,
            ["resultingAggregateVersion"] = aggregateVersion
        };

    private static bool HasDeliveryState(
        global::DraviLin.PosKernel.PosOpenOrderSnapshot snapshot)
    {
        // An order counts as a delivery when any delivery field is set or its type is exactly
        // "Delivery". This is the same rule BoardDeliveryMatchesSnapshot applies.
        return snapshot.DeliveryStatus != null || snapshot.IsDeliveryWorkflowBypassed ||
               snapshot.IsActuallyDelivered ||
               string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal);
    }

    private bool HasExactCanonicalOrderSnapshot(
        global::DraviLin.PosKernel.PosOpenOrderSnapshot snapshot)
    {
        // Requires the board order, its table and both workflow lists to agree with the snapshot.
        // Kitchen is checked with the kitchen flag set and delivery without it.
        var order = FindBoardOrder(snapshot.OrderStableSyncId);
        return order != null &&
               BoardOrderMatchesSnapshot(order, snapshot) &&
               BoardTableMatchesOrder(order) &&
               WorkflowMatchesSnapshot(KitchenKey, snapshot, true) &&
               WorkflowMatchesSnapshot(DeliveryKey, snapshot, false);
    }

    private static bool BoardOrderMatchesSnapshot(
        JsonObject order,
        global::DraviLin.PosKernel.PosOpenOrderSnapshot snapshot)
    {
        // Fields are compared one by one, and any mismatch, including a non-zero refund due, fails
        // the match.
        if (RequirePositiveInt64(order, "version") != snapshot.Version ||
            StringValue(order, "syncId") != snapshot.OrderStableSyncId ||
            StringValue(order, "tableSyncId") != snapshot.TableStableSyncId ||
            StringValue(order, "orderType") != snapshot.OrderType ||
            StringValue(order, "status") != snapshot.Status ||
            DecimalValue(order, "totalAmount") != snapshot.TotalAmount ||
            DecimalValue(order, "discountAmount") != snapshot.DiscountAmount ||
            NullableMoneyValueOrZero(order, "taxAmount") != snapshot.TaxAmount ||
            DecimalValue(order, "finalAmount") != snapshot.FinalAmount ||
            DecimalValue(order, "amountPaid") != snapshot.AmountPaid ||
            DecimalValue(order, "amountDue") != snapshot.AmountDue ||
            NullableMoneyValueOrZero(order, "changeAmount") !=
                snapshot.ChangeAmount ||
            DecimalValue(order, "refundDueAmount") != 0m ||
            !order.ContainsKey("isPrePaid") ||
            BoolValue(order, "isPrePaid") != snapshot.IsPrePaid ||
            !order.ContainsKey("hasOperationalWork") ||
            BoolValue(order, "hasOperationalWork") !=
                snapshot.Items.Any(IsOperationalItem) ||
            !order.ContainsKey("kitchenGap") ||
            BoolValue(order, "kitchenGap") !=
                snapshot.Items.Any(item => IsVisibleItem(item) && item.PreparationStatus == "Pending") ||
            !order.ContainsKey("deliveryGap") ||
            BoolValue(order, "deliveryGap") !=
                snapshot.Items.Any(item => IsVisibleItem(item) && item.PreparationStatus == "ReadyForDelivery") ||
            !BoardDeliveryMatchesSnapshot(order, snapshot) ||
            order["items"] is not JsonArray actualItems)
        {
            return false;
        }
        // Only visible items appear on the board, so the counts must be equal and every visible
        // snapshot item must be found by its sync id.
        var expectedItems = snapshot.Items.Where(IsVisibleItem).ToArray();
        if (actualItems.Count != expectedItems.Length) return false;
        return expectedItems.All(expected =>
        {
            var item = FindByGuid(actualItems, "syncId", expected.OrderItemStableSyncId);
            return item != null &&
                   DecimalValue(item, "quantity") == expected.Quantity &&
                   DecimalValue(item, "quantityPaid") == expected.QuantityPaid &&
                   DecimalValue(item, "totalPrice") == expected.TotalPrice &&
                   StringValue(item, "status") == expected.Status &&
                   PreparationStatusValue(item, "preparationStatus") ==
                       expected.PreparationStatus &&
                   TryPositiveInt64(item, "version", out _) &&
                   item.ContainsKey("isPreparationWorkflowBypassed") &&
                   BoolValue(item, "isPreparationWorkflowBypassed") ==
                       expected.IsPreparationWorkflowBypassed;
        });
    }

    private bool BoardTableMatchesOrder(JsonObject order)
    {
        var orderId = StringValue(order, "syncId") ?? throw InvalidOverlay(null);
        var tableId = ReadNullableString(order, "tableSyncId");
        // An order without a table matches only if no board table lists it as the occupying order.
        // A missing board or tables array counts as a match.
        if (tableId == null)
        {
            return (TryObjectBody(TableBoardKey)?["tables"] as JsonArray)
                ?.OfType<JsonObject>().All(table =>
                    ReadNullableString(table, "occupyingOrderSyncId") != orderId) ?? true;
        }

        var table = FindBoardTable(tableId);
        var grandTotal = DecimalValue(order, "amountDue");
        var hasOperationalWork = BoolValue(order, "hasOperationalWork");
        // A table is occupied when more than 0.01 is due or work is open. For example, 0.01 due
        // with no work gives "Free" and no unpaid amount.
        var occupied = grandTotal > 0.01m || hasOperationalWork;
        return table != null &&
               table.ContainsKey("isOccupied") &&
               BoolValue(table, "isOccupied") == occupied &&
               StringValue(table, "status") == (occupied ? "Occupied" : "Free") &&
               ReadNullableString(table, "occupyingOrderSyncId") == orderId &&
               DecimalValue(table, "orderTotalAmount") ==
                   DecimalValue(order, "finalAmount") &&
               DecimalValue(table, "totalPaid") == DecimalValue(order, "amountPaid") &&
               DecimalValue(table, "amountDue") == grandTotal &&
               DecimalValue(table, "changeAmount") ==
                   NullableMoneyValueOrZero(order, "changeAmount") &&
               DecimalValue(table, "refundDueAmount") ==
                   DecimalValue(order, "refundDueAmount") &&
               table.ContainsKey("hasUnpaidAmount") &&
               BoolValue(table, "hasUnpaidAmount") == grandTotal > 0.01m &&
               table.ContainsKey("hasOperationalWork") &&
               BoolValue(table, "hasOperationalWork") == hasOperationalWork &&
               table.ContainsKey("kitchenGap") &&
               BoolValue(table, "kitchenGap") == BoolValue(order, "kitchenGap") &&
               table.ContainsKey("deliveryGap") &&
               BoolValue(table, "deliveryGap") == BoolValue(order, "deliveryGap");
    }

    private bool WorkflowOrderVersionMatches(string orderId, long version)
    {
        // A missing kitchen or delivery body passes. Otherwise every entry for this order in that
        // body must carry the given order version.
        return new[] { KitchenKey, DeliveryKey }.All(key =>
            TryArrayBody(key) is not { } array ||
            array.OfType<JsonObject>()
                .Where(item => StringValue(item, "orderSyncId") == orderId)
                .All(item => RequirePositiveInt64(item, "orderVersion") == version));
    }

    private static bool BoardDeliveryMatchesSnapshot(
        JsonObject order,
        global::DraviLin.PosKernel.PosOpenOrderSnapshot snapshot)
    {
        var requiresDelivery = snapshot.DeliveryStatus != null ||
                               snapshot.IsDeliveryWorkflowBypassed ||
                               snapshot.IsActuallyDelivered ||
                               string.Equals(snapshot.OrderType, "Delivery", StringComparison.Ordinal);
        // A non-delivery order must have no delivery details, either absent or JSON null.
        if (!requiresDelivery) return order["deliveryDetails"] == null;
        if (order["deliveryDetails"] is not JsonObject details) return false;
        // The delivery status is compared as nullable, while the two delivery flags must exist as
        // keys and match.
        return ReadNullableString(details, "deliveryStatus") == snapshot.DeliveryStatus &&
               details.ContainsKey("isDeliveryWorkflowBypassed") &&
               BoolValue(details, "isDeliveryWorkflowBypassed") ==
                   snapshot.IsDeliveryWorkflowBypassed &&
               details.ContainsKey("isActuallyDeliveredToCustomer") &&
               BoolValue(details, "isActuallyDeliveredToCustomer") ==
                   snapshot.IsActuallyDelivered;
    }

    private bool WorkflowMatchesSnapshot(
        string requestKey,
        global::DraviLin.PosKernel.PosOpenOrderSnapshot snapshot,
        bool kitchen)
    {
        // A workflow body that is not present cannot contradict the snapshot, so it passes.
        if (TryArrayBody(requestKey) is not { } workflow) return true;
        // Both sides are sorted by item sync id with ordinal comparison, so the loop can pair them
        // by index after the counts match.
        var expected = snapshot.Items
            .Where(item => IsEligibleWorkflowItem(snapshot, item, kitchen))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        var actual = workflow.OfType<JsonObject>()
            .Where(item => StringValue(item, "orderSyncId") ==
                           snapshot.OrderStableSyncId)
            .OrderBy(item => StringValue(item, "syncId"), StringComparer.Ordinal)
            .ToArray();
        if (actual.Length != expected.Length) return false;
        // The first item's snapshot hash is recorded, and each later item is compared with it
        // through FixedSha.
        string? fixedSha = null;
        for (var index = 0; index < expected.Length; index++)
        {
            var expectedItem = expected[index];
            var actualItem = actual[index];
            // Kitchen and delivery entries store their snapshot hash under different property
            // names.
            var shaProperty = kitchen
                ? "expectedKitchenSnapshotSha256"
                : "expectedDeliverySnapshotSha256";
            var sha = StringValue(actualItem, shaProperty);
            if (StringValue(actualItem, "syncId") !=
                    expectedItem.OrderItemStableSyncId ||
                !TryPositiveInt64(actualItem, "version", out _) ||
                RequirePositiveInt64(actualItem, "orderVersion") !=
                    snapshot.Version ||
                StringValue(actualItem, "productName") != expectedItem.ProductName ||
                DecimalValue(actualItem, "quantity") != expectedItem.Quantity ||
                ReadNullableString(actualItem, "notes") != expectedItem.Notes ||
                StringValue(actualItem, "orderType") != snapshot.OrderType ||
                !IsSha256(sha) ||
                fixedSha != null && !FixedSha(fixedSha, sha) ||
                kitchen &&
                    (!actualItem.ContainsKey(
                         "offlineKitchenItemWorkflowCapabilityEnabled") ||
                     !BoolValue(actualItem,
                         "offlineKitchenItemWorkflowCapabilityEnabled")))
            {
                return false;
            }
            // The first item's hash becomes the reference, and later items never replace it.
            fixedSha ??= sha;
        }
        return true;
    }
}
