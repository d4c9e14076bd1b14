/*
 * Checks that each offline operation bundle (a group of overlay entries sharing one operation) is
 * internally consistent and has the entry shape its command type requires. It then applies the
 * bundle to the read projection, one entry at a time by payload kind. ValidateOperationBundle
 * hands payment and order-linked inventory commands to dedicated validators. ApplyOperation sends
 * table moves and merges to their own handlers and otherwise calls ApplySingleEntry, which
 * verifies the canonical payload before dispatch and zeroes it afterwards. AdvanceVersion moves
 * the shared Versions map in _state forward under base-version checks, while IsAlreadyCanonical
 * and its helpers read the same map to decide whether an operation is already reflected.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1
{
    /// <summary>
    /// Throws InvalidOverlay unless every entry repeats the first entry's operation id, receipt,
    /// local sequence, command type, command and result hashes and transport state, and each entry
    /// names a different aggregate. Because it reads operation[0], an empty list fails at the
    /// indexer before any check runs. The shape check then depends on the command type.
    /// retiredStockRowsDropped only matters for the linked-inventory branch.
    /// </summary>
    private static void ValidateOperationBundle(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation,
        bool retiredStockRowsDropped = false)
    {
        HybridEdgeAggregateOverlayEntryV2 first = operation[0];
        // The aggregate test compares AggregateKey values. For three entries where two are
        // ("order","A"), Distinct().Count() is 2, which differs from 3, so the bundle is rejected.
        bool inconsistent = operation.Any(entry =>
            !string.Equals(entry.OperationId, first.OperationId, StringComparison.Ordinal) ||
            !string.Equals(entry.ReceiptId, first.ReceiptId, StringComparison.Ordinal) ||
            entry.LocalSequence != first.LocalSequence ||
            !string.Equals(entry.CommandType, first.CommandType, StringComparison.Ordinal) ||
            !FixedSha(entry.CommandSha256, first.CommandSha256) ||
            !FixedSha(entry.ResultSha256, first.ResultSha256) ||
            !string.Equals(entry.TransportState, first.TransportState, StringComparison.Ordinal)) ||
            operation.Select(entry => new AggregateKey(
                entry.AggregateType,
                entry.AggregateId)).Distinct().Count() != operation.Count;
        if (inconsistent)
        {
            throw InvalidOverlay();
        }
        // expectedCount is enforced only at the very end, for command types no earlier branch
        // handled: a table move needs exactly 3 entries, a table merge 4, and anything else 1.
        int expectedCount = first.CommandType switch
        {
            "order.table-move-requested" => 3,
            "order.table-merge-requested" => 4,
            _ => 1,
        };
        // These commands carry one order row plus inventory rows, so their count comes from the
        // linked-inventory rules rather than expectedCount.
        if (first.CommandType is "order.created" or "kitchen.item-workflow" or "delivery.lifecycle"
            or "order.menu-amended" or "order.item-cancelled" or "order.item-added"
            or "order.item-quantity-updated" or "order.item-options-replaced"
            or "order.item-status-changed" or "order.refunded")
        {
            ValidateLinkedInventoryOperationBundle(operation, retiredStockRowsDropped);
            return;
        }
        if (first.CommandType is "payment.manual-created" or "payment.cash-created" or "payment.reversed" or "payment.refunded")
        {
            ValidatePaymentOperationBundle(operation);
            return;
        }
        if (first.CommandType == "order.customer-account-transfer-reversed")
        {
            // A transfer reversal must hold exactly one order entry with the reversal payload and
            // one customer balance entry, and nothing else.
            if (operation.Count != 2 ||
                operation.Count(entry => entry.AggregateType == "order" &&
                    entry.PayloadKind == "pos-order-customer-account-transfer-reversal-overlay-v1") != 1 ||
                operation.Count(entry => entry.AggregateType == "customer" &&
                    entry.PayloadKind == "pos-customer-balance-overlay-v1") != 1)
            {
                throw InvalidOverlay();
            }
            return;
        }
        if (first.CommandType == "order.customer-account-transferred")
        {
            // A forward transfer needs exactly one order entry and at most one customer balance
            // entry. For example, order alone passes, order plus customer passes, and order plus
            // two customers fails.
            int orders = operation.Count(entry =>
                entry.AggregateType == "order" &&
                entry.PayloadKind == "pos-order-customer-account-transfer-overlay-v1");
            int customers = operation.Count(entry =>
                entry.AggregateType == "customer" &&
                entry.PayloadKind == "pos-customer-balance-overlay-v1");
            // Comparing the total with orders + customers rejects any entry whose type or payload
            // kind matched neither count.
            if (orders != 1 || customers > 1 || operation.Count != orders + customers)
            {
                throw InvalidOverlay();
            }
            return;
        }
        // Testing the payload kind as well catches a binding payload sent under another command
        // type, which the inner check then rejects.
        if (first.CommandType is "order.customer-bound" or "order.customer-rebound" ||
            first.PayloadKind == "pos-order-customer-binding-overlay-v1")
        {
            if (operation.Count != 1 || first.CommandType is not ("order.customer-bound" or "order.customer-rebound") ||
                first.AggregateType != "order" || first.PayloadKind != "pos-order-customer-binding-overlay-v1")
            {
                throw InvalidOverlay();
            }
            return;
        }
        if (first.CommandType is "customer.updated" or "customer.balance-adjusted")
        {
            // Each customer command has exactly one allowed payload kind: contact for updates,
            // balance for adjustments.
            string expectedKind = first.CommandType == "customer.updated"
                ? "pos-customer-contact-overlay-v1"
                : "pos-customer-balance-overlay-v1";
            if (operation.Count != 1 || first.AggregateType != "customer" ||
                first.PayloadKind != expectedKind)
            {
                throw InvalidOverlay();
            }
            return;
        }
        if (first.CommandType == "customer.balance-transferred")
        {
            // A balance transfer has exactly two customer balance entries, and the
            // distinct-aggregate check above forces them onto two different customers.
            if (operation.Count != 2 || operation.Any(entry =>
                entry.AggregateType != "customer" ||
                entry.PayloadKind != "pos-customer-balance-overlay-v1"))
            {
                throw InvalidOverlay();
            }
            return;
        }
        if (first.CommandType == "order.items-moved")
        {
            // Moving items needs two open-order snapshots, which must be for different orders
            // because of the distinct-aggregate check.
            if (operation.Count != 2 || operation.Any(entry =>
                entry.AggregateType != "order" ||
                entry.PayloadKind != "pos-open-order-snapshot-v1"))
            {
                throw InvalidOverlay();
            }
            return;
        }
        // Fallback for every command type not routed above, including table moves and merges.
        if (operation.Count != expectedCount)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Requires exactly one order entry with the payload kind for the command, at most one
    /// cash-shift movement, at most one customer balance and nothing else. A cash payment must
    /// include the cash movement and a manual payment must not. Reversals and refunds may have it
    /// or not. For example, payment.cash-created with order, cash-shift and customer entries totals
    /// 3 and passes.
    /// </summary>
    private static void ValidatePaymentOperationBundle(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        string commandType = operation[0].CommandType;
        string primaryPayloadKind = commandType switch
        {
            "payment.manual-created" or
            "payment.cash-created" or
            "payment.reversed" => "pos-order-payment-state-v1",
            "payment.refunded" => "pos-payment-refund-v1",
            _ => throw InvalidOverlay(),
        };
        int primary = operation.Count(entry =>
            entry.AggregateType == "order" && entry.PayloadKind == primaryPayloadKind);
        int cashShift = operation.Count(entry =>
            entry.AggregateType == "cash-shift" &&
            entry.PayloadKind == "pos-cash-movement-v1");
        int customer = operation.Count(entry =>
            entry.AggregateType == "customer" &&
            entry.PayloadKind == "pos-customer-balance-overlay-v1");
        if (primary != 1 || cashShift > 1 || customer > 1 ||
            (commandType == "payment.cash-created" && cashShift != 1) ||
            (commandType == "payment.manual-created" && cashShift != 0) ||
            operation.Count != primary + cashShift + customer)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// Requires one order entry with the command's primary payload kind plus between minimum and 31
    /// order-item-inventory lifecycle entries, with no other entries allowed.
    /// </summary>
    private static void ValidateLinkedInventoryOperationBundle(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation,
        bool retiredStockRowsDropped = false)
    {
        string commandType = operation[0].CommandType;
        string primaryPayloadKind = commandType switch
        {
            "kitchen.item-workflow" => "pos-kitchen-item-workflow-v1",
            "delivery.lifecycle" => "pos-delivery-lifecycle-v1",
            "order.item-cancelled" => "pos-order-item-cancel-aggregate-transition-v2",
            "order.menu-amended" or
            "order.item-added" or
            "order.item-quantity-updated" or
            "order.item-options-replaced" or
            "order.item-status-changed" or
            "order.created" => "pos-open-order-snapshot-v1",
            "order.refunded" => "pos-order-refund-v1",
            _ => throw InvalidOverlay(),
        };
        int primary = operation.Count(entry =>
            entry.AggregateType == "order" && entry.PayloadKind == primaryPayloadKind);
        int inventory = operation.Count(entry =>
            entry.AggregateType == "order-item-inventory" &&
            entry.PayloadKind == "pos-inventory-order-lifecycle-v2");
        // With retiredStockRowsDropped set, no inventory rows are required. Otherwise kitchen,
        // delivery, creation, status-change and refund commands may have none, while cancel, add,
        // quantity, options and menu-amend commands need at least one. For example,
        // order.item-added with only its order entry counts 0 inventory rows and throws.
        int minimum = retiredStockRowsDropped ? 0 :
            commandType is "kitchen.item-workflow" or "delivery.lifecycle" or "order.created" or "order.item-status-changed" or "order.refunded" ? 0 : 1;
        if (primary != 1 || inventory < minimum || inventory > 31 ||
            operation.Count != primary + inventory)
        {
            throw InvalidOverlay();
        }
    }

    /// <summary>
    /// operation is what gets applied; fullOperation is passed unchanged to each entry handler, so
    /// payment, refund and transfer handlers can see the whole bundle. Table commands bypass
    /// per-entry dispatch entirely.
    /// </summary>
    private void ApplyOperation(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        if (operation[0].CommandType == "order.table-move-requested")
        {
            ApplyTableMove(operation);
            return;
        }
        if (operation[0].CommandType == "order.table-merge-requested")
        {
            ApplyTableMerge(operation);
            return;
        }
        if (operation[0].CommandType == "customer.balance-transferred")
        {
            // The transfer is checked as a whole before either customer entry is applied.
            ValidateCustomerTransferOperation(operation);
            foreach (HybridEdgeAggregateOverlayEntryV2 entry in operation)
            {
                ApplySingleEntry(entry, fullOperation);
            }
            return;
        }
        if (operation.Count > 1)
        {
            // Multi-entry operations are applied only for these order-linked commands, and any
            // inventory-aggregate entry among them must carry the lifecycle payload. The list
            // includes order.items-moved, whose two order snapshots take this path.
            bool linkedBackOffice = operation[0].CommandType is
                "order.created" or "order.items-moved" or "kitchen.item-workflow" or "delivery.lifecycle" or "order.item-cancelled" or
                "order.item-added" or "order.item-quantity-updated" or
                "order.item-options-replaced" or "order.menu-amended" or "order.item-status-changed" or "order.refunded";
            if (!linkedBackOffice ||
                operation.Where(entry => entry.AggregateType == "order-item-inventory")
                    .Any(entry => entry.PayloadKind != "pos-inventory-order-lifecycle-v2"))
            {
                throw InvalidOverlay();
            }
            // Entries are applied in list order, each through the same payload-kind dispatch.
            foreach (HybridEdgeAggregateOverlayEntryV2 entry in operation)
            {
                ApplySingleEntry(entry, fullOperation);
            }
            return;
        }
        // A single-entry operation goes straight to dispatch without a command-type check here.
        ApplySingleEntry(operation[0], fullOperation);
    }

    /// <summary>
    /// Dispatch is by the entry's payload kind, not its command type, and any unknown kind throws.
    /// The verified payload buffer is zeroed in finally after the handler returns or throws, so
    /// nothing a handler keeps may point into that buffer.
    /// </summary>
    private void ApplySingleEntry(
        HybridEdgeAggregateOverlayEntryV2 entry,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> fullOperation)
    {
        byte[] payload = RequireCanonicalPayload(entry);
        try
        {
            switch (entry.PayloadKind)
            {
                case "pos-open-order-snapshot-v1":
                    ApplyOrderSnapshot(entry, payload);
                    return;
                case "pos-order-note-snapshot-v1":
                    ApplyOrderNote(entry, payload);
                    return;
                case "pos-order-item-cancel-aggregate-transition-v2":
                    // Cancel, payment and most other kinds are parsed from the payload bytes right
                    // here. Snapshot and note handlers receive the raw bytes instead.
                    ApplyOrderItemCancel(
                        entry,
                        HybridEdgePosOrderItemCancelAggregateTransitionV2.Parse(payload));
                    return;
                case "pos-order-payment-state-v1":
                    ApplyPayment(
                        entry,
                        DraviLin.Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1.Parse(payload),
                        fullOperation);
                    return;
                case "pos-cash-shift-lifecycle-v1":
                    ApplyCashShift(entry, HybridEdgePosCashShiftLifecycleOverlayV2.Parse(payload));
                    return;
                case "pos-cash-movement-v1":
                    ApplyCashMovement(entry, HybridEdgePosCashMovementOverlayV1.Parse(payload));
                    return;
                case "pos-kitchen-item-workflow-v1":
                    ApplyKitchen(entry, HybridEdgePosKitchenItemWorkflowOverlayV2.Parse(payload));
                    return;
                case "pos-delivery-lifecycle-v1":
                    ApplyDelivery(entry, HybridEdgePosDeliveryLifecycleOverlayV2.Parse(payload));
                    return;
                case "pos-inventory-stock-mutation-v1":
                    ApplyInventory(entry, HybridEdgePosInventoryStockMutationOverlayV2.Parse(payload));
                    return;
                case "purchase-document-posting-v1":
                    ApplyPurchaseDocumentInventory(
                        entry,
                        HybridEdgePurchaseDocumentPostingOverlayV1.Parse(payload));
                    return;
                case "pos-inventory-order-lifecycle-v2":
                    ApplyInventoryOrderLifecycle(
                        entry,
                        HybridEdgePosInventoryOrderLifecycleOverlayV2.Parse(payload));
                    return;
                case "pos-order-refund-v1":
                    ApplyOrderRefund(
                        entry,
                        HybridEdgePosOrderRefundOverlayV2.Parse(payload));
                    return;
                case "pos-payment-refund-v1":
                    ApplyPaymentRefund(
                        entry,
                        HybridEdgePosPaymentRefundOverlayV1.Parse(payload),
                        fullOperation);
                    return;
                case "pos-order-customer-account-transfer-overlay-v1":
                    ApplyOrderCustomerAccountTransfer(
                        entry,
                        HybridEdgeOrderCustomerAccountTransferOverlayPayloadV1.Parse(payload),
                        fullOperation);
                    return;
                case "pos-order-customer-account-transfer-reversal-overlay-v1":
                    ApplyOrderCustomerAccountTransferReversal(
                        entry,
                        HybridEdgeOrderCustomerAccountTransferReversalOverlayPayloadV1.Parse(payload),
                        fullOperation);
                    return;
                case "pos-table-operational-state-v1":
                    ApplyTableOperationalState(
                        entry,
                        HybridEdgePosTableOperationalStateOverlayPayloadV2.Parse(payload));
                    return;
                case "pos-customer-contact-overlay-v1":
                    ApplyCustomerUpdate(
                        entry,
                        HybridEdgeCustomerUpdateOverlayPayloadV1.Parse(payload));
                    return;
                case "pos-customer-balance-overlay-v1":
                    ApplyCustomerBalance(
                        entry,
                        HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(payload));
                    return;
                default:
                    throw InvalidOverlay();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Operation-level fields are taken from the first entry only; ValidateOperationBundle has
    /// already required them to match across entries. Each entry adds one claim in list order,
    /// carrying its aggregate, both versions, payload kind and payload hash. projectionDisposition
    /// is recorded as given.
    /// </summary>
    internal static HybridEdgeOfflineReadLineageV1 BuildLineage(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation,
        string projectionDisposition)
    {
        HybridEdgeAggregateOverlayEntryV2 first = operation[0];
        ImmutableArray<HybridEdgeOfflineReadLineageClaimV1> claims =
            ImmutableArray.ToImmutableArray(
                operation.Select(entry => new HybridEdgeOfflineReadLineageClaimV1(
                    entry.AggregateType,
                    entry.AggregateId,
                    entry.PreviousAggregateVersion,
                    entry.ResultingAggregateVersion,
                    entry.PayloadKind,
                    entry.PayloadSha256)));
        return new HybridEdgeOfflineReadLineageV1(
            first.OperationId,
            first.ReceiptId,
            first.LocalSequence,
            first.CommandType,
            first.CommandSha256,
            first.ResultSha256,
            first.TransportState,
            projectionDisposition,
            claims);
    }

    /// <summary>
    /// Table merges always use their own check, and table moves do so only when they hold exactly
    /// one order entry. Other operations are evaluated entry by entry, and the entries must all
    /// agree.
    /// </summary>
    private bool IsAlreadyCanonical(IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> operation)
    {
        if (operation[0].CommandType == "order.table-merge-requested")
        {
            return IsTableMergeAlreadyCanonical(operation);
        }
        if (operation[0].CommandType == "order.table-move-requested" &&
            operation.Count(entry => entry.AggregateType == "order") == 1)
        {
            return IsTableMoveAlreadyCanonical(operation);
        }
        // An acked single inventory-item entry with a recorded cloud stock version counts as
        // canonical only when a signed source version exists for that item and that version covers
        // the recorded one.
        if (operation.Count == 1 &&
            operation[0].AggregateType == "inventory-item" &&
            operation[0].TransportState == "acked" &&
            _inventoryStockCloudVersions.TryGetValue(operation[0].OperationId, out long coveredVersion))
        {
            return _signedSourceVersions.TryGetValue(
                    new AggregateKey("inventory-item", operation[0].AggregateId),
                    out long signedVersion) &&
                HybridEdgeInventoryStockCloudCoverageV1.Covers(
                    signedVersion,
                    coveredVersion);
        }
        // Distinct leaves one or two booleans. A mix, for example one entry current and another
        // not yet applied, gives two values and throws acknowledged-state-differs rather than
        // treating part of the operation as applied.
        bool[] states = operation.Select(entry =>
                IsAcknowledgedPaymentOutsideFloorSource(entry) ||
                IsAcknowledgedRefundOutsideFloorSource(entry) ||
                IsCurrentResultingState(entry) ||
                IsSupersededAcknowledgedState(entry))
            .Distinct()
            .ToArray();
        if (states.Length != 1)
        {
            throw BaseMismatch("acknowledged-state-differs");
        }
        return states[0];
    }

    /// <summary>
    /// Needs an acked entry whose aggregate has a cached version. Without a terminal ack, the
    /// cached version must equal the entry's resulting version exactly; with one, any version at or
    /// above the ack's counts. For example, with resulting 5 and terminal 7, a cached 8 gives true;
    /// with no terminal, a cached 6 gives false here.
    /// </summary>
    private bool IsCurrentResultingState(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        AggregateKey key = new(entry.AggregateType, entry.AggregateId);
        if (!Versions.TryGetValue(key, out long version) ||
            entry.TransportState != "acked")
        {
            return false;
        }
        HybridEdgeAggregateOverlayTerminalAckV2? terminal = entry.TerminalAck;
        return terminal is null
            ? version == entry.ResultingAggregateVersion
            : version >= terminal.ResultingAggregateVersion;
    }

    /// <summary>
    /// True when the cached version is strictly newer than the acked version, which is the terminal
    /// ack's resulting version if present and the entry's own otherwise. For example, with terminal
    /// 7, a cached 7 gives false and a cached 8 gives true.
    /// </summary>
    private bool IsSupersededAcknowledgedState(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        if (entry.TransportState != "acked")
        {
            return false;
        }
        AggregateKey key = new(entry.AggregateType, entry.AggregateId);
        long ackedVersion = entry.TerminalAck?.ResultingAggregateVersion ??
            entry.ResultingAggregateVersion;
        return Versions.TryGetValue(key, out long version) && version > ackedVersion;
    }

    /// <summary>
    /// True only when a terminal ack exists and the cached version equals its resulting version
    /// exactly; newer versions do not count.
    /// </summary>
    private bool IsExactTerminalAckState(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        HybridEdgeAggregateOverlayTerminalAckV2? terminal = entry.TerminalAck;
        if (terminal is null)
        {
            return false;
        }
        AggregateKey key = new(entry.AggregateType, entry.AggregateId);
        return Versions.TryGetValue(key, out long version) &&
            version == terminal.ResultingAggregateVersion;
    }

    /// <summary>
    /// Returns the payload bytes only if they are non-empty, within MaximumCanonicalPayloadBytes,
    /// match PayloadSha256 and are identical to their own canonical re-encoding. The caller owns
    /// the returned buffer and must zero it. On any failure the payload is zeroed before rethrow.
    /// </summary>
    private static byte[] RequireCanonicalPayload(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        byte[] payload = entry.GetCanonicalPayloadJsonUtf8();
        // Starting as an empty array lets finally zero the re-encoded copy even when an earlier
        // check throws.
        byte[] encoded = [];
        try
        {
            // Size checks run before hashing, so oversized or empty payloads are never hashed.
            if (payload.Length > MaximumCanonicalPayloadBytes ||
                payload.Length == 0 ||
                !FixedSha(CanonicalJsonV1.ComputeSha256Hex(payload), entry.PayloadSha256))
            {
                throw InvalidOverlay();
            }
            encoded = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            // FixedTimeEquals is false for differing lengths too, so any byte difference from the
            // canonical form fails.
            if (!CryptographicOperations.FixedTimeEquals(payload, encoded))
            {
                throw InvalidOverlay();
            }
            return payload;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(payload);
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encoded);
        }
    }

    /// <summary>
    /// Records the entry's resulting version in _state and returns true when the caller should
    /// write the entry's effect. It returns false when the cached version already covers the entry,
    /// and throws when the base does not line up.
    /// </summary>
    private bool AdvanceVersion(
        string aggregateType,
        string aggregateId,
        long previous,
        long resulting,
        string transportState,
        bool allowMissingBase = false,
        long? terminalAckResultingVersion = null,
        bool seedOnly = false,
        bool restoreSupersededCurrent = false)
    {
        // A terminal ack is accepted only on an acked entry and never below the entry's own
        // resulting version.
        if (terminalAckResultingVersion is long terminalVersion)
        {
            if (!string.Equals(transportState, "acked", StringComparison.Ordinal) ||
                terminalVersion < resulting)
            {
                throw InvalidOverlay();
            }
        }
        AggregateKey key = new(aggregateType, aggregateId);
        // A seeding entry only records its resulting version (never lowering a newer one) and
        // never asks its caller to write.
        if (seedOnly)
        {
            // A newer cached version is kept, so a seed with resulting 7 leaves a cached 9
            // unchanged.
            if (!Versions.TryGetValue(key, out long seeded) || seeded < resulting)
                _state = _state with { Versions = Versions.SetItem(key, resulting) };
            return false;
        }
        // Durable coverage applies only to order aggregates in a floor bundle whose durable local
        // head for this order is at least the resulting version, or at least the previous version
        // for the second flag.
        bool durablyCoveredHead = _bundleType == FloorBundle &&
            string.Equals(aggregateType, "order", StringComparison.Ordinal) &&
            _durableLocalCurrentFloorHeads.Any(order =>
                string.Equals(order.OrderStableSyncId, aggregateId, StringComparison.Ordinal) &&
                order.Version >= resulting);
        bool durablyCoveredPrevious = _bundleType == FloorBundle &&
            string.Equals(aggregateType, "order", StringComparison.Ordinal) &&
            _durableLocalCurrentFloorHeads.Any(order =>
                string.Equals(order.OrderStableSyncId, aggregateId, StringComparison.Ordinal) &&
                order.Version >= previous);
        // With a cached version, three cases skip the write. The first is a durably covered head
        // already at or past resulting. The second is a terminal ack already reached. The third is
        // a plain acked entry already at or past resulting. For example, previous 4, resulting 5,
        // acked, cached 5 returns false.
        if (Versions.TryGetValue(key, out long current))
        {
            if (durablyCoveredHead && current >= resulting)
            {
                return false;
            }
            if (terminalAckResultingVersion is long alreadyAckedVersion &&
                current >= alreadyAckedVersion)
            {
                return false;
            }
            if (terminalAckResultingVersion is null &&
                current >= resulting &&
                string.Equals(transportState, "acked", StringComparison.Ordinal))
            {
                return false;
            }
            // A lower current version is tolerated only when the durable floor head already covers
            // this order at the previous or resulting version; any other difference from the
            // expected base throws revision-moved.
            // A caller restoring a superseded current version takes this entry's result back
            // as the current version instead of failing on the newer cache.
            if (restoreSupersededCurrent && current > previous)
            {
                _state = _state with { Versions = Versions.SetItem(key, resulting) };
                return true;
            }
            // For example, with previous 4, a cached 4 passes. A cached 3 passes only under
            // durable coverage and then jumps straight to 5. A cached 6 that no earlier case
            // caught throws revision-moved.
            if (current != previous && !(current < previous && (durablyCoveredHead || durablyCoveredPrevious)))
            {
                throw BaseMismatch(
                    "revision-moved",
                    $"Read projection revision mismatch: aggregate={aggregateType}; " +
                        $"id={aggregateId}; current={current}; previous={previous}; " +
                        $"resulting={resulting}; state={transportState}; " +
                        $"durableCovered={durablyCoveredHead}.");
            }
        }
        else if (!allowMissingBase && !durablyCoveredHead && !durablyCoveredPrevious)
        {
            // With no cached version, the entry proceeds only if allowMissingBase is set or
            // durable coverage exists; otherwise it throws base-missing.
            throw BaseMismatch(
                "base-missing",
                $"Read projection predecessor missing: aggregate={aggregateType}; " +
                    $"id={aggregateId}; previous={previous}; resulting={resulting}; " +
                    $"state={transportState}.");
        }
        // The stored version is always the entry's resulting version, even when a lower base was
        // tolerated.
        _state = _state with { Versions = Versions.SetItem(key, resulting) };
        return true;
    }

    /// <summary>
    /// Requires a cached response for the key with status 200 and an object body, else
    /// InvalidOverlay. The returned node is the instance held in the cached state, not a copy.
    /// </summary>
    private JsonObject RequireObjectBody(string requestKey)
    {
        if (!Responses.TryGetValue(requestKey, out ResponseState? state) ||
            state.Status != 200 ||
            state.Body is not JsonObject root)
        {
            throw InvalidOverlay();
        }
        return root;
    }

    /// <summary>
    /// Same rule as RequireObjectBody, but the body must be an array.
    /// </summary>
    private JsonArray RequireArrayBody(string requestKey)
    {
        if (!Responses.TryGetValue(requestKey, out ResponseState? state) ||
            state.Status != 200 ||
            state.Body is not JsonArray root)
        {
            throw InvalidOverlay();
        }
        return root;
    }

    /// <summary>
    /// Returns null instead of throwing when the response is absent, is not 200, or has a body that
    /// is not an array.
    /// </summary>
    private JsonArray? TryArrayBody(string requestKey)
    {
        if (!Responses.TryGetValue(requestKey, out ResponseState? state) ||
            state.Status != 200)
        {
            return null;
        }

        return state.Body as JsonArray;
    }


    /// <summary>
    /// Same result as the overload with the out parameter, whose extra output is discarded.
    /// </summary>
    internal static IReadOnlySet<int> ReadFloorOperationalCanonicalOrderIds(
        PosScreenReadResponseIndexV1 source)
    {
        return ReadFloorOperationalCanonicalOrderIds(source, out _);
    }

    /// <summary>
    /// A missing or inexact table-board response, or one without an orders array, yields an empty
    /// set. Only orders whose syncId and version pass the exact floor read are included, and
    /// duplicates collapse in the ordinal set.
    /// </summary>
    internal static IReadOnlySet<string> ReadFloorBoardOrderStableSyncIds(
        PosScreenReadResponseIndexV1 source)
    {
        HashSet<string> syncIds = new(StringComparer.Ordinal);
        if (!TryReadExactFloorResponse(
                source,
                TableBoardKey,
                JsonValueKind.Object,
                out JsonElement board) ||
            !board.TryGetProperty("orders", out JsonElement orders) ||
            orders.ValueKind != JsonValueKind.Array)
        {
            return syncIds;
        }

        foreach (JsonElement order in orders.EnumerateArray())
        {
            if (TryReadExactFloorOrderVersion(order, "syncId", "version", out string syncId, out _))
            {
                syncIds.Add(syncId);
            }
        }

        return syncIds;
    }

    /// <summary>
    /// Starts from the board ids and adds order ids from the kitchen, delivery, delivery-list and
    /// courier active-delivery responses. Responses that are absent or unreadable are skipped.
    /// </summary>
    internal static IReadOnlySet<string> ReadFloorWorkflowOrderStableSyncIds(
        PosScreenReadResponseIndexV1 source)
    {
        HashSet<string> syncIds = ReadFloorBoardOrderStableSyncIds(source)
            .ToHashSet(StringComparer.Ordinal);
        foreach (string key in new[]{
                     KitchenKey,
                     DeliveryKey,
                     DeliveryListKey,
                     CourierActiveDeliveriesKey,
                 })
        {
            if (!TryReadOptionalFloorArrayResponse(source, key, out JsonElement? array) ||
                !array.HasValue)
            {
                continue;
            }
            foreach (JsonElement item in array.Value.EnumerateArray())
            {
                // Delivery-list items name their order by syncId, while the other workflow lists
                // use orderSyncId.
                string selector = key == DeliveryListKey
                    ? "syncId"
                    : "orderSyncId";
                // Items without a readable stable id add nothing; they do not fail the read.
                if (TryReadOptionalFloorStableId(item, selector, out string? syncId) &&
                    syncId is not null)
                {
                    syncIds.Add(syncId);
                }
            }
        }
        return syncIds;
    }
}
