/*
 * Projects payment and refund overlay entries onto the JSON read bodies held by this projection:
 * board orders and workflow rows for a Floor bundle, or the active and history payment lists for a
 * payment-state bundle. Each entry is first bound to its parsed overlay (operation id, aggregate
 * id, previous and resulting versions, hashes), and a mismatch throws before anything is written.
 * Acknowledged refunds and payments whose order has no source version in a Floor bundle are
 * skipped, not replayed. AdvanceVersion then decides whether the write happens at all. The strict
 * JSON readers at the top turn wrong-typed values into InvalidOverlay failures.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Determinism;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>True for an acknowledged refund whose source order is not present in the Floor source.</summary>
    private bool IsAcknowledgedRefundOutsideFloorSourceCandidate(
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // Only tests the bundle, transport state, aggregate type, payload kind and the absence of
        // a source version for the order; the payload is not parsed here, so ApplyPaymentRefund
        // can use this cheaply after it has validated the binding itself.
        return _bundleType == FloorBundle
               && entry.TransportState == "acked"
               && entry.AggregateType == "order"
               && entry.PayloadKind is "pos-payment-refund-v1"
                   or "pos-order-refund-v1"
               && !Versions.ContainsKey(new AggregateKey("order", entry.AggregateId));
    }

    private bool IsAcknowledgedRefundOutsideFloorSource(
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // Candidate filtering comes first so payloads are parsed only for entries that could
        // qualify.
        if (!IsAcknowledgedRefundOutsideFloorSourceCandidate(entry))
        {
            return false;
        }

        // The canonical payload buffer is wiped in the finally block, so it is cleared even when
        // Parse throws; that exception still reaches the caller.
        var canonical = RequireCanonicalPayload(entry);
        try
        {
            // The default arm returns false, although the candidate test already limits the kind
            // to the two refund payloads.
            return entry.PayloadKind switch
            {
                "pos-payment-refund-v1" =>
                    IsPaymentRefundEntryBindingValid(entry,
                        HybridEdgePosPaymentRefundOverlayV1.Parse(canonical)),
                "pos-order-refund-v1" =>
                    IsOrderRefundEntryBindingValid(entry,
                        HybridEdgePosOrderRefundOverlayV2.Parse(canonical)),
                _ => false
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Unlike ApplyPaymentRefund, a mismatch here returns false instead of throwing, which suits
    /// the yes-or-no question asked by IsAcknowledgedRefundOutsideFloorSource.
    /// </summary>
    private static bool IsPaymentRefundEntryBindingValid(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 overlay)
        => entry.CommandType == "payment.refunded"
           && entry.AggregateType == "order"
           && MatchesEntry(entry, overlay.OperationId, overlay.OrderStableSyncId,
               overlay.PreviousVersion, overlay.ResultingVersion,
               overlay.CommandSha256, overlay.KernelResultSha256);

    /// <summary>
    /// Same binding as the payment refund, but this payload kind must arrive with the
    /// order.refunded command.
    /// </summary>
    private static bool IsOrderRefundEntryBindingValid(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderRefundOverlayV2 overlay)
        => entry.CommandType == "order.refunded"
           && entry.AggregateType == "order"
           && MatchesEntry(entry, overlay.OperationId, overlay.OrderStableSyncId,
               overlay.PreviousVersion, overlay.ResultingVersion,
               overlay.CommandSha256, overlay.KernelResultSha256);

    /// <summary>
    /// Payment counterpart of the refund candidate test. ApplyPayment calls it only after its own
    /// binding check has passed, so no payload is parsed here.
    /// </summary>
    private bool IsAcknowledgedPaymentOutsideFloorSource(
        HybridEdgeAggregateOverlayEntryV2 entry)
    {
        return _bundleType == FloorBundle
               && entry.TransportState == "acked"
               && entry.AggregateType == "order"
               && entry.PayloadKind == "pos-order-payment-state-v1"
               && !Versions.ContainsKey(new AggregateKey("order", entry.AggregateId));
    }

    /// <summary>
    /// Operation id, aggregate id and both versions must match exactly. A null command hash skips
    /// the command check entirely, while the result hash is always compared through FixedSha.
    /// </summary>
    private static bool MatchesEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        string operationId,
        string aggregateId,
        long previousVersion,
        long resultingVersion,
        string? commandSha256,
        string resultSha256)
        => entry.OperationId == operationId
           && entry.AggregateId == aggregateId
           && entry.PreviousAggregateVersion == previousVersion
           && entry.ResultingAggregateVersion == resultingVersion
           && (commandSha256 is null || FixedSha(entry.CommandSha256, commandSha256))
           && FixedSha(entry.ResultSha256, resultSha256);

    /// <summary>
    /// A missing property or a non-string value gives false rather than a partial match, and the
    /// comparison is ordinal, so case differences fail.
    /// </summary>
    private static bool ExactString(JsonElement owner, string name, string expected)
        => owner.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String
           && string.Equals(value.GetString(), expected, StringComparison.Ordinal);

    /// <summary>
    /// A null node or any node that is not an object throws InvalidOverlay.
    /// </summary>
    private static JsonObject RequireObject(JsonNode value)
        => value as JsonObject ?? throw InvalidOverlay();

    /// <summary>
    /// A missing property, a JSON null or a non-array value all throw InvalidOverlay.
    /// </summary>
    private static JsonArray RequireArray(JsonObject value, string name)
        => value[name] as JsonArray ?? throw InvalidOverlay();

    private static string RequireGuid(JsonObject owner, string name)
    {
        // Missing values fail the canonical-GUID test because TryGuid maps them to an empty
        // string.
        if (!TryGuid(owner, name, out var value)) throw InvalidOverlay();
        return value;
    }

    private static bool TryGuid(JsonObject owner, string name, out string value)
    {
        // A missing or null property becomes an empty string, but a non-string value still throws
        // through StringValue, so this Try method can throw.
        value = StringValue(owner, name) ?? string.Empty;
        return IsCanonicalGuid(value);
    }

    private static long RequirePositiveInt64(JsonObject owner, string name)
    {
        // Rejects zero, negatives, long.MaxValue and non-integer values alike.
        if (!TryPositiveInt64(owner, name, out var value)) throw InvalidOverlay();
        return value;
    }

    private static bool TryPositiveInt64(JsonObject owner, string name, out long value)
    {
        value = 0;
        // A missing or null property becomes 0, which then fails the range test below.
        try { value = owner[name]?.GetValue<long>() ?? 0; }
        catch (InvalidOperationException) { return false; }
        // Accepted range is 1 through long.MaxValue - 1; for example 7 passes, while 0, -3 and
        // long.MaxValue return false.
        return value is > 0 and < long.MaxValue;
    }

    private static string? StringValue(JsonObject owner, string name)
    {
        // Missing property and JSON null both return null; only a present value of another type is
        // treated as malformed.
        try { return owner?[name]?.GetValue<string>(); }
        catch (InvalidOperationException) { throw InvalidOverlay(); }
    }

    private static int Int32Value(JsonObject owner, string name)
    {
        // Required value: a missing property, a JSON null or a non-integer all throw
        // InvalidOverlay.
        try { return (owner[name] ?? throw InvalidOverlay()).GetValue<int>(); }
        catch (InvalidOperationException) { throw InvalidOverlay(); }
    }

    private static int? ReadNullableInt32(JsonObject owner, string name)
    {
        // A missing property and an explicit JSON null both read as null; a present value must be
        // an integer.
        if (owner?[name] is null) return null;
        try { return owner[name]!.GetValue<int>(); }
        catch (InvalidOperationException) { throw InvalidOverlay(); }
    }

    /// <summary>
    /// Same null handling as ReadNullableInt32, with the string type rules of StringValue.
    /// </summary>
    private static string? ReadNullableString(JsonObject owner, string name)
        => owner?[name] is null ? null : StringValue(owner, name);

    private static decimal DecimalValue(JsonObject owner, string name)
    {
        // Required decimal: a missing property, a JSON null or a non-numeric value throws
        // InvalidOverlay.
        try { return (owner[name] ?? throw InvalidOverlay()).GetValue<decimal>(); }
        catch (InvalidOperationException) { throw InvalidOverlay(); }
    }

    private static bool TryDecimalValue(JsonObject owner, string name, out decimal value)
    {
        value = default;
        try
        {
            // False for a missing property, a non-value node such as an object, or a value that
            // cannot be read as decimal.
            return owner[name] is JsonValue json && json.TryGetValue(out value);
        }
        catch (InvalidOperationException) { return false; }
    }

    private static decimal NullableMoneyValueOrZero(JsonObject owner, string name)
    {
        // The key must be present: {"x": null} reads as 0m, while {} throws, so an absent field is
        // never taken as zero money.
        if (!owner.ContainsKey(name)) throw InvalidOverlay();
        return owner[name] is null ? 0m : DecimalValue(owner, name);
    }

    private static string PreparationStatusValue(JsonObject owner, string name)
    {
        // Accepts either the name or the numeric form of the status and always returns the name,
        // so both encodings project the same way.
        if (!owner.ContainsKey(name) || owner[name] is not JsonValue value) throw InvalidOverlay();
        // The name match is exact and case-sensitive: "Delivered" passes, while "delivered"
        // throws.
        if (value.TryGetValue<string>(out var text)) return text switch
        {
            "Pending" => "Pending",
            "ReadyForDelivery" => "ReadyForDelivery",
            "Delivered" => "Delivered",
            _ => throw InvalidOverlay()
        };
        // Numeric form: 0, 1 and 2 map to Pending, ReadyForDelivery and Delivered; 3 or -1 throws.
        if (value.TryGetValue<int>(out var number)) return number switch
        {
            0 => "Pending",
            1 => "ReadyForDelivery",
            2 => "Delivered",
            _ => throw InvalidOverlay()
        };
        // Any other value kind, such as a boolean, is malformed.
        throw InvalidOverlay();
    }

    private static bool BoolValue(JsonObject owner, string name)
    {
        // A missing property or JSON null reads as false; a present non-boolean throws
        // InvalidOverlay.
        try { return owner[name]?.GetValue<bool>() ?? false; }
        catch (InvalidOperationException) { throw InvalidOverlay(); }
    }

    private static void Replace(JsonArray values, JsonObject current, JsonObject replacement)
    {
        // If current is no longer an element of the array, the replacement is refused instead of
        // being appended.
        var index = values.IndexOf(current);
        if (index < 0) throw InvalidOverlay();
        values[index] = replacement;
    }

    private void ApplyPaymentRefund(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 overlay,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        // Here a binding mismatch is fatal, unlike IsPaymentRefundEntryBindingValid, because the
        // entry is about to be written.
        if (entry.CommandType != "payment.refunded" || entry.AggregateType != "order"
            || !MatchesEntry(entry, overlay.OperationId, overlay.OrderStableSyncId,
                overlay.PreviousVersion, overlay.ResultingVersion,
                overlay.CommandSha256, overlay.KernelResultSha256))
        {
            throw InvalidOverlay();
        }

        // Binding is checked before this omission, so even omitted entries must be internally
        // consistent.
        if (OmitVerifiedOutOfScopeFloorFinancialEntry(entry))
        {
            return;
        }

        if (IsAcknowledgedRefundOutsideFloorSourceCandidate(entry))
        {
            // Do not replay the refund locally, attach a delta, or create a synthetic local
            // source read. The normal Floor bootstrap will exclude it through the returned
            // source cutoff whenever it is outside the accepted 24-hour source.
            return;
        }
        // No write when AdvanceVersion declines the transition; seedOnly is false, so a refund is
        // never applied as a seed.
        if (!AdvanceVersion("order", overlay.OrderStableSyncId,
                overlay.PreviousVersion, overlay.ResultingVersion,
                entry.TransportState, seedOnly: false))
        {
            return;
        }

        if (_bundleType == FloorBundle)
        {
            ProjectPaymentRefundedFloorOrder(entry, overlay, fullOperation);
            return;
        }

        // Bundles other than Floor and payment-state still reach AdvanceVersion above but project
        // no body changes.
        if (_bundleType == PaymentStateBundle)
        {
            ProjectPaymentRefundedPayment(entry, overlay);
        }
    }

    private void ProjectPaymentRefundedFloorOrder(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 value,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        // A missing board order is skipped silently, even though its version was already advanced
        // by the caller.
        var order = FindBoardOrder(value.OrderStableSyncId);
        if (order is null) { return; }
        var transition = value.OpenOrderTransition;
        if (transition is not null)
        {
            // The base check is skipped when a durable head already covers the refund base;
            // otherwise the board's status, finalAmount and amountDue must equal the transition's
            // previous values.
            if (!DurableFloorHeadBridgesGap(order, value.OrderStableSyncId,
                    value.PreviousVersion)
                && !transition.MatchesPrevious(StringValue(order, "status") ?? string.Empty,
                    DecimalValue(order, "finalAmount"), DecimalValue(order, "amountDue")))
            {
                throw BaseMismatch("state-moved");
            }
            // Paid and due amounts change only when the overlay carries an open-order transition;
            // the fields written below change in every case.
            order["amountPaid"] = transition.AmountPaid;
            order["amountDue"] = transition.AmountDue;
        }
        order["status"] = value.ResultingOrderStatus;
        order["version"] = value.ResultingVersion;
        order["refundReason"] = value.Reason;
        order["localRefundAmount"] = value.RefundAmount;
        order["localOperational"] = BuildLocalOperationalBinding(entry);
        // Runs before any removal so the customer account state is still written into the board
        // order object.
        ProjectPaymentRefundCustomerAccountState(order, entry, value, fullOperation);
        // A fully refunded order releases its table, leaves the board and gets a tombstone; a
        // partial refund only refreshes the table from the updated order.
        if (value.ResultingOrderStatus == "Refunded")
        {
            ReleaseTableForOrder(order);
            RemoveBoardOrder(value.OrderStableSyncId);
            AddTombstone("order", value.OrderStableSyncId, "refunded", entry);
        }
        else
        {
            RefreshTableForOrder(order);
        }
        // The workflow row receives the new version and status in both cases.
        UpdateWorkflowOrder(value.OrderStableSyncId, workflow =>
        {
            workflow["orderVersion"] = value.ResultingVersion;
            workflow["status"] = value.ResultingOrderStatus;
            workflow["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// True when durable reconciliation repaired this Floor source to at least the refund base.
    /// In that case the in-memory delta for the first post-gap payment is a sequence discontinuity,
    /// but the write-through store must still receive the newer complete head and its children.
    /// </summary>
    private bool DurableFloorHeadBridgesGap(
        JsonObject order,
        string orderStableSyncId,
        long previousVersion)
        => TryPositiveInt64(order, "version", out var sourceVersion)
           && sourceVersion < previousVersion
           && _durableLocalCurrentFloorHeads.Any(head =>
               head.OrderStableSyncId == orderStableSyncId
               && head.Version >= previousVersion);

    private void ProjectPaymentRefundCustomerAccountState(
        JsonObject order,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 overlay,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        // Reconciliation loads one immutable operation group. Unrelated newer same-customer
        // financial rows are carried by their own complete groups and are never cherry-picked here.
        var financialOverlay = ReadExactCustomerFinancialOverlay(fullOperation, entry);
        // No customer financial overlay in this operation group means the refund does not touch
        // customer account state.
        if (financialOverlay is null)
        {
            return;
        }

        var customerOverlay = financialOverlay.Value.Payload;
        // The credit must mirror the refund: type Credit, the same amount, the fixed reversal
        // description, no payment method, the refund's operation id as reference, and a settlement
        // transition that reopens a charge. Anything else is malformed.
        if (customerOverlay.AdjustmentType != "Credit"
            || customerOverlay.Amount != overlay.RefundAmount
            || customerOverlay.Description != "Order payment reversal"
            || customerOverlay.PaymentMethod is not null
            || customerOverlay.Reference != entry.OperationId
            || !HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                .TryReadCustomerAccountSettlementPaymentTransition(
                    entry, overlay.OrderStableSyncId,
                    out var settlementTransition)
            || !settlementTransition.ReopensCharge)
        {
            throw InvalidOverlay();
        }

        // The board order must belong to the same customer and already list the settlement
        // payment's source operation id; a null list counts as a mismatch.
        if (!TryReadBoardCustomerSyncId(order, out var boardCustomerSyncId)
            || !string.Equals(boardCustomerSyncId, customerOverlay.CustomerStableSyncId,
                StringComparison.Ordinal)
            || !TryReadBoardCustomerAccountChargeState(order, out var boardAccountState)
            || boardAccountState.CustomerAccountSettlementPaymentSourceOperationIds?
                .Contains(settlementTransition.PaymentSourceOperationId) != true)
        {
            throw BaseMismatch("state-moved");
        }

        // Applying the settlement with paymentApplied false undoes the payment's effect, so the
        // charge must come back as active.
        var reopened = HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
            .ApplyCustomerAccountSettlementTransition(
                boardAccountState,
                settlementTransition,
                paymentApplied: false);
        // A charge that does not reopen means the board state no longer matches what the refund
        // expected.
        if (reopened.HasActiveCustomerAccountCharge != true)
        {
            throw BaseMismatch("state-moved");
        }

        WriteBoardCustomerAccountChargeState(order, reopened);
    }

    private void ProjectPaymentRefundedPayment(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 value)
    {
        // The active list must contain exactly one source payment; none gives base-missing, and
        // duplicates throw inside FindPaymentRefundSource.
        var active = RequireArrayBody(ActiveOrderPaymentsKey);
        var activeSource = FindPaymentRefundSource(active, value.PaymentSourceOperationId)
                           ?? throw BaseMismatch("base-missing");
        ApplyPaymentRefund(activeSource, entry, value);

        var history = RequireArrayBody(PaymentStateKey);
        // The history list may lack the source payment, so updating it is optional.
        var historySource = FindPaymentRefundSource(history, value.PaymentSourceOperationId);
        if (historySource is not null)
        {
            ApplyPaymentRefund(historySource, entry, value);
        }

        // A refund row is ensured in both lists; the history row is modeled on the active source
        // when history has no copy.
        ProjectRefundHistoryPayment(active, entry, activeSource, value.OrderStableSyncId,
            value.ResultingVersion, value.OccurredAtUtc, value.PaymentSourceOperationId,
            value.PaymentTypeStableSyncId, value.CurrencyCode, value.AffectsCashDrawer,
            value.RefundAmount);
        ProjectRefundHistoryPayment(history, entry, historySource ?? activeSource,
            value.OrderStableSyncId, value.ResultingVersion, value.OccurredAtUtc,
            value.PaymentSourceOperationId, value.PaymentTypeStableSyncId,
            value.CurrencyCode, value.AffectsCashDrawer, value.RefundAmount);
        // Count headers are set from the final array sizes, so they include any refund rows just
        // appended.
        SetExactPaymentCountHeader(ActiveOrderPaymentsKey, active.Count);
        SetExactPaymentCountHeader(PaymentStateKey, history.Count);
    }

    private void ProjectRefundHistoryPayment(
        JsonArray payments,
        HybridEdgeAggregateOverlayEntryV2 entry,
        JsonObject sourcePayment,
        string orderStableSyncId,
        long orderVersion,
        DateTimeOffset occurredAtUtc,
        string sourcePaymentOperationId,
        string paymentTypeStableSyncId,
        string currencyCode,
        bool affectsCashDrawer,
        decimal refundAmount)
    {
        // Preserve the immutable payload and the historically committed command-only
        // payment_refund source. A later legacy APK row refunding the same source must still
        // compare by the canonical source binding, not by its new operation identity.
        if (!OrderRefundPaymentAllocationIdentityV1.TryDerive(
                entry.CommandType == "order.refunded"
                    ? entry.OperationId
                    : entry.ProtectedIdempotencyKey,
                sourcePaymentOperationId,
                out var derivedSourceOperationId))
        {
            throw InvalidOverlay();
        }

        // The source is validated before the lookup, so even an existing refund row is accepted
        // only while its source payment still qualifies.
        var sourceMethod = RequireRefundHistorySource(sourcePayment, sourcePaymentOperationId,
            orderStableSyncId, paymentTypeStableSyncId, currencyCode, affectsCashDrawer);
        // An existing row with the derived identity makes this a replay: it must match exactly and
        // nothing is added.
        var source = FindPaymentBySourceIdentity(payments, derivedSourceOperationId);
        if (source is not null)
        {
            RequireExactRefundHistoryPayment(source, derivedSourceOperationId, orderStableSyncId,
                orderVersion, paymentTypeStableSyncId, sourceMethod, currencyCode,
                affectsCashDrawer, refundAmount);
            return;
        }

        // Without an orderId on the source payment no row can be built, so that case throws
        // instead of writing a null.
        var orderId = sourcePayment["orderId"]?.DeepClone() ?? throw InvalidOverlay();
        // The new row carries a negative amount (a 12.50 refund becomes -12.50), status Refunded
        // and zero captured, refunded and remaining amounts, which are exactly the values
        // RequireExactRefundHistoryPayment expects on a replay.
        payments.Add(new JsonObject
        {
            // Zero is the exact server optimistic-concurrency sentinel for a refund identity.
            ["id"] = 0, ["syncId"] = derivedSourceOperationId, ["orderId"] = orderId,
            ["orderSyncId"] = orderStableSyncId,
            ["orderVersion"] = orderVersion,
            ["orderNumber"] = sourcePayment["orderNumber"]?.DeepClone(),
            ["sourceOperationId"] = derivedSourceOperationId,
            ["paymentSourceStableIdentity"] = derivedSourceOperationId,
            ["expectedPaymentRevision"] = null,
            ["originalPaymentReceiptId"] = null,
            ["originalPaymentResultSha256"] = null,
            ["paymentTypeId"] = null,
            ["paymentTypeSyncId"] = paymentTypeStableSyncId,
            ["paymentTypeCategory"] = sourcePayment["paymentTypeCategory"]?.DeepClone(),
            ["collectionMode"] = sourcePayment["collectionMode"]?.DeepClone(),
            ["affectsCashDrawer"] = affectsCashDrawer,
            ["paymentMethod"] = sourceMethod,
            ["amount"] = -refundAmount, ["currency"] = currencyCode, ["transactionId"] = null,
            ["status"] = "Refunded", ["processedByUserId"] = null,
            ["createdAt"] = occurredAtUtc.ToString("O"),
            ["paymentDate"] = occurredAtUtc.ToString("O"), ["businessId"] = _businessId,
            ["isReversed"] = false, ["reversedAt"] = null, ["reversalId"] = null,
            ["reversalSourceOperationId"] = null, ["capturedAmount"] = 0m,
            ["refundedAmount"] = 0m, ["remainingReturnCapacity"] = 0m,
            ["paymentItems"] = new JsonArray(), ["localOperational"] = BuildLocalOperationalBinding(entry)
        });
    }

    private static string RequireRefundHistorySource(
        JsonObject payment,
        string sourcePaymentOperationId,
        string orderStableSyncId,
        string paymentTypeStableSyncId,
        string currencyCode,
        bool affectsCashDrawer)
    {
        // The stable identity is preferred, falling back to sourceOperationId, the same rule
        // FindPaymentRefundSource uses.
        var identity = StringValue(payment, "paymentSourceStableIdentity")
                       ?? StringValue(payment, "sourceOperationId");
        var paymentMethod = StringValue(payment, "paymentMethod");
        // The source must be an unreversed payment with a positive amount, the same order, payment
        // type, currency and cash-drawer flag, an orderId, and a payment method that passes
        // IsBounded at 512.
        if (identity != sourcePaymentOperationId
            || StringValue(payment, "orderSyncId") != orderStableSyncId
            || StringValue(payment, "paymentTypeSyncId") != paymentTypeStableSyncId
            || StringValue(payment, "currency") != currencyCode
            || BoolValue(payment, "affectsCashDrawer") != affectsCashDrawer
            || BoolValue(payment, "isReversed")
            || DecimalValue(payment, "amount") <= 0m
            || payment["orderId"] is null
            || !IsBounded(paymentMethod, 512))
        {
            throw BaseMismatch("state-moved");
        }
        return paymentMethod!;
    }

    private static void RequireExactRefundHistoryPayment(
        JsonObject payment,
        string allocationSourceOperationId,
        string orderStableSyncId,
        long resultingOrderVersion,
        string paymentTypeStableSyncId,
        string paymentMethod,
        string currencyCode,
        bool affectsCashDrawer,
        decimal refundAmount)
    {
        // Every field must match exactly except orderVersion, which may be newer: for a refund
        // resulting in version 6, a row at 6 or 7 passes and a row at 5 fails.
        if (StringValue(payment, "sourceOperationId") != allocationSourceOperationId
            || StringValue(payment, "paymentSourceStableIdentity") != allocationSourceOperationId
            || StringValue(payment, "orderSyncId") != orderStableSyncId
            || RequirePositiveInt64(payment, "orderVersion") < resultingOrderVersion
            || StringValue(payment, "paymentTypeSyncId") != paymentTypeStableSyncId
            || StringValue(payment, "paymentMethod") != paymentMethod
            || StringValue(payment, "currency") != currencyCode
            || BoolValue(payment, "affectsCashDrawer") != affectsCashDrawer
            || DecimalValue(payment, "amount") != -refundAmount
            || StringValue(payment, "status") != "Refunded"
            || BoolValue(payment, "isReversed")
            || DecimalValue(payment, "capturedAmount") != 0m
            || DecimalValue(payment, "refundedAmount") != 0m
            || DecimalValue(payment, "remainingReturnCapacity") != 0m
            || payment["paymentItems"] is not JsonArray items
            || items.Count != 0)
        {
            throw BaseMismatch("acknowledged-state-differs");
        }
    }

    private void ApplyPaymentRefund(
        JsonObject payment,
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentRefundOverlayV1 overlay)
    {
        // Optimistic base check: the returned amount must still equal the overlay's previous
        // value. With previous 0 and resulting 10, a payment already showing 10 throws
        // state-moved.
        if (BoolValue(payment, "isReversed")
            || DecimalValue(payment, "refundedAmount") != overlay.PreviousReturnedAmount)
        {
            throw BaseMismatch("state-moved");
        }

        payment["orderVersion"] = overlay.ResultingVersion;
        payment["status"] = overlay.ResultingPaymentStatus;
        // checked makes a revision of long.MaxValue throw instead of wrapping to a negative
        // number.
        payment["expectedPaymentRevision"] = checked(overlay.PreviousPaymentRevision + 1L);
        payment["refundedAmount"] = overlay.ResultingReturnedAmount;
        payment["remainingReturnCapacity"] = overlay.RemainingReturnCapacity;
        payment["refundOperationId"] = overlay.OperationId;
        payment["refundReceiptId"] = overlay.OriginalPaymentReceiptId;
        payment["localOperational"] = BuildLocalOperationalBinding(entry);
    }

    private static JsonObject? FindPaymentRefundSource(
        JsonArray payments,
        string sourceOperationId)
    {
        JsonObject? match = null;
        // Non-object array elements are ignored; the identity rule matches
        // RequireRefundHistorySource.
        foreach (var payment in payments.OfType<JsonObject>())
        {
            var identity = StringValue(payment, "paymentSourceStableIdentity")
                           ?? StringValue(payment, "sourceOperationId");
            if (identity != sourceOperationId)
            {
                continue;
            }

            // Two payments with the same source identity make the target ambiguous, so the list is
            // treated as malformed.
            if (match is not null)
            {
                throw InvalidOverlay();
            }
            match = payment;
        }
        return match;
    }

    private void RegisterPaymentVersions()
    {
        // A payment-state bundle without an active payments body registers nothing.
        var payments = TryArrayBody(ActiveOrderPaymentsKey);
        if (payments is null)
        {
            return;
        }

        foreach (var payment in payments.OfType<JsonObject>())
        {
            // Rows without a canonical order GUID or with a version outside the positive range are
            // skipped; each remaining row registers its own order version.
            if (TryGuid(payment, "orderSyncId", out var orderSyncId)
                && TryPositiveInt64(payment, "orderVersion", out var orderVersion))
            {
                RegisterVersion("order", orderSyncId, orderVersion);
            }
        }
    }

    private void ApplyPayment(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        // A created payment must come from a manual or cash create command, and any other status
        // must come from payment.reversed.
        var created = transition.Payment.Status == "created";
        var expectedCommand = created
            ? entry.CommandType is "payment.manual-created" or "payment.cash-created"
            : entry.CommandType == "payment.reversed";
        // The collection mode must be manual-external-record for every accepted command,
        // cash-created included.
        var manual = string.Equals(transition.Payment.CollectionMode, "manual-external-record",
            StringComparison.Ordinal);
        // Null is passed as the command hash, so only the kernel result hash is compared for
        // payments.
        var entryMatches = MatchesEntry(entry, transition.OperationId, transition.AggregateId,
            transition.PreviousAggregateVersion, transition.ResultingAggregateVersion,
            null, transition.KernelResultSha256);
        var aggregateTypeMatches = entry.AggregateType == "order";
        if (!expectedCommand || !manual || !entryMatches || !aggregateTypeMatches)
        {
            // Instead of one generic message, the exception lists each binding check separately so
            // the failing condition is visible.
            throw new InvalidDataException(
                "The payment overlay binding is invalid. "
                + $"Created={created}, CommandType={entry.CommandType}, "
                + $"ExpectedCommand={expectedCommand}, "
                + $"CollectionMode={transition.Payment.CollectionMode}, "
                + $"CollectionModeMatches={manual}, "
                + $"EntryMatches={entryMatches}, "
                + $"AggregateTypeMatches={aggregateTypeMatches}.");
        }

        if (OmitVerifiedOutOfScopeFloorFinancialEntry(entry))
        {
            return;
        }

        if (IsAcknowledgedPaymentOutsideFloorSource(entry))
        {
            // The durable acknowledgement arrived after the source published its cutoff. The kernel
            // and original committed result remain immutable; the local projector must not invent
            // a synthetic base or split one command across two differently protected bodies.
            return;
        }

        // When the source already sits at this entry's resulting version and the entry is
        // acknowledged, the source must already hold the canonical payment state.
        var aggregate = new AggregateKey("order", entry.AggregateId);
        if (Versions.TryGetValue(aggregate, out var sourceVersion)
            && sourceVersion == entry.ResultingAggregateVersion
            && entry.TransportState == "acked"
            && !HasExactCanonicalPaymentState(transition, created))
        {
            throw BaseMismatch("acknowledged-state-differs");
        }
        // A created payment in a payment-state bundle is advanced as a seed; every other case is a
        // full advance.
        var shouldWrite = AdvanceVersion("order", entry.AggregateId,
            entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.TransportState, seedOnly: _bundleType == PaymentStateBundle && created);
        if (!shouldWrite)
        {
            return;
        }

        // Order payment state is projected for every bundle, but the payment lists only for a
        // payment-state bundle.
        ProjectOrderPaymentState(entry, transition, fullOperation);
        if (_bundleType == PaymentStateBundle)
        {
            ProjectPaymentList(ActiveOrderPaymentsKey, entry, transition, created);
            ProjectPaymentList(PaymentStateKey, entry, transition, created);
            // A reversal also tombstones the payment under its stable source identity.
            if (!created)
            {
                AddTombstone("payment", transition.Payment.PaymentSourceStableIdentity,
                    "reversed", entry);
            }
        }
    }
}
