/*
 * Applies point-of-sale payment transitions to an offline read bundle held as JSON, and checks
 * whether a bundle already shows a given transition. HasExactCanonicalPaymentState compares the
 * board order or the payment row with the transition. ProjectOrderPaymentState rewrites the board
 * order, its items, its customer account charge state, its table and its workflow order.
 * ProjectPaymentList appends or reverses a payment row and then resets the list's x-total-count
 * header. Most steps validate before they mutate, and throw InvalidOverlay or BaseMismatch on
 * disagreement. Replaced pieces such as responses and workflow item templates are swapped into the
 * immutable _state through `with` expressions.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Reports whether the bundle already holds exactly the result of this transition. For a floor
    /// bundle it compares the board order's version, amounts and status, and also checks the
    /// workflow order version and the table. For a payment-state bundle it compares the payment row
    /// field by field. `created` decides whether that row must be unreversed with fresh capture
    /// figures, or reversed by this transition's operation. Any other bundle type yields false.
    /// </summary>
    private bool HasExactCanonicalPaymentState(
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        bool created)
    {
        if (_bundleType == FloorBundle)
        {
            // An order missing from the board means the result is not present, so the method
            // returns false rather than throwing.
            var boardOrder = FindBoardOrder(transition.AggregateId);
            return boardOrder is not null &&
                RequirePositiveInt64(boardOrder, "version") ==
                    transition.ResultingAggregateVersion &&
                DecimalValue(boardOrder, "finalAmount") ==
                    MinorToMajor(transition.OrderFinalAmountMinor) &&
                DecimalValue(boardOrder, "amountPaid") ==
                    MinorToMajor(transition.OrderPaidAmountMinor) &&
                DecimalValue(boardOrder, "amountDue") ==
                    MinorToMajor(transition.OrderDueAmountMinor) &&
                StringValue(boardOrder, "status") == transition.OrderStatus &&
                WorkflowOrderVersionMatches(
                    transition.AggregateId,
                    transition.ResultingAggregateVersion) &&
                BoardTableMatchesOrder(boardOrder);
        }

        // Only floor and payment-state bundles can carry this state; any other bundle type returns
        // false here.
        if (_bundleType != PaymentStateBundle) return false;
        var payment = FindPaymentBySourceIdentity(
            RequireArrayBody(ActiveOrderPaymentsKey),
            transition.Payment.PaymentSourceStableIdentity);
        // The one stable identity must appear as both sourceOperationId and
        // paymentSourceStableIdentity, so a row that matched only through the fallback in
        // FindPaymentBySourceIdentity still fails.
        if (payment is null ||
            RequirePositiveInt64(payment, "orderVersion") !=
                transition.ResultingAggregateVersion ||
            StringValue(payment, "sourceOperationId") !=
                transition.Payment.PaymentSourceStableIdentity ||
            StringValue(payment, "paymentSourceStableIdentity") !=
                transition.Payment.PaymentSourceStableIdentity ||
            DecimalValue(payment, "amount") !=
                MinorToMajor(transition.Payment.AmountMinor) ||
            StringValue(payment, "paymentMethod") !=
                transition.Payment.PaymentTypeName ||
            StringValue(payment, "currency") != transition.CurrencyCode ||
            StringValue(payment, "orderSyncId") != transition.AggregateId ||
            StringValue(payment, "paymentTypeSyncId") !=
                transition.Payment.PaymentTypeStableSyncId) return false;
        // isReversed must equal !created: false for a created payment and true for a reversal. The
        // key is checked for presence separately, so the row has to carry the flag itself.
        if (StringValue(payment, "status") != "Completed" ||
            !payment.ContainsKey("isReversed") ||
            BoolValue(payment, "isReversed") == created) return false;
        if (created)
        {
            // The captured amount is the tendered amount minus change. For example, AmountMinor
            // 2000 with change 350 gives 1650, which is 16.50. `checked` throws OverflowException
            // instead of wrapping.
            var capturedAmount = MinorToMajor(
                checked(transition.Payment.AmountMinor -
                    transition.OrderChangeAmountMinor));
            // affectsCashDrawer must match whether the transition carries a cash movement. A fresh
            // payment has nothing refunded, and its remaining return capacity equals the captured
            // amount.
            return payment["reversedAt"] is null &&
                payment["reversalSourceOperationId"] is null &&
                BoolValue(payment, "affectsCashDrawer") ==
                    (transition.CashMovement is not null) &&
                DecimalValue(payment, "capturedAmount") == capturedAmount &&
                DecimalValue(payment, "refundedAmount") == decimal.Zero &&
                DecimalValue(payment, "remainingReturnCapacity") == capturedAmount;
        }
        // A reversed row must name this transition's SourceOperationId, and its reversedAt must be
        // the same instant, compared in UTC by HasExactInstant.
        return StringValue(payment, "reversalSourceOperationId") ==
                transition.Payment.SourceOperationId &&
            HasExactInstant(payment, "reversedAt", transition.Payment.ReversedAtUtc);
    }

    /// <summary>
    /// Turns the board order into its post-payment aggregate. Nothing happens if the order is
    /// absent from the board. Item rows are projected first, and only for created payments. After
    /// that come the totals, the version and the local binding, then the customer account state,
    /// the table and the workflow order.
    /// </summary>
    private void ProjectOrderPaymentState(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        var order = FindBoardOrder(entry.AggregateId);
        if (order is null) return;

        // Prepare and resolve every item projection before turning the parent
        // order into its post-payment aggregate. A strict failure must not
        // leave a paid parent over a stale item list.
        if (transition.Payment.Status == "created")
        {
            ProjectPaymentResultingItems(order, entry, transition);
        }
        // These writes run only after ProjectPaymentResultingItems has validated every item row,
        // because that method throws before any change.
        order["status"] = transition.OrderStatus;
        order["finalAmount"] = MinorToMajor(transition.OrderFinalAmountMinor);
        order["amountPaid"] = MinorToMajor(transition.OrderPaidAmountMinor);
        order["amountDue"] = MinorToMajor(transition.OrderDueAmountMinor);
        order["version"] = transition.ResultingAggregateVersion;
        order["localOperational"] = BuildLocalOperationalBinding(entry);
        // This step can still throw InvalidOverlay or BaseMismatch, after the order fields above
        // have been set.
        ProjectPaymentCustomerAccountState(order, entry, transition, fullOperation);
        // The table refresh receives the order after its new status and amounts are written, so it
        // must follow them.
        RefreshTableForOrder(order);
        UpdateWorkflowOrder(entry.AggregateId, item =>
        {
            item["orderVersion"] = transition.ResultingAggregateVersion;
            item["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// Acts only on floor bundles and only on transitions that carry a customer financial mutation.
    /// The mutation must match the operation's exact balance write and the settlement evidence, or
    /// InvalidOverlay is thrown. The board customer must equal the mutation's customer ordinally,
    /// and the account charge state must be readable, or state-moved is thrown. The charge state is
    /// then advanced by the evaluator and written back to the order.
    /// </summary>
    private void ProjectPaymentCustomerAccountState(
        JsonObject order,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        // Customer-account financial settlement is independent from its
        // tender category. Ordinary cash/card rows have no mutation and remain
        // untouched.
        if (_bundleType != FloorBundle) return;
        var mutation = transition.CustomerFinancialMutation;
        if (mutation is null) return;
        if (!HasExactFinancialCustomerBalanceWrite(
                fullOperation,
                entry,
                mutation) ||
            !HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                .TryReadCustomerAccountSettlementPaymentTransition(
                    entry,
                    transition.AggregateId,
                    out var settlement))
        {
            throw InvalidOverlay();
        }

        if (!TryReadBoardCustomerSyncId(order, out var boardCustomerSyncId) ||
            !string.Equals(
                boardCustomerSyncId,
                mutation.CustomerStableSyncId,
                StringComparison.Ordinal) ||
            !TryReadBoardCustomerAccountChargeState(
                order,
                out var accountState))
        {
            throw BaseMismatch("state-moved");
        }

        if (settlement.IsCreated)
        {
            // Two shapes are accepted. A Payment with a debit adjustment settles a charge that is
            // active. An OrderPayment with no adjustment applies only when no charge is active.
            // Because the comparisons use `== true` and `== false`, a null charge flag matches
            // neither.
            var chargeDirectionMatches =
                (mutation.TransactionType == "Payment" &&
                    mutation.AdjustmentKind == "debit" &&
                    accountState.HasActiveCustomerAccountCharge == true) ||
                (mutation.TransactionType == "OrderPayment" &&
                    mutation.AdjustmentKind == "none" &&
                    accountState.HasActiveCustomerAccountCharge == false);
            if (!chargeDirectionMatches) throw BaseMismatch("state-moved");
        }
        else
        {
            // A local ordinary reversal can restore this order's own active
            // charge while another settlement owns its exact balance cell.
            if (!settlement.ReopensCharge ||
                mutation.TransactionType != "PaymentReversal" ||
                mutation.AdjustmentKind != "credit")
            {
                throw InvalidOverlay();
            }
            // `?.Contains(...) is not true` treats a missing id list the same as an id that is
            // absent from the list.
            if (accountState.CustomerAccountSettlementPaymentSourceOperationIds
                    ?.Contains(settlement.PaymentSourceOperationId) is not true)
            {
                throw BaseMismatch("state-moved");
            }
        }

        WriteBoardCustomerAccountChargeState(
            order,
            HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                .ApplyCustomerAccountSettlementTransition(
                    accountState,
                    settlement,
                    false));
    }

    /// <summary>
    /// Checks the payment's full resulting item list against the board order's items, and then
    /// applies it. The two sets of ids must be identical. Every row is validated, including its
    /// kitchen and delivery copies, before any row is edited, so a failure leaves all item rows
    /// untouched.
    /// </summary>
    private void ProjectPaymentResultingItems(
        JsonObject order,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        // ToDictionary throws ArgumentException when the transition repeats an item id. Duplicates
        // on the transition side therefore fail here too, before the board is read.
        var resulting = transition.ResultingItems.ToDictionary(
            item => item.OrderItemStableSyncId,
            StringComparer.Ordinal);
        // This is a complete current-state redeclaration for one compact
        // board order. Duplicate stable identities are representation drift,
        // not a request to choose a row, and all comparisons stay ordinal.
        var baseItems = RequireArray(order, "items");
        var baseById = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var node in baseItems)
        {
            var item = RequireObject(node);
            // A repeated syncId on the board is an invalid overlay rather than a mismatch.
            if (!baseById.TryAdd(RequireGuid(item, "syncId"), item))
            {
                throw InvalidOverlay();
            }
        }
        // Equal counts, together with each board id being found in `resulting` below, prove that
        // the two id sets are identical.
        if (baseById.Count != resulting.Count) throw BaseMismatch("state-moved");

        var edits = new List<(JsonObject Row, HybridEdgePosPaymentOrderItemStateV1 Resulting, long Version)>();
        foreach (var pair in baseById)
        {
            if (!resulting.TryGetValue(pair.Key, out var final))
                throw BaseMismatch("state-moved");
            var item = pair.Value;
            var actualVersion = RequireExistingPaymentItemVersion(item);
            var quantity = DecimalValue(item, "quantity");
            var quantityPaid = DecimalValue(item, "quantityPaid");
            // Quantity, version, preparation status and the bypass flag must be unchanged. The
            // base must satisfy 0 ≤ quantityPaid ≤ quantity, and the new paid quantity may only
            // rise up to quantity. The status becomes "Paid" only when this payment raises the
            // paid quantity to the full quantity; otherwise it must stay as it was. For example,
            // quantity 3 with 1 paid and final 3 gives "Paid", while final 2 keeps the base
            // status.
            if (final.Version != actualVersion ||
                final.Quantity != quantity ||
                quantity < decimal.Zero ||
                quantityPaid < decimal.Zero ||
                quantityPaid > quantity ||
                final.QuantityPaid < quantityPaid ||
                final.QuantityPaid > quantity ||
                final.PreparationStatus !=
                    PreparationStatusValue(item, "preparationStatus") ||
                !item.ContainsKey("isPreparationWorkflowBypassed") ||
                final.IsPreparationWorkflowBypassed !=
                    BoolValue(item, "isPreparationWorkflowBypassed") ||
                final.Status !=
                    ((final.QuantityPaid > quantityPaid &&
                        final.QuantityPaid == quantity)
                        ? "Paid"
                        : StringValue(item, "status")))
                throw BaseMismatch("state-moved");
            // Validate the parallel workflow representation before mutating
            // the board, so kitchen/delivery drift cannot leave a partial cut.
            ValidatePaymentResultingWorkflowItem(entry, final);
            // Edits are collected and applied only after every row has passed the checks.
            edits.Add((item, final, actualVersion));
        }

        foreach (var edit in edits)
        {
            // The version written back is the resolved version, which the check above requires to
            // equal the resulting version.
            edit.Row["version"] = edit.Version;
            edit.Row["quantityPaid"] = edit.Resulting.QuantityPaid;
            edit.Row["status"] = edit.Resulting.Status;
            ProjectPaymentResultingWorkflowItem(entry, edit.Resulting);
        }
    }

    /// <summary>
    /// Prefers the version recorded in WorkflowItemVersions, which must lie between 1 and
    /// long.MaxValue − 1. Without an entry, it falls back to the row's own positive version.
    /// </summary>
    private long RequireExistingPaymentItemVersion(JsonObject item)
    {
        var itemSyncId = RequireGuid(item, "syncId");
        if (WorkflowItemVersions.TryGetValue(itemSyncId, out var mapped))
        {
            if (mapped <= 0 || mapped >= long.MaxValue) throw InvalidOverlay();
            return mapped;
        }
        return RequirePositiveInt64(item, "version");
    }

    /// <summary>
    /// Read-only check of the item's workflow template and of every kitchen and delivery row with
    /// the same id. Each must belong to this order and carry the resulting version, or state-moved
    /// is thrown.
    /// </summary>
    private void ValidatePaymentResultingWorkflowItem(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentOrderItemStateV1 resulting)
    {
        if (WorkflowItemTemplates.TryGetValue(
                resulting.OrderItemStableSyncId,
                out var board))
        {
            if (RequireGuid(board, "syncId") != resulting.OrderItemStableSyncId ||
                StringValue(board, "orderSyncId") != entry.AggregateId ||
                RequirePositiveInt64(board, "version") != resulting.Version)
                throw BaseMismatch("state-moved");
        }
        foreach (var requestKey in new[] { KitchenKey, DeliveryKey })
        {
            var rows = TryArrayBody(requestKey);
            if (rows is null) continue;
            // Use all matching derived projections so a duplicate row
            // cannot be hidden.
            foreach (var row in rows.OfType<JsonObject>().Where(item =>
                string.Equals(
                    StringValue(item, "syncId"),
                    resulting.OrderItemStableSyncId,
                    StringComparison.Ordinal)))
            {
                if (StringValue(row, "orderSyncId") != entry.AggregateId ||
                    RequirePositiveInt64(row, "version") != resulting.Version)
                    throw BaseMismatch("state-moved");
            }
        }
    }

    /// <summary>
    /// Writes the new paid quantity and status into the workflow template and into every matching
    /// kitchen and delivery row. It runs only after ValidatePaymentResultingWorkflowItem has passed
    /// for all items.
    /// </summary>
    private void ProjectPaymentResultingWorkflowItem(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentOrderItemStateV1 resulting)
    {
        if (WorkflowItemTemplates.TryGetValue(
                resulting.OrderItemStableSyncId,
                out var board))
        {
            // The template is cloned and swapped into the immutable state with SetItem, not edited
            // in place.
            if (board.DeepClone() is not JsonObject clone)
                throw InvalidOverlay();
            clone["quantityPaid"] = resulting.QuantityPaid;
            clone["status"] = resulting.Status;
            _state = _state with
            {
                WorkflowItemTemplates = WorkflowItemTemplates.SetItem(
                    resulting.OrderItemStableSyncId,
                    clone)
            };
        }
        foreach (var requestKey in new[] { KitchenKey, DeliveryKey })
        {
            var rows = TryArrayBody(requestKey);
            if (rows is null) continue;
            foreach (var row in rows.OfType<JsonObject>().Where(item =>
                string.Equals(
                    StringValue(item, "syncId"),
                    resulting.OrderItemStableSyncId,
                    StringComparison.Ordinal)))
            {
                // An order mismatch here is InvalidOverlay, because the preceding validation
                // already rejected it as state-moved.
                if (StringValue(row, "orderSyncId") != entry.AggregateId) throw InvalidOverlay();
                row["quantityPaid"] = resulting.QuantityPaid;
                row["status"] = resulting.Status;
            }
        }
    }

    /// <summary>
    /// For a created payment, a row with the same identity must not exist yet; a complete new row
    /// is then appended. For a reversal, an unreversed row must exist and is marked reversed. Both
    /// paths finish by setting x-total-count to the list's exact length.
    /// </summary>
    private void ProjectPaymentList(
        string requestKey,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        bool created)
    {
        var payments = RequireArrayBody(requestKey);
        var identity = transition.Payment.PaymentSourceStableIdentity;
        var payment = FindPaymentBySourceIdentity(payments, identity);
        if (created)
        {
            // The captured amount is computed as in HasExactCanonicalPaymentState, with the same
            // overflow check.
            var capturedAmountMinor = checked(
                transition.Payment.AmountMinor - transition.OrderChangeAmountMinor);
            if (payment is not null) throw BaseMismatch("state-moved");
            var capturedAmount = MinorToMajor(capturedAmountMinor);
            // Numeric ids are 0 and several references are null. The one identity fills syncId,
            // sourceOperationId and paymentSourceStableIdentity, so later lookups and
            // HasExactCanonicalPaymentState find the row. The revision starts at 1.
            var row = new JsonObject
            {
                ["id"] = 0,
                ["syncId"] = identity,
                ["orderId"] = 0,
                ["orderSyncId"] = transition.AggregateId,
                ["orderVersion"] = transition.ResultingAggregateVersion,
                ["orderNumber"] = null,
                ["sourceOperationId"] = identity,
                ["paymentSourceStableIdentity"] = identity,
                ["expectedPaymentRevision"] = 1,
                ["originalPaymentReceiptId"] = entry.ReceiptId,
                ["originalPaymentResultSha256"] = entry.ResultSha256,
                ["paymentTypeId"] = null,
                ["paymentTypeSyncId"] =
                    transition.Payment.PaymentTypeStableSyncId,
                ["paymentTypeCategory"] =
                    MapTenderCategory(transition.Payment.TenderCategory),
                ["collectionMode"] = 2,
                ["affectsCashDrawer"] =
                    transition.CashMovement is not null,
                ["paymentMethod"] = transition.Payment.PaymentTypeName,
                ["amount"] = MinorToMajor(transition.Payment.AmountMinor),
                ["currency"] = transition.CurrencyCode,
                ["transactionId"] = null,
                ["status"] = "Completed",
                ["processedByUserId"] = null,
                ["createdAt"] =
                    transition.Payment.CreatedAtUtc?.ToString("O"),
                ["paymentDate"] =
                    transition.Payment.CreatedAtUtc?.ToString("O"),
                ["businessId"] = _businessId,
                ["isReversed"] = false,
                ["reversedAt"] = null,
                ["reversalId"] = null,
                ["reversalSourceOperationId"] = null,
                ["capturedAmount"] = capturedAmount,
                ["refundedAmount"] = decimal.Zero,
                ["remainingReturnCapacity"] = capturedAmount,
                ["paymentItems"] = new JsonArray(),
                ["localOperational"] = BuildLocalOperationalBinding(entry)
            };
            // Absent, not null, for ordinary payments.
            if (transition.CustomerFinancialMutation is { } mutation)
            {
                // Serialization that yields null is treated as an invalid overlay rather than
                // written as a JSON null.
                row["customerFinancialMutation"] =
                    JsonSerializer.SerializeToNode(mutation, WebJson)
                    ?? throw InvalidOverlay();
            }
            payments.Add(row);
        }
        else
        {
            if (payment is null) throw BaseMismatch("base-missing");
            // Reversing a row that is already reversed is treated as drift in the base, not
            // repeated.
            if (BoolValue(payment, "isReversed")) throw BaseMismatch("state-moved");
            payment["status"] = "LocalReversed";
            payment["isReversed"] = true;
            payment["reversedAt"] =
                transition.Payment.ReversedAtUtc?.ToString("O");
            payment["reversalSourceOperationId"] =
                transition.Payment.SourceOperationId;
            payment["orderVersion"] = transition.ResultingAggregateVersion;
            // Each reversal bumps the revision by one; `checked` throws on overflow.
            payment["expectedPaymentRevision"] =
                checked(RequirePositiveInt64(payment, "expectedPaymentRevision") + 1);
            // Captured and refunded amounts are kept, and only the remaining return capacity drops
            // to zero.
            payment["remainingReturnCapacity"] = decimal.Zero;
            payment["localOperational"] = BuildLocalOperationalBinding(entry);
        }
        // The count is taken after the append, so a created payment raises it by one.
        SetExactPaymentCountHeader(requestKey, payments.Count);
    }

    /// <summary>
    /// Returns the single row whose identity equals `identity` ordinally, or null if there is none.
    /// A row's identity is paymentSourceStableIdentity, with sourceOperationId used when the first
    /// reads as null. A second match throws InvalidOverlay.
    /// </summary>
    private static JsonObject? FindPaymentBySourceIdentity(
        JsonArray payments,
        string identity)
    {
        JsonObject? found = null;
        foreach (var node in payments.OfType<JsonObject>())
        {
            // Exact identity plus an at-most-one base proof selects this row;
            // list position is not a key.
            var nodeIdentity = StringValue(node, "paymentSourceStableIdentity")
                ?? StringValue(node, "sourceOperationId");
            if (!string.Equals(nodeIdentity, identity, StringComparison.Ordinal)) continue;
            if (found is not null) throw InvalidOverlay();
            found = node;
        }
        return found;
    }

    /// <summary>
    /// Replaces the whole Headers element of the stored response, so x-total-count is the only
    /// header afterwards. A missing response or a negative count throws InvalidOverlay.
    /// </summary>
    private void SetExactPaymentCountHeader(string requestKey, int exactCount)
    {
        if (!Responses.TryGetValue(requestKey, out var response) || exactCount < 0)
            throw InvalidOverlay();
        var headers = new JsonObject
        {
            ["x-total-count"] = exactCount.ToString(CultureInfo.InvariantCulture)
        };
        _state = _state with
        {
            Responses = Responses.SetItem(
                requestKey,
                response with { Headers = JsonSerializer.SerializeToElement(headers, WebJson) })
        };
    }

    /// <summary>
    /// Like SetExactPaymentCountHeader, but never lowers the count. It keeps the larger of the
    /// minimum and an existing header that parses. NumberStyles.None accepts digits only, with no
    /// sign or whitespace. For example, a previous "40" with minimum 12 gives 40, and an
    /// unparseable value gives 12.
    /// </summary>
    private void SetTotalCountHeader(string requestKey, int minimumCount)
    {
        if (!Responses.TryGetValue(requestKey, out var response)) throw InvalidOverlay();
        var count = minimumCount;
        if (response.Headers.ValueKind == JsonValueKind.Object &&
            response.Headers.TryGetProperty("x-total-count", out var value) &&
            value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var previous))
            count = Math.Max(count, previous);
        var headers = new JsonObject
        {
            ["x-total-count"] = count.ToString(CultureInfo.InvariantCulture)
        };
        _state = _state with
        {
            Responses = Responses.SetItem(
                requestKey,
                response with { Headers = JsonSerializer.SerializeToElement(headers, WebJson) })
        };
    }

    /// <summary>
    /// Every currency is treated as having two minor digits, so 1999 becomes 19.99. The decimal
    /// division is exact.
    /// </summary>
    private static decimal MinorToMajor(long value) => value / 100m;
    /// <summary>
    /// Case-sensitive mapping from tender category names to fixed codes; an unknown name throws
    /// InvalidOverlay.
    /// </summary>
    private static int MapTenderCategory(string value) => value switch
    {
        "Cash" => 1,
        "Card" => 2,
        "Digital" => 3,
        "BankTransfer" => 4,
        "Check" => 5,
        "Credit" => 6,
        "Other" => 7,
        "CreditCard" => 8,
        "DebitCard" => 9,
        "DigitalWallet" => 10,
        "Voucher" => 11,
        "CustomerAccount" => 12,
        _ => throw InvalidOverlay()
    };

    /// <summary>
    /// With no expected instant, the property must be null or absent. Otherwise the string is
    /// parsed with a text that has no offset taken as UTC, and compared as an instant in UTC. A
    /// missing or unparseable value yields false.
    /// </summary>
    private static bool HasExactInstant(
        JsonObject owner,
        string name,
        DateTimeOffset? expected)
    {
        if (expected is null) return owner[name] is null;
        return DateTimeOffset.TryParse(
                StringValue(owner, name),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed) &&
            parsed == expected.Value.ToUniversalTime();
    }

    /// <summary>
    /// Fills platform display facts from durable identities, and only for floor bundles that have
    /// any. Board and delivery-list orders get every fact plus the channel. Kitchen rows get the
    /// source and channel, and delivery request rows get only the source.
    /// </summary>
    private void CompletePlatformDisplay()
    {
        if (_bundleType != FloorBundle || _durableOrderDisplayIdentities.IsEmpty) return;
        // Only rows already present are looked up, by their exact current
        // orderSyncId; an absent row stays as it is.
        if (TryObjectBody(TableBoardKey)?["orders"] is JsonArray boardOrders)
        {
            foreach (var order in boardOrders.OfType<JsonObject>())
                EnrichPlatformDisplay(
                    order,
                    idProperty: "syncId",
                    allFacts: true,
                    channel: true);
        }
        if (TryArrayBody(DeliveryListKey) is { } deliveries)
        {
            foreach (var order in deliveries.OfType<JsonObject>())
                EnrichPlatformDisplay(
                    order,
                    idProperty: "syncId",
                    allFacts: true,
                    channel: true);
        }
        if (TryArrayBody(KitchenKey) is { } kitchen)
        {
            foreach (var item in kitchen.OfType<JsonObject>())
                EnrichPlatformDisplay(
                    item,
                    idProperty: "orderSyncId",
                    allFacts: false,
                    channel: true);
        }
        if (TryArrayBody(DeliveryKey) is { } ready)
        {
            foreach (var item in ready.OfType<JsonObject>())
                EnrichPlatformDisplay(
                    item,
                    idProperty: "orderSyncId",
                    allFacts: false,
                    channel: false);
        }
    }

    private void EnrichPlatformDisplay(
        JsonObject row,
        string idProperty,
        bool allFacts,
        bool channel)
    {
        // The row is skipped when it has no order id, no known identity, or an identity without
        // platform facts.
        var orderSyncId = ReadNullableString(row, idProperty);
        if (orderSyncId is null ||
            !_durableOrderDisplayIdentities.TryGetValue(
                orderSyncId,
                out var identity) ||
            identity.Platform is not { } platform) return;

        // Never overwrite an already reconciled direct Cloud value.
        SetWhenLacking(row, "orderSource", platform.OrderSource);
        if (channel)
            SetWhenLacking(row, "platformOrderChannel", platform.PlatformOrderChannel);
        if (!allFacts) return;
        SetWhenLacking(row, "platformDisplayCode", platform.PlatformDisplayCode);
        SetWhenLacking(row, "platformFulfilment", platform.PlatformFulfilment);
        SetWhenLacking(row, "platformCollection", platform.PlatformCollection);
        // The courier amount follows the same rule as SetWhenLacking: it is written only when the
        // property is absent or JSON null.
        if (platform.CourierPaysAmount is { } pays &&
            (!row.TryGetPropertyValue("courierPaysAmount", out var existingPays) ||
                existingPays is null))
        {
            row["courierPaysAmount"] = pays;
        }
    }

    /// <summary>
    /// A null value writes nothing. An existing non-null value is kept, while an explicit JSON null
    /// is replaced.
    /// </summary>
    private static void SetWhenLacking(JsonObject row, string name, string? value)
    {
        if (value is null) return;
        if (row.TryGetPropertyValue(name, out var existing) && existing is not null)
            return;
        row[name] = value;
    }

    /// <summary>
    /// Builds a fresh JSON object recording this entry's operation, receipt, sequence and hashes,
    /// plus its transport state. A new object is built on each call, so each row gets its own node.
    /// </summary>
    private JsonObject BuildLocalOperationalBinding(
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        var binding = new JsonObject
        {
            ["authority"] = "local-operational",
            ["operationId"] = entry.OperationId,
            ["receiptId"] = entry.ReceiptId,
            ["localSequence"] = entry.LocalSequence,
            ["payloadKind"] = entry.PayloadKind,
            ["payloadSha256"] = entry.PayloadSha256,
            ["commandSha256"] = entry.CommandSha256,
            ["resultSha256"] = entry.ResultSha256,
            ["transportState"] = entry.TransportState
        };
        // Cloud acceptance is reported only through the terminal-ack
        // evidence below.
        if (entry.TerminalAck is { } ack)
        {
            binding["terminalAckResultingAggregateVersion"] =
                ack.ResultingAggregateVersion;
            binding["terminalAckCloudReceiptId"] = ack.CloudReceiptId;
            binding["terminalAckServerWatermark"] = ack.ServerWatermark;
            binding["terminalAckCanonicalResultSha256"] =
                ack.CanonicalResultSha256;
            binding["terminalAckResponseSha256"] = ack.ResponseSha256;
        }
        return binding;
    }
}
