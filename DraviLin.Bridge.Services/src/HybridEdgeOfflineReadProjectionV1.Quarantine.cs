/*
 * Records operations that cannot be applied as quarantined, and checks overlay entries before they
 * are folded. A quarantine marks each of the operation's aggregates as blocked in
 * `_quarantinedAggregates`, so later candidates touching them can be stopped. It also adds a
 * staff-readable record to `_quarantined`. `ApplyIsolated` turns a base-version mismatch into a
 * `QuarantineRestart` carrying the mismatch reason. Validation checks each entry's scope and the
 * strict global order of entries. It also checks that every operation and receipt binding is
 * consistent and that each aggregate's version chain moves forward. `GroupOperations` relies on
 * that order to split entries into per-operation runs.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// The blocker stored for each aggregate is the explicit blocking operation if one is given,
    /// and otherwise the candidate itself.
    /// </summary>
    private void Quarantine(
        QuarantineCandidate candidate,
        string reason,
        string? blockedByOperationId = null)
    {
        foreach (var aggregate in candidate.Aggregates)
        {
            // TryAdd keeps the first blocker recorded, so an aggregate that is already quarantined
            // stays tied to its original blocking operation.
            _quarantinedAggregates.TryAdd(aggregate, blockedByOperationId ?? candidate.OperationId);
        }

        var staff = DescribeForStaff(candidate);
        _quarantined.Add(new HybridEdgeOfflineReadQuarantineV1(
            candidate.OperationId,
            candidate.LocalSequence,
            candidate.CommandType,
            candidate.TransportState,
            reason,
            candidate.Aggregates.Select(static key => key.AggregateType)
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToImmutableArray(),
            blockedByOperationId)
        {
            OrderNumber = staff.OrderNumber,
            TableName = staff.TableName,
            TargetTableName = staff.TargetTableName
        });
    }

    /// <summary>
    /// Works out which order and tables an operation concerns, then resolves them to board names
    /// and an order number. Parse or lookup failures of the listed exception kinds return an
    /// all-null tuple, so the quarantine is still recorded without staff details.
    /// </summary>
    private (string? OrderNumber, string? TableName, string? TargetTableName) DescribeForStaff(
        QuarantineCandidate candidate)
    {
        try
        {
            string? orderId;
            string? tableId = null;
            string? targetTableId = null;
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries =
                candidate.Entries ?? Array.Empty<HybridEdgeAggregateOverlayEntryV2>();
            // For a table move, the move claim sits on the entry whose aggregate is the order, and
            // that claim names both the source and the target table.
            var moveEntry = candidate.CommandType == "order.table-move-requested"
                ? entries.FirstOrDefault(static entry => entry.AggregateType == "order")
                : null;
            if (moveEntry is not null)
            {
                var move = ParseTableMoveClaim(moveEntry).Payload;
                orderId = move.OrderStableSyncId;
                tableId = move.SourceTableStableSyncId;
                targetTableId = move.TargetTableStableSyncId;
            }
            else if (candidate.CommandType == "order.table-merge-requested" && entries.Count > 0)
            {
                // For a merge, the claim is read from the first entry whatever its aggregate type,
                // and it supplies the source order and both tables.
                var merge = ParseTableMergeClaim(entries[0]).Payload;
                orderId = merge.SourceOrderStableSyncId;
                tableId = merge.SourceTableStableSyncId;
                targetTableId = merge.TargetTableStableSyncId;
            }
            else
            {
                // For other commands, the first order and table aggregate keys give the ids, and
                // no target table is known.
                orderId = candidate.Aggregates
                    .FirstOrDefault(static key => key.AggregateType == "order").AggregateId;
                tableId = candidate.Aggregates
                    .FirstOrDefault(static key => key.AggregateType == "table").AggregateId;
            }

            var order = orderId is null ? null : FindBoardOrder(orderId);
            var orderNumber = ReadNullableString(order, "orderNumber");
            // When the board order is missing or has a blank number, the durable local order
            // numbers are tried first, then the durable display identities.
            if (string.IsNullOrWhiteSpace(orderNumber) && orderId is not null)
            {
                orderNumber = _durableLocalOrderNumbers.GetValueOrDefault(orderId)
                    ?? _durableOrderDisplayIdentities.GetValueOrDefault(orderId)?.OrderNumber;
            }
            // A table is recovered from an open-order snapshot only when neither a board order nor
            // a table id is available.
            if (order is null && tableId is null)
            {
                var snapshotEntry = entries.FirstOrDefault(
                    static entry => entry.PayloadKind == "pos-open-order-snapshot-v1");
                if (snapshotEntry is not null)
                {
                    var payload = RequireCanonicalPayload(snapshotEntry);
                    try
                    {
                        tableId = ParseOrderSnapshot(snapshotEntry, payload).TableStableSyncId;
                    }
                    finally
                    {
                        // The canonical payload buffer is cleared in finally, so it is wiped even
                        // when snapshot parsing throws.
                        CryptographicOperations.ZeroMemory(payload);
                    }
                }
            }

            // The board table's name is preferred, and the order's own tableName is the fallback.
            var tableName = ReadNullableString(FindBoardTable(tableId), "name")
                ?? ReadNullableString(order, "tableName");
            return (
                StaffDisplayText(orderNumber),
                StaffDisplayText(tableName),
                StaffDisplayText(ReadNullableString(FindBoardTable(targetTableId), "name")));
        }
        catch (Exception exception) when (exception is InvalidDataException
            or InvalidOperationException
            or ArgumentException
            or JsonException)
        {
            // The default tuple leaves all three staff fields null.
            return default;
        }
    }

    /// <summary>
    /// Blank input becomes null. Longer text is cut to 64 characters before trimming, so a
    /// 70-character name with a space at position 64 comes back as 63 characters.
    /// </summary>
    private static string? StaffDisplayText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return value.Length > 64 ? value[..64].Trim() : value.Trim();
    }

    /// <summary>
    /// Only an InvalidDataException that is a recognised base mismatch, for a candidate that
    /// isolation covers, becomes a QuarantineRestart. Every other exception leaves apply unchanged.
    /// Because the check is an exception filter, non-matching exceptions are never caught.
    /// </summary>
    private void ApplyIsolated(QuarantineCandidate candidate, Action apply)
    {
        try
        {
            apply();
        }
        catch (InvalidDataException exception)
            when (IsolatesMismatchOf(candidate)
                && HybridEdgeOfflineReadBaseMismatchV1.TryGetReason(exception, out var reason))
        {
            // The restart carries a copy of the candidate with the mismatch reason set, and keeps
            // the original exception as its inner cause.
            throw new QuarantineRestart(candidate with { Reason = reason }, exception);
        }
    }

    private bool IsolatesMismatchOf(QuarantineCandidate candidate)
    {
        // && binds tighter than ||. Full fault isolation therefore covers every candidate, while
        // AcknowledgedOnly covers only candidates whose transport state is exactly "acked".
        return _isolateFaults
            || _isolation == HybridEdgeReadFaultIsolationV1.AcknowledgedOnly
                && string.Equals(candidate.TransportState, "acked", StringComparison.Ordinal);
    }

    /// <summary>
    /// Unlike ApplyIsolated, this converts every recognised base mismatch, whatever the isolation
    /// setting, and tags it only with the operation id.
    /// </summary>
    private static void ApplyReplayedTableStep(string operationId, Action apply)
    {
        try
        {
            apply();
        }
        catch (InvalidDataException exception)
            when (HybridEdgeOfflineReadBaseMismatchV1.TryGetReason(exception, out _))
        {
            throw new ReplayedTableStepRestart(operationId, exception);
        }
    }

    private void ApplyLocalCashMovementIsolated(
        HybridEdgeLocalCurrentCashMovementProjectionV1 movement)
    {
        // A local cash movement is treated as a pending operation on a single cash-shift
        // aggregate, so a quarantine here blocks only that shift.
        var candidate = new QuarantineCandidate(
            movement.SourceOperationId,
            movement.LocalSequence,
            LocalCashMovementCommandType,
            "pending",
            [new AggregateKey("cash-shift", movement.CashShiftStableSyncId)]);
        // A candidate blocked before apply is skipped, and the movement is not applied.
        if (TryQuarantineBeforeApply(candidate)) return;
        ApplyIsolated(candidate, () => ApplyLocalCashMovement(movement));
    }

    private void ApplyLocalPaymentHistoryIsolated(
        LocalPaymentFold fold,
        ImmutableArray<HybridEdgeOfflineReadLineageV1>.Builder lineage)
    {
        // The payment history candidate keeps the row's own command type and transport state, and
        // blocks only the order the fold belongs to.
        var candidate = new QuarantineCandidate(
            fold.Row.Payment.SourceOperationId,
            fold.Row.LocalSequence,
            fold.Row.CommandType,
            fold.Row.TransportState,
            [new AggregateKey("order", fold.Order.Key.OrderStableSyncId)]);
        if (TryQuarantineBeforeApply(candidate)) return;
        ApplyIsolated(candidate, () => ApplyLocalPaymentHistory(fold, lineage));
    }

    private bool IsQuarantinedOrder(string orderStableSyncId)
    {
        return _quarantinedAggregates.ContainsKey(new AggregateKey("order", orderStableSyncId));
    }

    private static InvalidDataException BaseMismatch(string reason, string? detail = null)
    {
        return HybridEdgeOfflineReadBaseMismatchV1.Create(reason, detail);
    }

    private static bool IsSupportedBundle(string value)
    {
        // The printer-settings and payments bundles are accepted here, but IsRelevant matches no
        // payload kind for them.
        return value is FloorBundle or StockBundle or CashBundle or PaymentStateBundle
            or "pos-customer-read-v1" or "pos-payments-read-v1"
            or "pos-printer-settings-read-v1";
    }

    private ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> SnapshotBaseVersions(
        IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> values)
    {
        // Only the payment-state bundle may carry base versions. Any other bundle with a non-empty
        // list, or any list longer than MaximumBaseVersions, is rejected.
        if (values.Count > MaximumBaseVersions
            || _bundleType != PaymentStateBundle && values.Count != 0)
        {
            throw InvalidOverlay();
        }
        var canonical = values.ToImmutableArray();
        HybridEdgeOfflineReadBaseVersionV1? previous = null;
        foreach (var value in canonical)
        {
            // Each entry must be a canonical order GUID with a positive version. Entries must also
            // strictly increase by type and then id in ordinal order, which rejects duplicates:
            // ids "a…" then "b…" pass, while "b…" then "a…", or "a…" twice, throw.
            if (value is null
                || value.AggregateType != "order"
                || !IsCanonicalGuid(value.AggregateId)
                || value.Version <= 0
                || previous is not null
                && (string.CompareOrdinal(previous.AggregateType, value.AggregateType) > 0
                || previous.AggregateType == value.AggregateType
                && string.CompareOrdinal(previous.AggregateId, value.AggregateId) >= 0))
            {
                throw InvalidOverlay();
            }
            previous = value;
        }

        return canonical;
    }

    /// <summary>
    /// Feeds the validated source base versions into the version registry, one call per entry, in
    /// their sorted order.
    /// </summary>
    private void RegisterExplicitBaseVersions()
    {
        foreach (var version in _sourceBaseVersions)
        {
            RegisterVersion(version.AggregateType, version.AggregateId, version.Version);
        }
    }

    private bool IsRelevant(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        // Picks the payload kinds a bundle folds. Kinds that the matching bundle does not list,
        // and every kind for unlisted bundles, are irrelevant.
        return _bundleType switch
        {
            FloorBundle => entry.PayloadKind is
                "pos-open-order-snapshot-v1"
                or "pos-order-note-snapshot-v1"
                or "pos-order-payment-state-v1"
                or "pos-order-item-cancel-aggregate-transition-v2"
                or "pos-kitchen-item-workflow-v1"
                or "pos-delivery-lifecycle-v1"
                or "pos-order-refund-v1"
                or "pos-payment-refund-v1"
                or "pos-order-customer-account-transfer-overlay-v1"
                or "pos-order-customer-account-transfer-reversal-overlay-v1"
                or "pos-order-table-move-order-v2"
                or "pos-order-table-move-table-v2"
                or "pos-order-table-merge-order-v2"
                or "pos-order-table-merge-table-v2"
                or "pos-table-operational-state-v1",
            CashBundle => entry.PayloadKind is
                "pos-cash-shift-lifecycle-v1"
                or "pos-cash-movement-v1",
            PaymentStateBundle => entry.PayloadKind
                is "pos-order-payment-state-v1"
                or "pos-order-refund-v1"
                or "pos-payment-refund-v1",
            StockBundle => entry.PayloadKind is "pos-inventory-stock-mutation-v1"
                or "purchase-document-posting-v1" or "pos-inventory-order-lifecycle-v2",
            "pos-customer-read-v1" => entry.PayloadKind is
                "pos-customer-contact-overlay-v1"
                or "pos-customer-balance-overlay-v1",
            _ => false
        };
    }

    /// <summary>
    /// Checks the whole entry list in one pass. Entries must strictly increase under
    /// CompareEntries, and each operation id must carry one identical binding. Each receipt id must
    /// belong to one operation, and each aggregate's entries must move forward in sequence and
    /// version.
    /// </summary>
    private void ValidateGlobalEntryOrder(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        HybridEdgeAggregateOverlayEntryV2? previous = null;
        var operations = new Dictionary<string, OperationBinding>(StringComparer.Ordinal);
        var receiptOperations = new Dictionary<string, string>(StringComparer.Ordinal);
        var aggregateTails = new Dictionary<AggregateKey, HybridEdgeAggregateOverlayEntryV2>();
        // The unsupported set is cleared first, so it reflects only the entries checked in this
        // call.
        _unsupportedOperations.Clear();
        foreach (var entry in entries)
        {
            ValidateEntryScope(entry);
            if (!IsKnownOverlayKind(entry.PayloadKind))
            {
                // An unknown payload kind is fatal unless faults are isolated; then its operation
                // is recorded as unsupported and validation continues.
                if (!_isolateFaults) throw InvalidOverlay();
                _unsupportedOperations.Add(entry.OperationId);
            }
            if (previous is not null && CompareEntries(previous, entry) >= 0)
            {
                throw InvalidOverlay();
            }

            var operation = new OperationBinding(
                entry.ReceiptId, entry.LocalSequence, entry.CommandType,
                entry.CommandSha256, entry.ResultSha256,
                entry.TransportState);
            if (operations.TryGetValue(entry.OperationId, out var storedOperation))
            {
                // A second entry of the same operation must repeat the receipt, sequence, command,
                // hashes and transport state exactly.
                if (storedOperation != operation) throw InvalidOverlay();
            }
            else
            {
                operations.Add(entry.OperationId, operation);
            }
            if (receiptOperations.TryGetValue(entry.ReceiptId, out var receiptOwner))
            {
                if (!string.Equals(receiptOwner, entry.OperationId, StringComparison.Ordinal)) throw InvalidOverlay();
            }
            else
            {
                receiptOperations.Add(entry.ReceiptId, entry.OperationId);
            }

            var aggregate = new AggregateKey(entry.AggregateType, entry.AggregateId);
            // The new entry must not have a lower previous version than the aggregate's last
            // resulting version, though gaps upward are allowed. For example, after a tail
            // resulting in 3, a previous version of 2 throws while 5 passes. Its local sequence
            // must also be strictly higher.
            if (aggregateTails.TryGetValue(aggregate, out var storedEntry)
                && (entry.LocalSequence <= storedEntry.LocalSequence
                || entry.PreviousAggregateVersion < storedEntry.ResultingAggregateVersion))
            {
                throw InvalidOverlay();
            }
            aggregateTails[aggregate] = entry;
            previous = entry;
        }
    }

    private void ValidateEntryScope(HybridEdgeAggregateOverlayEntryV2? entry)
    {
        // Every entry must belong to this business and node, use canonical GUIDs and bounded
        // strings, and carry three SHA-256 values. Its transport state must be one of the four
        // listed.
        if (entry is null
            || entry.BusinessId != _businessId
            || !string.Equals(entry.NodeId, _nodeId, StringComparison.Ordinal)
            || !IsCanonicalGuid(entry.OperationId)
            || !IsCanonicalGuid(entry.AggregateId)
            || !IsBounded(entry.AggregateType, 64)
            || !IsBounded(entry.CommandType, 128)
            || !IsBounded(entry.PayloadKind, 128)
            || !IsBounded(entry.ReceiptId, 128)
            || !IsSha256(entry.CommandSha256)
            || !IsSha256(entry.ResultSha256)
            || !IsSha256(entry.PayloadSha256)
            || entry.LocalSequence <= 0
            || entry.PreviousAggregateVersion < 0
            || entry.PreviousAggregateVersion == long.MaxValue
            || entry.ResultingAggregateVersion != entry.PreviousAggregateVersion + 1
            || entry.TransportState
                is not ("pending" or "dispatching" or "ack_uncertain" or "acked"))
        {
            throw InvalidOverlay();
        }
    }

    private static bool IsKnownOverlayKind(string payloadKind)
    {
        return payloadKind is "pos-open-order-snapshot-v1"
            or "pos-order-note-snapshot-v1"
            or "pos-order-payment-state-v1"
            or "pos-order-item-cancel-aggregate-transition-v2"
            or "pos-kitchen-item-workflow-v1"
            or "purchase-document-posting-v1"
            or "pos-delivery-lifecycle-v1"
            or "pos-cash-shift-lifecycle-v1"
            or "pos-cash-movement-v1"
            or "pos-inventory-stock-mutation-v1"
            or "pos-customer-contact-overlay-v1"
            or "pos-customer-balance-overlay-v1"
            or "pos-inventory-order-lifecycle-v2"
            or "pos-order-refund-v1"
            or "pos-payment-refund-v1"
            or "pos-order-customer-account-transfer-overlay-v1"
            or "pos-order-customer-account-transfer-reversal-overlay-v1"
            or "pos-order-customer-binding-overlay-v1"
            or "pos-order-table-move-order-v2"
            or "pos-order-table-move-table-v2"
            or "pos-order-table-merge-order-v2"
            or "pos-order-table-merge-table-v2"
            or "pos-table-operational-state-v1";
    }

    /// <summary>
    /// Orders entries by local sequence, then operation id, then aggregate type, then aggregate id,
    /// all ordinal. Entries of one operation share a sequence, so they sort next to each other.
    /// </summary>
    private static int CompareEntries(
        HybridEdgeAggregateOverlayEntryV2 left,
        HybridEdgeAggregateOverlayEntryV2 right)
    {
        var result = left.LocalSequence.CompareTo(right.LocalSequence);
        if (result != 0) return result;
        result = string.CompareOrdinal(left.OperationId, right.OperationId);
        return result != 0 ? result : string.CompareOrdinal(left.AggregateType, right.AggregateType) == 0
            ? string.CompareOrdinal(left.AggregateId, right.AggregateId) : string.CompareOrdinal(left.AggregateType, right.AggregateType);
    }

    /// <summary>
    /// Splits the list into runs of consecutive equal operation ids. For example, ids A, A, B give
    /// [[A, A], [B]]. An id that reappears after a different one would start a separate group,
    /// which is why the ordering checks come first.
    /// </summary>
    private static IReadOnlyList<HybridEdgeAggregateOverlayEntryV2[]> GroupOperations(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries)
    {
        var operations = new List<HybridEdgeAggregateOverlayEntryV2[]>();
        for (var start = 0; start < entries.Count;)
        {
            var operationId = entries[start].OperationId;
            var count = 1;
            while (start + count < entries.Count
                && string.Equals(
                    entries[start + count].OperationId,
                    operationId,
                    StringComparison.Ordinal))
            {
                count++;
            }
            operations.Add(entries.Skip(start).Take(count).ToArray());
            start += count;
        }
        return operations;
    }

    /// <summary>
    /// Returns false for an invalid bundle only when faults are isolated, and otherwise lets the
    /// InvalidDataException propagate. Dropped retired stock rows are passed on, and are looked up
    /// by the first entry's operation id.
    /// </summary>
    private bool IsValidOperationBundle(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        try
        {
            ValidateOperationBundle(
                operation,
                _retiredStockRowsDropped.Contains(operation[0].OperationId));
            return true;
        }
        catch (InvalidDataException) when (_isolateFaults)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when at least one entry is backed by signed source and none fails.
    /// Order-item-inventory and inventory-item entries need a signed version at least as high as
    /// their resulting version. Purchase-document entries need a listed receipt with their
    /// operation id.
    /// </summary>
    private bool IsSettledBySignedSource(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        var sawSource = false;
        foreach (var entry in operation)
        {
            switch (entry.AggregateType)
            {
                case "order-item-inventory":
                    break;
                case "inventory-item":
                    break;
                case "purchase-document":
                    // The purchase receipts come from the stored body of the receipts endpoint. A
                    // missing body or receipts array counts as not settled.
                    var purchasesDocument = TryObjectBody("GET /api/v1/inventory/purchase-receipts");
                    var purchaseReceipts = purchasesDocument?["receipts"] as JsonArray;
                    if (purchaseReceipts is null || !purchaseReceipts
                        .OfType<JsonObject>().Any(receipt =>
                            receipt["operationId"] is JsonValue operationId
                            && operationId.TryGetValue<string>(out var receiptOperationId)
                            && string.Equals(
                                receiptOperationId,
                                entry.OperationId,
                                StringComparison.Ordinal)))
                    {
                        return false;
                    }
                    sawSource = true;
                    continue;
                // Entries of other aggregate types neither settle nor block the operation.
                default:
                    continue;
            }
            if (!_signedSourceVersions.TryGetValue(
                    new AggregateKey(entry.AggregateType, entry.AggregateId),
                    out var sourceVersion)
                || sourceVersion < entry.ResultingAggregateVersion
                || entry.AggregateType == "inventory-item"
                && _inventoryStockCloudVersions.TryGetValue(
                    entry.OperationId,
                    out var coveredCloudVersion)
                && !HybridEdgeInventoryStockCloudCoverageV1.Covers(
                    sourceVersion,
                    coveredCloudVersion))
            {
                return false;
            }
            sawSource = true;
        }
        // An operation made only of other aggregate types reports false, because no entry was
        // checked against a source.
        return sawSource;
    }
}
