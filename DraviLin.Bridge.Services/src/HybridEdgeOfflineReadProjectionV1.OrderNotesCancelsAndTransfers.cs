/*
 * Checks and applies overlay entries for order-level commands (order and item note updates, order
 * snapshots, item cancellations, and customer-account transfers and their reversals) against the
 * projection's board order and its kitchen and delivery workflow rows. Each Apply method first
 * makes the entry agree with its payload and throws InvalidOverlay if it does not. It then
 * compares the canonical board and workflow state with the entry's result where the entry is
 * already at that state, throwing BaseMismatch on a difference. Only then does it call
 * AdvanceVersion, and it mutates JSON only when that returns true. The HasExact and Workflow
 * predicates only read; they share the board order from FindBoardOrder and the arrays from
 * TryArrayBody with the Apply methods that write them.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// True only if every place holding the order agrees on version and notes: the board order if
    /// present, and each kitchen or delivery row whose orderSyncId is orderId. At least one of
    /// these must exist. For example, with no board order and one kitchen row at orderVersion 5
    /// with notes "x", a call with version 5 and "x" returns true. With no board order and no rows
    /// it returns false.
    /// </summary>
    private bool HasExactCanonicalOrderNote(
        string orderId,
        long version,
        string? notes)
    {
        // Tracks whether any source held the order at all, so an order found nowhere is not
        // treated as a match.
        var matched = false;
        var order = FindBoardOrder(orderId);
        if (order is not null)
        {
            matched = RequirePositiveInt64(order, "version") == version
                && ReadNullableString(order, "notes") == notes;
            // A board order that is present but differs fails at once, without looking at the
            // workflow rows.
            if (!matched) return false;
        }

        foreach (var key in new[] { KitchenKey, DeliveryKey })
        {
            var array = TryArrayBody(key);
            if (array is null) continue;
            foreach (var workflow in array.OfType<JsonObject>().Where(value =>
                         StringValue(value, "orderSyncId") == orderId))
            {
                // Set before the comparison, so a single agreeing workflow row is enough when the
                // board order is missing.
                matched = true;
                if (RequirePositiveInt64(workflow, "orderVersion") != version
                    || ReadNullableString(workflow, "orderNotes") != notes)
                    return false;
            }
        }
        return matched;
    }

    /// <summary>
    /// Unlike the order-note check, this one needs the board order at the given version. Each
    /// expected line must be a board item with equal notes. Workflow rows for the item are
    /// optional, but any that exist must agree.
    /// </summary>
    private bool HasExactCanonicalOrderItemNotes(
        string orderId,
        long version,
        IReadOnlyList<HybridEdgeOrderItemNoteTerminalAckLineV2> expected)
    {
        // An empty expectation never counts as a match.
        if (expected.Count == 0) return false;
        var order = FindBoardOrder(orderId);
        if (order is null || RequirePositiveInt64(order, "version") != version
            || order["items"] is not JsonArray boardItems) return false;

        foreach (var line in expected)
        {
            var boardItem = FindByGuid(boardItems, "syncId",
                line.OrderItemStableSyncId);
            if (boardItem is null || ReadNullableString(boardItem, "notes") != line.Notes)
                return false;
            foreach (var key in new[] { KitchenKey, DeliveryKey })
            {
                var array = TryArrayBody(key);
                if (array is null) continue;
                foreach (var workflow in array.OfType<JsonObject>().Where(value =>
                             StringValue(value, "syncId") == line.OrderItemStableSyncId))
                {
                    // A workflow row with the item's syncId but a different orderSyncId fails the
                    // check, as does a different version or different notes.
                    if (StringValue(workflow, "orderSyncId") != orderId
                        || RequirePositiveInt64(workflow, "orderVersion") != version
                        || ReadNullableString(workflow, "notes") != line.Notes)
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Compares the board order with the transition's resulting version, status and every money
    /// field. taxAmount and changeAmount are read through NullableMoneyValueOrZero rather than
    /// DecimalValue. The board must also hold an items array.
    /// </summary>
    private bool HasExactCanonicalCancellation(
        HybridEdgePosOrderItemCancelAggregateTransitionV2 transition)
    {
        var order = FindBoardOrder(transition.AggregateId);
        if (order is null
            || RequirePositiveInt64(order, "version") != transition.ResultingAggregateVersion
            || StringValue(order, "status") != transition.ResultingStatus
            || DecimalValue(order, "totalAmount") != transition.TotalAmount
            || DecimalValue(order, "discountAmount") != transition.DiscountAmount
            || NullableMoneyValueOrZero(order, "taxAmount") != transition.TaxAmount
            || DecimalValue(order, "finalAmount") != transition.FinalAmount
            || DecimalValue(order, "amountPaid") != transition.AmountPaid
            || DecimalValue(order, "amountDue") != transition.AmountDue
            || NullableMoneyValueOrZero(order, "changeAmount") != transition.ChangeAmount
            || order["items"] is not JsonArray boardItems) return false;

        foreach (var line in transition.Lines)
        {
            var boardItem = FindByGuid(boardItems, "syncId", line.OrderItemStableSyncId);
            // A fully cancelled line (remaining quantity 0) must be gone from the board items and
            // from both workflow arrays.
            if (line.RemainingQuantity == 0m)
            {
                if (boardItem is not null || WorkflowContains(line.OrderItemStableSyncId)) return false;
                continue;
            }
            // A partly remaining line must still be on the board with the remaining quantity, the
            // remaining total price and the line status.
            if (boardItem is null || DecimalValue(boardItem, "quantity") != line.RemainingQuantity
                || DecimalValue(boardItem, "totalPrice") != line.RemainingTotalPrice
                || StringValue(boardItem, "status") != line.Status) return false;
            if (!WorkflowLineMatchesCancellation(transition.AggregateId,
                transition.ResultingAggregateVersion, line.OrderItemStableSyncId,
                line.RemainingQuantity)) return false;
        }
        // After all lines pass, the workflow rows for the order and the board table must also
        // agree with the result.
        return WorkflowOrderVersionMatches(transition.AggregateId,
            transition.ResultingAggregateVersion) && BoardTableMatchesOrder(order);
    }

    /// <summary>
    /// True when each of the two arrays is missing, has no row with itemId, or has only rows
    /// carrying this order id, order version and quantity. Having no rows counts as a match.
    /// </summary>
    private bool WorkflowLineMatchesCancellation(
        string orderId,
        long orderVersion,
        string itemId,
        decimal quantity)
    {
        return new[] { KitchenKey, DeliveryKey }.All(key =>
        {
            var array = TryArrayBody(key);
            return array is null || array.OfType<JsonObject>()
                .Where(item => StringValue(item, "syncId") == itemId)
                .All(item => StringValue(item, "orderSyncId") == orderId
                    && RequirePositiveInt64(item, "orderVersion") == orderVersion
                    && DecimalValue(item, "quantity") == quantity);
        });
    }

    /// <summary>
    /// True if either workflow array holds a row whose syncId is itemId.
    /// </summary>
    private bool WorkflowContains(string itemId)
        => new[] { KitchenKey, DeliveryKey }.Any(key =>
            TryArrayBody(key) is { } array && FindByGuid(array, "syncId", itemId) is not null);

    /// <summary>
    /// There are three paths. With a terminal ack, the ack must be an item-note update, and in the
    /// exact ack state the item notes must already be canonical. Without an ack, at the resulting
    /// state but not yet canonical, board and workflow must match the snapshot; the snapshot is
    /// then reprojected without AdvanceVersion. Every other case goes through AdvanceVersion before
    /// projecting.
    /// </summary>
    private void ApplyOrderSnapshot(
        HybridEdgeAggregateOverlayEntryV2 entry,
        ReadOnlySpan<byte> payload)
    {
        if (!HybridEdgePosOrderSnapshotOverlayV1.IsSupportedCommandType(entry.CommandType))
            throw InvalidOverlay();
        var snapshot = ParseOrderSnapshot(entry, payload);
        // exactState is false whenever a terminal ack is present, so acked entries never take the
        // reprojection path.
        var exactState = entry.TerminalAck is null && IsCurrentResultingState(entry);
        var exactCanonical = exactState && HasExactCanonicalOrderSnapshot(snapshot);
        // stateMatched is evaluated only on the reprojection path; short-circuiting skips
        // FindBoardOrder in every other case.
        var stateMatched = exactState && !exactCanonical
            && FindBoardOrder(snapshot.OrderStableSyncId) is { } board
            && BoardOrderMatchesSnapshot(board, snapshot)
            && HasExactOrMissingWorkflowOrder(snapshot);
        if (entry.TerminalAck is { } ack)
        {
            if (ack.CommandType != "order.item-note-updated")
                throw InvalidOverlay();
            if (IsExactTerminalAckState(entry)
                && !HasExactCanonicalOrderItemNotes(
                    entry.AggregateId,
                    ack.ResultingAggregateVersion,
                    ack.ItemNotes))
                throw BaseMismatch("acknowledged-state-differs");
        }
        else if (exactState && !exactCanonical)
        {
            if (!stateMatched) throw BaseMismatch("acknowledged-state-differs");
            ProjectSnapshot(snapshot, entry);
            // Marks the current operation as reprojected; the early return skips AdvanceVersion,
            // since the version is already at the result.
            _currentOperationReprojected = true;
            return;
        }
        // The sixth argument is true only for an order.created entry whose previous version is 0.
        // The last argument is the ack's resulting version, or null when there is no ack.
        if (!AdvanceVersion("order", entry.AggregateId, entry.PreviousAggregateVersion,
                entry.ResultingAggregateVersion, entry.TransportState,
                entry.CommandType == "order.created" && entry.PreviousAggregateVersion == 0,
                entry.TerminalAck?.ResultingAggregateVersion)) return;
        ProjectSnapshot(snapshot, entry);
    }

    /// <summary>
    /// Kitchen is checked with the kitchen flag set and delivery without it; both must pass.
    /// </summary>
    private bool HasExactOrMissingWorkflowOrder(PosOpenOrderSnapshot snapshot) =>
        HasExactOrMissingWorkflowOrder(KitchenKey, snapshot, true)
        && HasExactOrMissingWorkflowOrder(DeliveryKey, snapshot, false);

    /// <summary>
    /// A missing array, or one with no row for the order, passes; otherwise WorkflowMatchesSnapshot
    /// decides for that array.
    /// </summary>
    private bool HasExactOrMissingWorkflowOrder(
        string requestKey,
        PosOpenOrderSnapshot snapshot,
        bool kitchen)
    {
        var array = TryArrayBody(requestKey);
        if (array is null) return true;
        return !array.OfType<JsonObject>().Any(item =>
                StringValue(item, "orderSyncId") == snapshot.OrderStableSyncId)
            || WorkflowMatchesSnapshot(requestKey, snapshot, kitchen);
    }

    /// <summary>
    /// The payload envelope must repeat each identity field of the entry exactly, including
    /// business, node, versions and both hashes. The embedded snapshot must name the same order at
    /// the resulting version, carry a SHA-256 snapshot hash and have initialized Items. Every item
    /// needs a canonical GUID id and initialized SelectedOptions.
    /// </summary>
    private static PosOpenOrderSnapshot ParseOrderSnapshot(
        HybridEdgeAggregateOverlayEntryV2 entry,
        ReadOnlySpan<byte> payload)
    {
        try
        {
            // The span is copied to an array because JsonDocument.Parse accepts memory, not a
            // span.
            using var document = JsonDocument.Parse(payload.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.GetProperty("businessId").GetInt32() != entry.BusinessId
                || root.GetProperty("previousAggregateVersion").GetInt64()
                    != entry.PreviousAggregateVersion
                || root.GetProperty("resultingAggregateVersion").GetInt64()
                    != entry.ResultingAggregateVersion
                || !ExactString(root, "aggregateId", entry.AggregateId)
                || !ExactString(root, "aggregateType", entry.AggregateType)
                || !ExactString(root, "nodeId", entry.NodeId)
                || !ExactString(root, "operationId", entry.OperationId)
                || !ExactString(root, "projectionKind", entry.PayloadKind)
                || !ExactString(root, "commandSha256", entry.CommandSha256)
                || !ExactString(root, "resultSha256", entry.ResultSha256))
                throw InvalidOverlay();
            // Deserialize returns null for a JSON null snapshot, and that is rejected as an
            // invalid overlay.
            var snapshot = JsonSerializer.Deserialize<PosOpenOrderSnapshot>(
                    root.GetProperty("snapshot"), WebJson)
                ?? throw InvalidOverlay();
            // IsDefault catches an ImmutableArray left uninitialized, which enumerating with Any
            // would otherwise throw on.
            if (!string.Equals(snapshot.OrderStableSyncId, entry.AggregateId, StringComparison.Ordinal)
                || snapshot.Version != entry.ResultingAggregateVersion
                || !IsSha256(snapshot.SnapshotHash)
                || snapshot.Items.IsDefault
                || snapshot.Items.Any(item => item is null
                    || !IsCanonicalGuid(item.OrderItemStableSyncId)
                    || item.SelectedOptions.IsDefault))
                throw InvalidOverlay();
            return snapshot;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException passes through unchanged, while the listed JSON and conversion
            // exceptions are wrapped by InvalidOverlay.
            throw;
        }
        catch (Exception exception) when (exception is JsonException
            or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw InvalidOverlay(exception);
        }
    }

    /// <summary>
    /// Unlike ParseOrderSnapshot, business and node are checked against this projection's own
    /// _businessId and _nodeId, not against the entry. The note itself is taken from
    /// snapshot.notes.
    /// </summary>
    private void ApplyOrderNote(
        HybridEdgeAggregateOverlayEntryV2 entry,
        ReadOnlySpan<byte> payload)
    {
        if (entry.CommandType != "order.note-updated") throw InvalidOverlay();
        string? notes;
        try
        {
            using var document = JsonDocument.Parse(payload.ToArray());
            var root = document.RootElement;
            if (!ExactString(root, "aggregateId", entry.AggregateId)
                || !ExactString(root, "aggregateType", entry.AggregateType)
                || !ExactString(root, "operationId", entry.OperationId)
                || !ExactString(root, "projectionKind", entry.PayloadKind)
                || !ExactString(root, "commandSha256", entry.CommandSha256)
                || !ExactString(root, "resultSha256", entry.ResultSha256)
                || root.GetProperty("businessId").GetInt32() != _businessId
                || !ExactString(root, "nodeId", _nodeId))
                throw InvalidOverlay();
            var snapshot = root.GetProperty("snapshot");
            if (!ExactString(snapshot, "orderStableSyncId", entry.AggregateId)
                || snapshot.GetProperty("version").GetInt64()
                    != entry.ResultingAggregateVersion)
                throw InvalidOverlay();
            // A JSON null becomes a null note. A non-string value makes GetString throw
            // InvalidOperationException, which is wrapped below.
            notes = snapshot.GetProperty("notes").ValueKind == JsonValueKind.Null
                ? null
                : snapshot.GetProperty("notes").GetString();
            if (!PosNoteTextV1.IsCanonical(notes)) throw InvalidOverlay();
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is JsonException
            or InvalidOperationException or FormatException)
        {
            throw InvalidOverlay(exception);
        }

        // An ack must repeat the payload's notes ordinally. In the exact ack state, board and
        // workflow must already hold the ack's version and notes.
        if (entry.TerminalAck is { } ack)
        {
            if (ack.CommandType != "order.note-updated"
                || !string.Equals(ack.OrderNotes, notes, StringComparison.Ordinal))
                throw InvalidOverlay();
            if (IsExactTerminalAckState(entry)
                && !HasExactCanonicalOrderNote(
                    entry.AggregateId,
                    ack.ResultingAggregateVersion,
                    ack.OrderNotes))
                throw BaseMismatch("acknowledged-state-differs");
        }
        else if (IsCurrentResultingState(entry)
            && !HasExactCanonicalOrderNote(entry.AggregateId,
                entry.ResultingAggregateVersion, notes))
        {
            throw BaseMismatch("acknowledged-state-differs");
        }

        if (!AdvanceVersion("order", entry.AggregateId,
            entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.TransportState, false, entry.TerminalAck?.ResultingAggregateVersion)) return;
        // Only an existing resolved entry is replaced, never a new one added, and only if it is
        // not newer. For example, a stored version 4 with a resulting version 5 is replaced, while
        // a stored version 6 is left alone.
        if (_resolvedMissingOrderNotes.TryGetValue(entry.AggregateId, out var previous)
            && previous.Version <= entry.ResultingAggregateVersion)
            _resolvedMissingOrderNotes[entry.AggregateId] =
                new HybridEdgeLocalOperationalOrderNoteSnapshot(
                    notes, entry.AggregateId, entry.ResultingAggregateVersion);
        // The workflow rows below are updated even when no board order exists.
        if (FindBoardOrder(entry.AggregateId) is { } order)
        {
            order["notes"] = notes;
            order["version"] = entry.ResultingAggregateVersion;
            order["localOperational"] = BuildLocalOperationalBinding(entry);
        }
        UpdateWorkflowOrder(entry.AggregateId, item =>
        {
            item["orderNotes"] = notes;
            item["orderVersion"] = entry.ResultingAggregateVersion;
            item["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// Validates the transition against the entry and skips acknowledged cancels that
    /// IsAcknowledgedOrderItemCancelOutsideFloorSource selects. At the resulting state, it requires
    /// the exact canonical cancellation. Otherwise, after AdvanceVersion, it writes the totals,
    /// removes or updates each line, then releases or refreshes the table.
    /// </summary>
    private void ApplyOrderItemCancel(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgePosOrderItemCancelAggregateTransitionV2 transition)
    {
        if (entry.CommandType != "order.item-cancelled"
            || !MatchesEntry(entry, transition.OperationId, transition.AggregateId,
                transition.PreviousAggregateVersion, transition.ResultingAggregateVersion,
                transition.CommandSha256, transition.KernelResultSha256))
            throw InvalidOverlay();
        if (IsAcknowledgedOrderItemCancelOutsideFloorSource(entry)) return;
        if (IsCurrentResultingState(entry) && !HasExactCanonicalCancellation(transition))
            throw BaseMismatch("acknowledged-state-differs");
        if (!AdvanceVersion("order", entry.AggregateId,
            entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.TransportState)) return;
        var order = FindBoardOrder(entry.AggregateId);
        if (order is not null)
        {
            order["status"] = transition.ResultingStatus;
            order["totalAmount"] = transition.TotalAmount;
            order["discountAmount"] = transition.DiscountAmount;
            order["taxAmount"] = transition.TaxAmount;
            order["finalAmount"] = transition.FinalAmount;
            order["amountPaid"] = transition.AmountPaid;
            order["amountDue"] = transition.AmountDue;
            order["changeAmount"] = transition.ChangeAmount;
            // Refund due is the change capped by the overpayment (paid minus final, floored at 0),
            // rounded to cents away from zero. For example, change 1.235, paid 20 and final 15
            // give min(1.235, 5) = 1.235, which rounds to 1.24. Paid 10 and final 15 give 0.
            order["refundDueAmount"] = Math.Round(Math.Min(transition.ChangeAmount,
                Math.Max(0m, transition.AmountPaid - transition.FinalAmount)), 2,
                MidpointRounding.AwayFromZero);
            order["version"] = transition.ResultingAggregateVersion;
            order["localOperational"] = BuildLocalOperationalBinding(entry);
        }
        foreach (var line in transition.Lines)
        {
            // A line with nothing remaining leaves both board and workflow and gets an order-item
            // tombstone with reason "cancelled".
            if (line.RemainingQuantity == 0m)
            {
                RemoveBoardOrderItem(entry.AggregateId, line.OrderItemStableSyncId);
                RemoveWorkflowItem(line.OrderItemStableSyncId);
                AddTombstone("order-item", line.OrderItemStableSyncId, "cancelled", entry);
                continue;
            }
            // The board item is updated when the order is on the board. It is also updated when
            // the order is absent but IsAbsentBoardOrderHeldByDurableHead returns false for it.
            if (order is not null || !IsAbsentBoardOrderHeldByDurableHead(
                    entry.AggregateId, entry.ResultingAggregateVersion))
                UpdateBoardOrderItem(entry.AggregateId, line.OrderItemStableSyncId, item =>
                {
                    item["quantity"] = line.RemainingQuantity;
                    // quantityPaid is reset to 0 on every remaining line.
                    item["quantityPaid"] = 0m;
                    item["totalPrice"] = line.RemainingTotalPrice;
                    item["status"] = line.Status;
                    item["localOperational"] = BuildLocalOperationalBinding(entry);
                });
            UpdateWorkflowItem(line.OrderItemStableSyncId, item =>
            {
                item["quantity"] = line.RemainingQuantity;
                item["orderVersion"] = transition.ResultingAggregateVersion;
                item["localOperational"] = BuildLocalOperationalBinding(entry);
            });
        }

        // The table is released for an explicit release or for the statuses Cancelled, Completed
        // or Merged. The order tombstone uses the lowercased status, for example "merged", and is
        // added even when no board order was found.
        var shouldRelease = transition.TableReleased
            || transition.ResultingStatus is "Cancelled" or "Completed" or "Merged";
        if (shouldRelease)
        {
            if (order is not null)
            {
                ReleaseTableForOrder(order);
                RemoveBoardOrder(entry.AggregateId);
            }
            AddTombstone("order", entry.AggregateId,
                transition.ResultingStatus.ToLowerInvariant(), entry);
        }
        else
        {
            RefreshTableForOrder(order);
        }
        // The workflow rows for the order receive the new version whether or not the table was
        // released.
        UpdateWorkflowOrder(entry.AggregateId, item =>
        {
            item["orderVersion"] = transition.ResultingAggregateVersion;
            item["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// Unlike the reversal, the financial overlay is optional here. When present, it must be a
    /// Credit of exactly the amount due, with the fixed description, no payment method and the
    /// operation id as reference.
    /// </summary>
    private void ApplyOrderCustomerAccountTransfer(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1 transfer,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        if (entry.CommandType != "order.customer-account-transferred"
            || entry.AggregateType != "order"
            || !MatchesEntry(entry, transfer.OperationId, transfer.OrderStableSyncId,
                transfer.PreviousOrderVersion, transfer.ResultingOrderVersion,
                transfer.CommandSha256, transfer.ResultSha256))
            throw InvalidOverlay();
        if (IsAcknowledgedOrderCustomerAccountTransferOutsideFloorSource(entry))
            return;
        var exactFinancial = ReadExactCustomerFinancialOverlay(
            fullOperation, entry);
        if (exactFinancial is { } financial
            && (financial.Payload.CustomerStableSyncId
                    != transfer.CustomerStableSyncId
                || financial.Payload.AdjustmentType != "Credit"
                || financial.Payload.Amount != transfer.AmountDue
                || financial.Payload.Description
                    != "Order customer-account transfer"
                || financial.Payload.PaymentMethod is not null
                || financial.Payload.Reference != entry.OperationId))
            throw InvalidOverlay();
        if (!AdvanceVersion("order", entry.AggregateId,
            entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.TransportState)) return;
        var order = FindBoardOrder(transfer.OrderStableSyncId);
        // When the board order is missing, the version still advances, but no table or workflow
        // row is touched.
        if (order is null) return;
        ProjectOrderCustomerAccountTransferState(order, transfer);
        order["version"] = transfer.ResultingOrderVersion;
        order["localOperational"] = BuildLocalOperationalBinding(entry);
        RefreshTableForOrder(order);
        UpdateWorkflowOrder(transfer.OrderStableSyncId, workflow =>
        {
            workflow["orderVersion"] = transfer.ResultingOrderVersion;
            workflow["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// The skip rule repeats the transfer's outside-floor test without the payload-kind condition.
    /// The financial overlay is required here: a Debit of the reversal amount referencing the
    /// operation id.
    /// </summary>
    private void ApplyOrderCustomerAccountTransferReversal(
        HybridEdgeAggregateOverlayEntryV2 entry,
        HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1 reversal,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        if (entry.CommandType != "order.customer-account-transfer-reversed"
            || entry.AggregateType != "order"
            || !MatchesEntry(entry, reversal.OperationId, reversal.OrderStableSyncId,
                reversal.PreviousOrderVersion, reversal.ResultingOrderVersion,
                reversal.CommandSha256, reversal.ResultSha256))
            throw InvalidOverlay();
        if (_bundleType == FloorBundle
            && entry.TransportState == "acked"
            && !Versions.ContainsKey(new AggregateKey("order", entry.AggregateId)))
            return;
        var exactFinancial = ReadExactCustomerFinancialOverlay(
            fullOperation, entry);
        if (exactFinancial is not { } financial
            || financial.Payload.CustomerStableSyncId
                != reversal.CustomerStableSyncId
            || financial.Payload.AdjustmentType != "Debit"
            || financial.Payload.Amount != reversal.Amount
            || financial.Payload.Reference != entry.OperationId)
            throw InvalidOverlay();
        if (!AdvanceVersion("order", entry.AggregateId,
            entry.PreviousAggregateVersion, entry.ResultingAggregateVersion,
            entry.TransportState)) return;
        var order = FindBoardOrder(reversal.OrderStableSyncId);
        if (order is null) return;
        // The charge flags and amount are cleared before the charge state is read. When no state
        // can be read, only these cleared fields change.
        order["hasCustomerAccountCharge"] = false;
        order["isCustomerAccountChargeFullyPaid"] = false;
        order["customerAccountChargeAmount"] = null;
        if (TryReadBoardCustomerAccountChargeState(order, out var chargeState))
            WriteBoardCustomerAccountChargeState(
                order,
                HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                    .ApplyCustomerAccountTransferReversal(chargeState));
        order["version"] = reversal.ResultingOrderVersion;
        order["localOperational"] = BuildLocalOperationalBinding(entry);
        RefreshTableForOrder(order);
        UpdateWorkflowOrder(reversal.OrderStableSyncId, workflow =>
        {
            workflow["orderVersion"] = reversal.ResultingOrderVersion;
            workflow["localOperational"] = BuildLocalOperationalBinding(entry);
        });
    }

    /// <summary>
    /// Marks the order as carrying an unpaid account charge of the amount due. If a board customer
    /// can be read, it must equal the transfer's previous customer, or "state-moved" is thrown. The
    /// customer is then switched, and any readable charge state is run through
    /// ApplyCustomerAccountTransfer.
    /// </summary>
    private static void ProjectOrderCustomerAccountTransferState(
        JsonObject order,
        HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1 transfer)
    {
        order["hasCustomerAccountCharge"] = true;
        order["isCustomerAccountChargeFullyPaid"] = false;
        order["customerAccountChargeAmount"] = transfer.AmountDue;
        if (!TryReadBoardCustomerSyncId(
                order,
                out var currentCustomerStableSyncId))
            return;
        if (!string.Equals(
                currentCustomerStableSyncId,
                transfer.PreviousCustomerStableSyncId,
                StringComparison.Ordinal))
            throw BaseMismatch("state-moved");
        order["customerSyncId"] = transfer.CustomerStableSyncId;
        if (!TryReadBoardCustomerAccountChargeState(
                order,
                out var currentState))
            return;
        WriteBoardCustomerAccountChargeState(
            order,
            HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
                .ApplyCustomerAccountTransfer(currentState));
    }

    /// <summary>
    /// True only for an acked order customer-account transfer overlay in a floor bundle whose order
    /// has no entry in Versions.
    /// </summary>
    private bool IsAcknowledgedOrderCustomerAccountTransferOutsideFloorSource(
        HybridEdgeAggregateOverlayEntryV2 entry)
        => _bundleType == FloorBundle
            && entry.TransportState == "acked"
            && entry.AggregateType == "order"
            && entry.PayloadKind == "pos-order-customer-account-transfer-overlay-v1"
            && !Versions.ContainsKey(new AggregateKey("order", entry.AggregateId));
}
