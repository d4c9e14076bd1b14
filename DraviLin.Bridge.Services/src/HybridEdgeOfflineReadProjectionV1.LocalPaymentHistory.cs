/*
 * Folds locally recorded payment history into payment-state JSON bundles when an overlay does not
 * yet carry it. PrepareLocalPaymentHistory checks each history row against the overlay entries and
 * yields folds ordered by local sequence, whose fields ApplyLocalPaymentHistory reads.
 * ApplyLocalPaymentHistory then adds or enriches the matching row in both the
 * active-order-payments and payment-state arrays. ReconcileLocalPaymentHistory and
 * RestoreLocalCurrentRefundPaymentBase later overwrite return and status fields on those rows from
 * current state or refund snapshots. Every pass finds rows through FindLocalPaymentAlias and
 * raises the shared per-order Versions map held in _state.
 */
using DraviLin.PosKernel;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Keeps only history rows that no overlay entry carries, after proving that entries which do
    /// share a row's operation id describe the same command. Inconsistent data throws instead of
    /// being skipped.
    /// </summary>
    private Queue<LocalPaymentFold> PrepareLocalPaymentHistory(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        var results = new List<LocalPaymentFold>();
        // Any bundle type other than PaymentStateBundle gets an empty queue, so nothing is folded.
        if (_bundleType != PaymentStateBundle) return new Queue<LocalPaymentFold>();
        // Ordinal lookups: a missing key yields an empty sequence rather than throwing, which the
        // mapped.Length == 0 branch relies on.
        var byOperation = entries.ToLookup(entry => entry.OperationId, StringComparer.Ordinal);
        var orderEntries = entries
            .Where(entry => entry.AggregateType == "order" && IsRelevant(entry))
            .ToLookup(entry => entry.AggregateId, StringComparer.Ordinal);
        // These sets find rows whose operation id is absent from the overlay but whose local
        // sequence or receipt id is still used by another entry.
        var localSequences = entries.Select(entry => entry.LocalSequence).ToHashSet();
        var receiptIds = entries.Select(entry => entry.ReceiptId).ToHashSet(StringComparer.Ordinal);
        foreach (var order in _localPaymentHistory)
        {
            var key = new AggregateKey("order", order.Key.OrderStableSyncId);
            // An order is examined only if Versions has no entry for it, or its known version is
            // not past the local revision. When the key is missing, sourceVersion is 0, so every
            // row later counts as ahead of the source.
            if (!Versions.TryGetValue(key, out var sourceVersion) || sourceVersion <= order.Current.Revision)
                foreach (var row in order.Payments)
                {
                    // Overlay entries sharing this payment's source operation id; usually none or
                    // one.
                    var mapped = byOperation[row.Payment.SourceOperationId].ToArray();
                    // Any shared entry must match receipt, sequence, command type and both hashes.
                    // If entries exist, one must be this order's step from OriginalOrderVersion -
                    // 1 to OriginalOrderVersion, e.g. version 5 needs an entry going 4 to 5.
                    if (mapped.Any(entry => entry.ReceiptId != row.ReceiptId ||
                        entry.LocalSequence != row.LocalSequence || entry.CommandType != row.CommandType ||
                        entry.CommandSha256 != row.CommandSha256 || entry.ResultSha256 != row.ResultSha256) ||
                        mapped.Length > 0 && !mapped.Any(entry => entry.AggregateType == "order" && entry.AggregateId ==
                            order.Key.OrderStableSyncId && entry.PreviousAggregateVersion == row.OriginalOrderVersion - 1 &&
                            entry.ResultingAggregateVersion == row.OriginalOrderVersion))
                        throw InvalidOverlay();
                    // An unmapped row whose sequence or receipt id is already used elsewhere in
                    // the overlay is a conflict. Otherwise it becomes a fold carrying its
                    // continuation check.
                    if (mapped.Length == 0) { if (localSequences.Contains(row.LocalSequence) || receiptIds.Contains(row.ReceiptId)) throw InvalidOverlay(); results.Add(new(order, row, HasExactLocalPaymentContinuation(order, row, sourceVersion, orderEntries[order.Key.OrderStableSyncId], byOperation))); }
                }
        }
        // Folds are queued by local sequence so rows are applied in the order they were recorded.
        return new Queue<LocalPaymentFold>(results.OrderBy(value => value.Row.LocalSequence));
    }

    /// <summary>
    /// Checks that the order's version chain after this row is gapless up to the current local
    /// revision. It merges later overlay order entries with later history rows the overlay lacks.
    /// </summary>
    private bool HasExactLocalPaymentContinuation(LocalCurrentPaymentHistoryOrder order, LocalCurrentPaymentHistoryRow row,
        long sourceVersion, IEnumerable<HybridEdgeAggregateOverlayEntryV2> orderEntries,
        ILookup<string, HybridEdgeAggregateOverlayEntryV2> byOperation)
    {
        // If the source already holds this row's version or a later one, the row is not a pending
        // continuation.
        if (sourceVersion >= row.OriginalOrderVersion) return false;
        // Edges are (sequence, previous, resulting) triples; history rows contribute
        // (OriginalOrderVersion - 1, OriginalOrderVersion).
        var edges = orderEntries.Where(entry => entry.LocalSequence > row.LocalSequence)
            .Select(entry => (entry.LocalSequence, entry.PreviousAggregateVersion, entry.ResultingAggregateVersion))
            .Concat(order.Payments.Where(payment => payment.LocalSequence > row.LocalSequence &&
                !byOperation.Contains(payment.Payment.SourceOperationId))
                .Select(payment => (payment.LocalSequence, payment.OriginalOrderVersion - 1, payment.OriginalOrderVersion)))
            .OrderBy(value => value.LocalSequence);
        // Walk from the row's own version: row at 5 with edges 5→6 and 6→7 and revision 7 yields
        // true. An edge 7→8 right after 5 breaks the chain and yields false.
        long current = row.OriginalOrderVersion;
        foreach (var edge in edges)
        {
            if (edge.Item2 != current || edge.Item3 != current + 1) return false;
            current = edge.Item3;
        }
        // With no later edges, the result is true only if the row's own version is the current
        // revision.
        return current == order.Current.Revision;
    }

    /// <summary>
    /// Adds or enriches one fold's payment in both bundles, then advances the order version and
    /// records a lineage entry.
    /// </summary>
    private void ApplyLocalPaymentHistory(LocalPaymentFold fold, ImmutableArray<HybridEdgeOfflineReadLineageV1>.Builder lineage)
    {
        var order = fold.Order; var row = fold.Row;
        var key = new AggregateKey("order", order.Key.OrderStableSyncId);
        // An order absent from Versions starts at 0.
        var version = Versions.TryGetValue(key, out var current) ? current : 0L;
        foreach (var bundle in new[] { ActiveOrderPaymentsKey, PaymentStateKey })
        {
            var list = RequireArrayBody(bundle);
            // An existing alias keeps its data and only gains proof fields. Mismatched aliases
            // throw inside FindLocalPaymentAlias.
            if (FindLocalPaymentAlias(list, order, row) is { } existing)
            {
                EnrichLocalPaymentProof(existing, order, row);
                GetLocalPaymentAliases(list)?.Track(existing);
            }
            else
            {
                // Return state is treated as known when returns are known unchanged, when this
                // payment produced the current revision, or when an exact version chain leads from
                // it to that revision. Otherwise the new row gets status "Unknown" and null return
                // fields.
                var known = order.HasKnownUnchangedReturns || row.OriginalOrderVersion == order.Current.Revision || fold.HasExactContinuation;
                var added = CreateLocalPaymentRow(order, row, known);
                list.Add(added); GetLocalPaymentAliases(list)?.Track(added);
            }
            // The count header is rewritten after each bundle so it matches the array length after
            // an add.
            SetExactPaymentCountHeader(bundle, list.Count);
        }
        // Math.Max keeps an already higher version from being lowered when an earlier row is
        // applied.
        _state = _state with { Versions = Versions.SetItem(key, Math.Max(version, row.OriginalOrderVersion)) };
        // The lineage entry records the order step OriginalOrderVersion - 1 to
        // OriginalOrderVersion under the local-current payment payload kind.
        lineage.Add(new(row.Payment.SourceOperationId, row.ReceiptId, row.LocalSequence, row.CommandType, row.CommandSha256,
            row.ResultSha256, row.TransportState, "applied", [new("order", order.Key.OrderStableSyncId,
                row.OriginalOrderVersion - 1, row.OriginalOrderVersion, LocalCurrentPaymentPayloadKind, row.PayloadSha256)]));
    }
    /// <summary>
    /// Returns the row for this payment in a bundle array, or null. It uses the alias index when
    /// one exists, else it scans by source operation id, stable identity or canonical payment id.
    /// </summary>
    private JsonObject? FindLocalPaymentAlias(JsonArray list, LocalCurrentPaymentHistoryOrder order, LocalCurrentPaymentHistoryRow row)
    {
        var index = GetLocalPaymentAliases(list);
        // With an index present this stays null and the index lookup below is used instead.
        var existing = index is not null ? null : list.OfType<JsonObject>().Where(candidate =>
            StringValue(candidate, "sourceOperationId") == row.Payment.SourceOperationId ||
            StringValue(candidate, "paymentSourceStableIdentity") == row.Payment.SourceOperationId ||
            row.CanonicalPaymentId is { } id && Int32Value(candidate, "id") == id).ToArray();
        // Two scanned rows matching one payment make the alias ambiguous.
        if (existing is { Length: > 1 }) throw InvalidOverlay();
        var value = index is not null ? index.Find(row.Payment.SourceOperationId, row.CanonicalPaymentId) : existing!.FirstOrDefault();
        if (value is null) return null;
        // A row from another business is treated as an invalid overlay, not as moved state.
        if (Int32Value(value, "businessId") != _businessId) throw InvalidOverlay();
        // Required fields must match the local payment. Optional fields are compared only when
        // present, and collectionMode must be 2, the value CreateLocalPaymentRow writes.
        if (StringValue(value, "orderSyncId") != order.Key.OrderStableSyncId ||
            DecimalValue(value, "amount") != row.Payment.Tendered ||
            StringValue(value, "currency") != row.Payment.CurrencyCode ||
            StringValue(value, "paymentTypeSyncId") != row.Payment.PaymentTypeStableSyncId ||
            StringValue(value, "sourceOperationId") is { } source && source != row.Payment.SourceOperationId ||
            StringValue(value, "paymentSourceStableIdentity") is { } identity && identity != row.Payment.SourceOperationId ||
            value["capturedAmount"] is not null && DecimalValue(value, "capturedAmount") != row.Payment.Captured ||
            value["paymentTypeCategory"] is not null && Int32Value(value, "paymentTypeCategory") != MapTenderCategory(row.Payment.TenderCategory) ||
            value["collectionMode"] is not null && Int32Value(value, "collectionMode") != 2 ||
            value["affectsCashDrawer"] is not null && BoolValue(value, "affectsCashDrawer") != row.AffectsCashDrawer)
            throw BaseMismatch("state-moved");
        return value;
    }
    /// <summary>
    /// Stamps the source operation id into all three identity fields, fills in receipt proof if
    /// missing, and fills the return fields when returns are known unchanged.
    /// </summary>
    private static void EnrichLocalPaymentProof(JsonObject payment,
        LocalCurrentPaymentHistoryOrder order, LocalCurrentPaymentHistoryRow row)
    {
        var receipt = StringValue(payment, "originalPaymentReceiptId");
        var hash = StringValue(payment, "originalPaymentResultSha256");
        // Receipt id and result hash come as a pair: both present or both absent.
        if ((receipt is null) != (hash is null)) throw InvalidOverlay();
        payment["sourceOperationId"] = row.Payment.SourceOperationId;
        payment["paymentSourceStableIdentity"] = row.Payment.SourceOperationId;
        payment["syncId"] = row.Payment.SourceOperationId;
        if (receipt is null) { payment["originalPaymentReceiptId"] = row.ReceiptId; payment["originalPaymentResultSha256"] = row.ResultSha256; }
        // Return fields are filled only for unreversed rows lacking all three, so values already
        // present are never overwritten.
        if (order.HasKnownUnchangedReturns && !BoolValue(payment, "isReversed") &&
            payment["capturedAmount"] is null && payment["refundedAmount"] is null && payment["remainingReturnCapacity"] is null)
        {
            payment["capturedAmount"] = row.Payment.Captured;
            payment["refundedAmount"] = 0m;
            payment["remainingReturnCapacity"] = row.Payment.Captured;
            payment["expectedPaymentRevision"] = 1;
        }
    }
    /// <summary>
    /// Builds a new bundle row; orderId starts at 0 and id falls back to 0 without a canonical
    /// payment id. Reconciliation can later fill orderId.
    /// </summary>
    private JsonObject CreateLocalPaymentRow(LocalCurrentPaymentHistoryOrder order,
        LocalCurrentPaymentHistoryRow row, bool genesisKnown)
    {
        var p = row.Payment;
        // When the start of the return state is not known, status is "Unknown" and revision and
        // return fields are null rather than guessed zeros.
        return new JsonObject { ["id"] = row.CanonicalPaymentId ?? 0, ["syncId"] = p.SourceOperationId,
            ["sourceOperationId"] = p.SourceOperationId, ["paymentSourceStableIdentity"] = p.SourceOperationId,
            ["orderId"] = 0, ["orderSyncId"] = order.Key.OrderStableSyncId, ["orderVersion"] = row.OriginalOrderVersion,
            ["businessId"] = _businessId, ["paymentTypeId"] = null, ["paymentTypeSyncId"] = p.PaymentTypeStableSyncId,
            ["paymentTypeCategory"] = MapTenderCategory(p.TenderCategory), ["collectionMode"] = 2,
            ["affectsCashDrawer"] = row.AffectsCashDrawer, ["paymentMethod"] = row.PaymentMethod,
            ["amount"] = p.Tendered, ["currency"] = p.CurrencyCode,
            ["status"] = genesisKnown ? "Completed" : "Unknown",
            ["createdAt"] = p.OccurredAtUtc.ToString("O"), ["paymentDate"] = p.OccurredAtUtc.ToString("O"), ["isReversed"] = false,
            ["originalPaymentReceiptId"] = row.ReceiptId, ["originalPaymentResultSha256"] = row.ResultSha256,
            ["expectedPaymentRevision"] = genesisKnown ? 1 : null, ["capturedAmount"] = genesisKnown ? p.Captured : null,
            ["refundedAmount"] = genesisKnown ? 0m : null, ["remainingReturnCapacity"] = genesisKnown ? p.Captured : null,
            ["paymentItems"] = new JsonArray() };
    }
    /// <summary>
    /// Brings each local order's rows up to date with its current payment state, order id and
    /// number. Orders with no payments or a quarantined id are skipped.
    /// </summary>
    private void ReconcileLocalPaymentHistory()
    {
        if (_bundleType != PaymentStateBundle || _localPaymentHistory.IsEmpty) return;
        foreach (var order in _localPaymentHistory)
        {
            // Skipped as well, below, are orders whose known version is already past the local
            // revision.
            if (order.Payments.IsEmpty || IsQuarantinedOrder(order.Key.OrderStableSyncId)) continue;
            var key = new AggregateKey("order", order.Key.OrderStableSyncId);
            var version = Versions.TryGetValue(key, out var current) ? current : 0L;
            if (version > order.Current.Revision) continue;
            // unchangedExact is judged from the payment-state array only, before this pass edits
            // it, yet applied to both bundles.
            var frameList = RequireArrayBody(PaymentStateKey);
            var rows = ReadLocalPaymentRowsForOrder(frameList, order.Key.OrderStableSyncId);
            // With known unchanged returns, rows must show positive capture, zero refund, no
            // reversal, and captures summing to AmountPaid, e.g. 6 + 4 against 10. Otherwise
            // versions must match and every row must carry return fields and a known status.
            bool unchangedExact = order.HasKnownUnchangedReturns
                ? rows.All(row => row["capturedAmount"] is not null && DecimalValue(row, "capturedAmount") > 0m &&
                    DecimalValue(row, "refundedAmount") == 0m && !BoolValue(row, "isReversed")) && rows.Sum(row => DecimalValue(row, "capturedAmount")) == order.Current.AmountPaid
                : version == order.Current.Revision && rows.All(row => row["capturedAmount"] is not null &&
                    row["refundedAmount"] is not null && row["remainingReturnCapacity"] is not null && StringValue(row, "status") != "Unknown");
            foreach (var bundle in new[] { ActiveOrderPaymentsKey, PaymentStateKey })
            {
                var list = RequireArrayBody(bundle);
                foreach (var row in order.Payments)
                {
                    if (FindLocalPaymentAlias(list, order, row) is not { } value) continue;
                    EnrichLocalPaymentProof(value, order, row);
                    // Payments with a current state get status and return fields from it; others
                    // keep the values enrichment gave them.
                    if (row.CurrentState is { } state)
                    {
                        // Reversed wins; then a refund of 0 or less is Completed, a refund equal
                        // to the capture is Refunded, anything between is PartiallyRefunded.
                        value["status"] = state.IsReversed ? "Reversed" : state.RefundedAmount <= 0
                            ? "Completed" : state.RefundedAmount == state.CapturedAmount
                            ? "Refunded" : "PartiallyRefunded";
                        value["isReversed"] = state.IsReversed;
                        value["capturedAmount"] = state.CapturedAmount; value["refundedAmount"] = state.RefundedAmount;
                        value["remainingReturnCapacity"] = state.RemainingReturnCapacity;
                        value["originalPaymentReceiptId"] = row.ReceiptId;
                        value["originalPaymentResultSha256"] = row.ResultSha256;
                        value["expectedPaymentRevision"] = state.PaymentRevision; value["orderVersion"] = order.Current.Revision;
                    }
                    GetLocalPaymentAliases(list)?.Track(value);
                }
                // This pass covers every row for the order in the list, including rows not matched
                // to a local payment above.
                foreach (var value in ReadLocalPaymentRowsForOrder(list, order.Key.OrderStableSyncId))
                {
                    if (unchangedExact) value["orderVersion"] = order.Current.Revision;
                    if (order.CanonicalOrderId is { } id)
                    {
                        var already = Int32Value(value, "orderId");
                        // A positive orderId that differs from the canonical id is a conflict; 0,
                        // as written by CreateLocalPaymentRow, may be replaced.
                        if (already > 0 && already != id) throw InvalidOverlay();
                        value["orderId"] = id;
                    }
                    if (order.OrderNumber is { } number) value["orderNumber"] = number;
                }
                SetExactPaymentCountHeader(bundle, list.Count);
            }
        }
    }
    /// <summary>
    /// Uses the alias index when the list has one, otherwise filters by orderSyncId.
    /// </summary>
    private IEnumerable<JsonObject> ReadLocalPaymentRowsForOrder(JsonArray list, string orderId)
    {
        var index = GetLocalPaymentAliases(list);
        return index is not null ? index.ForOrder(orderId) : list.OfType<JsonObject>().Where(row => StringValue(row, "orderSyncId") == orderId);
    }
    /// <summary>
    /// Rewinds both bundles to the payment state captured in a refund overlay's local-current
    /// snapshot, then sets the order version to the overlay's previous version.
    /// </summary>
    private void RestoreLocalCurrentRefundPaymentBase(HybridEdgePosOrderRefundOverlayV2 overlay)
    {
        if (_bundleType != PaymentStateBundle || overlay.LocalCurrentBase is not { LocalCurrentProof: { } proof }) return;
        var key = new AggregateKey("order", overlay.OrderStableSyncId);
        var version = Versions.TryGetValue(key, out var current) ? current : 0L;
        // Nothing to restore when the known version already reaches the refund's base version.
        if (version >= overlay.PreviousVersion) return;
        // SingleOrDefault throws if more than one history entry has this order id.
        var order = _localPaymentHistory.SingleOrDefault(value => value.Key.OrderStableSyncId == overlay.OrderStableSyncId);
        var runtime = overlay.LocalCurrentBase.Snapshot;
        if (runtime.OrderVersion != overlay.PreviousVersion || runtime.OrderStableSyncId != overlay.OrderStableSyncId)
            throw InvalidOverlay();
        // The snapshot must list exactly one tender per local payment made at or before the base
        // version.
        if (order is null || order.Current.Revision < overlay.PreviousVersion ||
            runtime.Tenders.Length != order.Payments.Count(row => row.OriginalOrderVersion <= overlay.PreviousVersion)) throw BaseMismatch("base-missing");
        // Without returns in the proof, tenders must show no returns and no reversal, and refunded
        // amounts are reset to 0.
        bool hasKnownReturns = proof.Returns is not null;
        foreach (var tender in runtime.Tenders)
        {
            var row = order.Payments.SingleOrDefault(value => value.Payment.SourceOperationId == tender.PaymentSourceOperationId);
            // Each tender must match its local payment, and its remaining capacity must equal
            // captured minus already returned.
            if (row is null || row.OriginalOrderVersion > overlay.PreviousVersion ||
                row.Payment.PaymentTypeStableSyncId != tender.PaymentTypeStableSyncId ||
                row.Payment.Captured != tender.CapturedAmount || row.Payment.Tendered != tender.PaymentAmount ||
                row.Payment.CurrencyCode != tender.CurrencyCode || row.AffectsCashDrawer != tender.AffectsCashDrawer ||
                (!hasKnownReturns && (tender.AlreadyReturnedAmount != 0 || tender.IsReversed)) ||
                tender.RemainingReturnCapacity != tender.CapturedAmount - tender.AlreadyReturnedAmount) throw InvalidOverlay();
            foreach (var bundle in new[] { ActiveOrderPaymentsKey, PaymentStateKey })
            {
                var value = FindLocalPaymentAlias(RequireArrayBody(bundle), order, row) ?? throw BaseMismatch("base-missing");
                // A bundle row whose reversal flag differs, or whose refund exceeds the
                // snapshot's, has moved past the base.
                if (BoolValue(value, "isReversed") != tender.IsReversed ||
                    value["refundedAmount"] is not null && (hasKnownReturns ? DecimalValue(value, "refundedAmount") > tender.AlreadyReturnedAmount
                    : DecimalValue(value, "refundedAmount") != 0m)) throw BaseMismatch("state-moved");
                value["capturedAmount"] = tender.CapturedAmount; value["refundedAmount"] = hasKnownReturns ? tender.AlreadyReturnedAmount : 0m;
                value["remainingReturnCapacity"] = tender.RemainingReturnCapacity;
                value["expectedPaymentRevision"] = tender.PaymentRevision;
                // A 0.005 tolerance marks near-full returns as Refunded: captured 10.00 with 9.996
                // returned gives 10.001 ≥ 10.00.
                value["status"] = hasKnownReturns && !tender.IsReversed && tender.AlreadyReturnedAmount + 0.005m >=
                    tender.CapturedAmount ? "Refunded" : tender.Status;
                value["orderVersion"] = overlay.PreviousVersion;
            }
        }
        // Unlike ApplyLocalPaymentHistory this sets the version directly; the early return above
        // ensures it only rises.
        _state = _state with { Versions = Versions.SetItem(key, overlay.PreviousVersion) };
    }
}
