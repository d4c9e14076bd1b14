/*
 * Decides offline whether an item-cancellation command may be applied to a signed open-order
 * snapshot, answering Accepted, Rejected or RequiresOnline with a code and message. Evaluate runs
 * EvaluateCore once without the collected floor. When that result is not accepted and the order
 * has money paid that the snapshot did not already accept, it runs a second pass with collected
 * payments accepted and the floor held. EvaluateCore applies a fixed chain of structural, version,
 * policy, status, ledger and per-line gates, and the first gate that fails decides the answer.
 * Lines that pass are handed to Accept, which recomputes line totals, tax, payment fields, status
 * and intents. Once the context and snapshot shape are valid, every answer carries SHA-256 hashes
 * of the command, the pre-state and the result, built from serialized JSON payloads.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderItemCancelKernel
{
    /// <summary>
    /// The context must carry this exact string and ContractVersion, compared ordinally, or
    /// EvaluateCore rejects before any hash is computed.
    /// </summary>
    public const string EngineVersion = "pos-kernel-v7";
    public const string ContractVersion = "pos-order-item-cancel-v1";
    /// <summary>
    /// Named codes used by the collected-floor and prepaid branches; every other code in this class
    /// is an inline literal.
    /// </summary>
    public const string BelowCollectedPaymentRejectionCode =
        "cancel-below-collected-payment";
    public const string PaidQuantityOnlineRequiredCode =
        "paid-quantity-online-required";
    public const string PaidQuantityFloorRejectionCode =
        "paid-quantity-floor";
    public const string PrepaidOrderOnlineRequiredCode =
        "prepaid-order-online-required";

    /// <summary>
    /// A command with more lines than this gets RequiresOnline, not Rejected, and this is checked
    /// before the line identities are validated.
    /// </summary>
    private const int MaximumCommandItems = 31;
    /// <summary>
    /// Upper bound on each context identity string and on BranchId when it is present.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    /// <summary>
    /// A reason must be 1 to 200 characters; notes may be null or up to 500.
    /// </summary>
    private const int MaximumReasonLength = 200;
    private const int MaximumNotesLength = 500;

    /// <summary>
    /// Bounds cancelled quantities and stock-proof component quantities; item quantities are
    /// checked against the same literal value in HasValidSnapshotShape.
    /// </summary>
    private const decimal MaximumQuantity = 999999m;
    /// <summary>
    /// Upper bound used by IsMoneyInRange, whose lower bound is zero, so any negative money field
    /// fails validation.
    /// </summary>
    private const decimal MaximumPersistedMoney = 999999999999.99m;
    /// <summary>
    /// Orders in these statuses are rejected as locked. "Paid" is listed here, yet Accept can
    /// itself produce a "Paid" order, which this kernel then refuses to touch again.
    /// </summary>
    private static readonly HashSet<string> TerminalOrderStatuses = new()
    {
        "Completed",
        "Cancelled",
        "Refunded",
        "PartiallyRefunded",
        "Merged",
        "Paid",
    };
    /// <summary>
    /// Statuses that may be evaluated offline. Apart from these, only "PartiallyPaid" with
    /// AcceptsCollectedPayments passes; every other non-terminal status goes online.
    /// </summary>
    private static readonly HashSet<string> OfflineOrderStatuses = new()
    {
        "New",
        "Pending",
        "Processing",
        "Preparing",
        "InProgress",
        "Ready",
    };
    /// <summary>
    /// A Delivery order whose DeliveryStatus is one of these goes online, unless
    /// PosDeliveryWorkflowBypass.IsSyntheticMarker matches.
    /// </summary>
    private static readonly HashSet<string> LockedDeliveryStatuses = new()
    {
        "PickedUp",
        "OnTheWay",
        "OutForDelivery",
        "HandedOver",
        "Delivered",
    };

    public static PosOrderItemCancelResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderItemCancelCommand command,
        PosOrderItemCancelSnapshot snapshot)
    {
        // First pass without the floor: any paid line on a live collected ledger returns
        // PaidQuantityOnlineRequiredCode here.
        var first = EvaluateCore(
            context,
            command,
            snapshot,
            holdsCollectedFloor: false);
        // No retry when the first pass accepted, when the snapshot or its order is null, when the
        // snapshot already accepts collected payments, or when nothing is paid. For example, a
        // "PartiallyPaid" order with AmountPaid 40 whose snapshot does not accept collected
        // payments goes online at the status gate, then is retried with the flag set.
        if (first.Disposition == PosOrderItemCancelDisposition.Accepted
            || snapshot is null
            || snapshot.AcceptsCollectedPayments
            || snapshot.Order is not { AmountPaid: > 0m })
        {
            return first;
        }

        // A non-accepted order with collected payments is re-evaluated once
        // with the collected floor enabled.
        return EvaluateCore(
            context,
            command,
            snapshot with { AcceptsCollectedPayments = true },
            holdsCollectedFloor: true);
    }

    /// <summary>
    /// Gates run in a fixed order and the first failure returns, so moving a check changes which
    /// code a caller sees for the same input.
    /// </summary>
    private static PosOrderItemCancelResult EvaluateCore(
        PosKernelExecutionContext context,
        PosOrderItemCancelCommand command,
        PosOrderItemCancelSnapshot snapshot,
        bool holdsCollectedFloor)
    {
        // Runs before anything is dereferenced; such a result carries no hashes, no order id and
        // version 0.
        if (!HasValidStructuralInput(context, command, snapshot))
            return Reject(null, null, null, 0, "invalid-kernel-input",
                "Kernel input collections and required objects must be present.");

        // Non-null here because HasValidStructuralInput checked it.
        var order = snapshot.Order;
        // Version and contract mismatches echo the order id and version but carry no hashes.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "kernel-version-mismatch",
                "The item-cancel kernel engine version does not match.");

        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "kernel-contract-mismatch",
                "The item-cancel kernel contract version does not match.");

        // Context field rules are checked only after both version strings match.
        if (!HasValidExecutionContext(context))
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "invalid-kernel-input",
                "Execution context failed canonical boundary validation.");

        // Guarantees non-null, uniquely identified items and in-range money. ToDictionary at the
        // item lookup and the later sums rely on this.
        if (!HasValidSnapshotShape(snapshot))
            return Reject(null, null, order.OrderStableSyncId, order.Version,
                "invalid-snapshot",
                "The signed floor snapshot is structurally invalid.");

        // Both hashes are committed at the same serialized context before any
        // branch-offline or trust result can be returned.
        var commandSha256 = ComputeCommandHash(command);
        // Covers the whole context and snapshot. From this point every return carries both hashes,
        // so NonAccepted also computes a result hash.
        var preStateSha256 = ComputePreStateHash(context, snapshot);
        // A disabled module is a rejection, not an online referral.
        if (!context.Policy.PosModuleEnabled)
            return Reject(commandSha256, preStateSha256, order, "pos-module-disabled",
                "The POS module is disabled by the signed business policy.");

        // Any non-null BranchId, even an empty one, sends the command online.
        if (context.BranchId is not null)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "branch-offline-unsupported",
                "Branch-scoped item cancellation requires online evaluation.");

        // Counted before stable-id validation, so a 32-line command with malformed ids still
        // returns RequiresOnline.
        if (command.Items.Length > MaximumCommandItems)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "item-count-online-required",
                "Large item cancellation batches require current cloud authority.");

        // An empty Items array is rejected here with the stable-id code.
        if (!IsCanonicalStableId(command.OrderStableSyncId) || command.Items.IsEmpty)
            return Reject(commandSha256, preStateSha256, order, "invalid-stable-id",
                "The command does not contain bounded stable identities.");

        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(commandSha256, preStateSha256, order,
                "order-aggregate-mismatch",
                "Command and floor snapshot identify different orders.");

        // Optimistic concurrency: the caller's expected version must equal the snapshot version
        // exactly.
        if (command.ExpectedOrderVersion != order.Version)
            return Reject(commandSha256, preStateSha256, order, "stale-order-version",
                "The expected order version does not match the signed floor.");

        // Accept increments the version with checked arithmetic, so the largest value is refused
        // here first.
        if (order.Version == long.MaxValue)
            return Reject(commandSha256, preStateSha256, order, "order-version-overflow",
                "The aggregate version cannot be advanced.");

        // The context currency was validated as three uppercase letters, so an order currency in
        // lowercase fails this ordinal comparison.
        if (!string.Equals(order.CurrencyCode, context.Policy.CurrencyCode,
                StringComparison.Ordinal))
            return Reject(commandSha256, preStateSha256, order,
                "order-currency-mismatch",
                "Order currency does not match the signed tenant currency.");

        // orderType comes back as one of three exact strings; it is used by the policy, delivery
        // and non-delivery checks below.
        if (!HasValidOrderType(order, out var orderType))
            return Reject(commandSha256, preStateSha256, order, "invalid-order-type",
                "Order type and table binding are invalid.");

        if (!IsOrderTypeAllowed(orderType, context.Policy))
            return Reject(commandSha256, preStateSha256, order, "order-type-disabled",
                "The signed business policy disables this order type.");

        // Terminal statuses are tested before the offline profile, so a "Paid" order is Rejected
        // rather than sent online.
        if (TerminalOrderStatuses.Contains(order.Status))
            return Reject(commandSha256, preStateSha256, order,
                "order-item-cancel-locked",
                "Items cannot be cancelled on a terminal order.");

        // Online unless the status is in the offline set, or it is "PartiallyPaid" and collected
        // payments are accepted. That "PartiallyPaid" case is what Evaluate's second pass exists
        // to reach.
        if (!OfflineOrderStatuses.Contains(order.Status)
            && (!snapshot.AcceptsCollectedPayments
                || !string.Equals(order.Status, "PartiallyPaid", StringComparison.Ordinal)))
            return RequiresOnline(commandSha256, preStateSha256, order,
                "unsupported-order-status",
                "This order state is outside the proven offline cancellation profile.");

        // A synthetic conversion marker is the only delivery state/flag shape
        // accepted offline; every actual workflow value is online.
        if (orderType == "Delivery"
            && !PosDeliveryWorkflowBypass.IsSyntheticMarker(
                orderType,
                order.DeliveryStatus,
                order.IsDeliveryWorkflowBypassed,
                order.IsActuallyDelivered)
            && (order.IsDeliveryWorkflowBypassed
                || order.IsActuallyDelivered
                || (order.DeliveryStatus is not null
                    && LockedDeliveryStatuses.Contains(order.DeliveryStatus))))
            return RequiresOnline(commandSha256, preStateSha256, order,
                "delivery-workflow-online-required",
                "The delivery workflow requires current cloud authority.");

        // Delivery state on a DineIn or TakeAway order is a malformed snapshot and is rejected,
        // not sent online.
        if (orderType != "Delivery" && order.DeliveryStatus is not null)
            return Reject(commandSha256, preStateSha256, order, "invalid-snapshot",
                "A non-delivery order cannot carry delivery state.");

        // A verified zero-net ledger is treated as no ledger. A live collected
        // ledger is accepted only when collected payments are allowed; any other
        // ledger row remains an explicit outage rather than a fabricated row.
        var hasZeroOrNullNetLedger = snapshot.HasVerifiedZeroNetPaymentLedger
            && order.HasPaymentHistory
            && order.AmountPaid == 0m
            && order.AmountDue == order.FinalAmount
            && order.ChangeAmount == 0m;
        // True only on a live ledger with money paid. Because hasZeroOrNullNetLedger requires
        // HasPaymentHistory, an order without history leaves both flags false.
        var hasCollectedLedger = snapshot.AcceptsCollectedPayments
            && order.HasPaymentHistory
            && !hasZeroOrNullNetLedger
            && order.AmountPaid > 0m;
        // History that is neither verified zero-net nor live-collected goes online. For example,
        // history with AmountPaid 0 but AmountDue different from FinalAmount.
        if (order.HasPaymentHistory && !hasZeroOrNullNetLedger && !hasCollectedLedger)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "payment-history-online-required",
                "Payment ledger history requires current cloud authority.");

        // Refund history is tolerated only when the ledger is verified zero-net.
        if (order.HasRefundHistory && !hasZeroOrNullNetLedger)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "refund-history-online-required",
                "Refund ledger history requires current cloud authority.");

        // A platform-paid prepaid order may leave through one full cancel by
        // naming every billable line with its exact positive remainder. Any
        // other prepaid movement remains an outage.
        if (order.IsPrePaid)
        {
            // The prepaid gate runs before the discount, campaign and commission gates.
            if (!IsPlatformPrepaidWholeCancel(snapshot, order, command))
                return RequiresOnline(commandSha256, preStateSha256, order,
                    PrepaidOrderOnlineRequiredCode,
                    "Prepaid orders require current cloud authority.");

            // The paid amount is cleared so that the zero-ledger financial check below can pass.
            // Only this local copy changes; Accept reads snapshot.Order again.
            order = order with
            {
                AmountPaid = 0m,
                AmountDue = order.FinalAmount,
            };
        }

        // A discounted or campaign order without collected payments may be
        // cancelled offline only when every live line is cancelled and its
        // totals are consistent; otherwise its repricing stays online.
        var disclosesBypassRepair = snapshot.HasDiscountHistory
            && order.DiscountAmount != 0m
            || order.HasCampaignHistory;
        // disclosesBypassRepair is (discount history with a nonzero discount) or campaign history,
        // because && binds tighter than ||. The repair also requires nothing paid, a full cancel
        // of every positive line, and consistent discounted totals.
        var repairsBypassFacet = disclosesBypassRepair
            && !hasCollectedLedger
            && order.AmountPaid == 0m
            && CancelsEveryLiveLine(order, command)
            && HasValidDiscountedZeroLedgerFinancialSnapshot(order);
        // Without the repair, a nonzero discount with discount history goes online. A recorded
        // discount of zero does not trigger this.
        if (!repairsBypassFacet && snapshot.HasDiscountHistory && order.DiscountAmount != 0m)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "discount-history-online-required",
                "Discount repricing requires current cloud authority.");

        // Campaign history goes online unless the repair applies, whatever the discount amount.
        if (!repairsBypassFacet && order.HasCampaignHistory)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "campaign-history-online-required",
                "Campaign repricing requires current cloud authority.");

        // Commission history always goes online; no repair path exists for it.
        if (snapshot.HasCommissionHistory)
            return RequiresOnline(commandSha256, preStateSha256, order,
                "commission-history-online-required",
                "Commission repricing requires current cloud authority.");

        // Exactly one validator is chosen: the collected one on a live ledger, else the discounted
        // one on the repair path, else the zero-ledger one.
        var financialSnapshotFits = hasCollectedLedger
            ? HasValidCollectedFinancialSnapshot(order)
            : repairsBypassFacet
                ? HasValidDiscountedZeroLedgerFinancialSnapshot(order)
                : HasValidZeroLedgerFinancialSnapshot(context, order);

        if (!financialSnapshotFits)
            return Reject(commandSha256, preStateSha256, order, "invalid-snapshot",
                "The signed order totals are internally inconsistent.");

        // Cannot throw on duplicate keys, because the snapshot shape check required unique item
        // ids.
        var itemsById = order.Items.ToDictionary(
            item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var requestedIds = new HashSet<string>(StringComparer.Ordinal);
        // Collects matched line–item pairs in command order for the menu check and for Accept.
        var planned = ImmutableArray.CreateBuilder<PlannedCancellation>(command.Items.Length);

        foreach (var line in command.Items)
        {
            // ValidateLine adds each id to requestedIds, so a repeated id in a later line is
            // caught as duplicate-item.
            var lineRejection = ValidateLine(line, requestedIds);
            if (lineRejection is not null)
                return Reject(commandSha256, preStateSha256, order,
                    lineRejection.Value.Code, lineRejection.Value.Message);

            // Ids are matched ordinally; only items in the signed snapshot can be cancelled.
            if (!itemsById.TryGetValue(line.OrderItemStableSyncId, out var item))
                return Reject(commandSha256, preStateSha256, order, "item-not-found",
                    "A requested order item is not present in the signed floor.");

            // Equal quantities cancel the whole line. An already-cancelled item has quantity 0, so
            // any positive request is rejected here.
            if (line.CancelledQuantity > item.Quantity)
                return Reject(commandSha256, preStateSha256, order,
                    "quantity-exceeds-remaining",
                    "Cancellation quantity exceeds the remaining item quantity.");

            // An item-level complimentary line carries its own financial state that
            // no partial-cancel arithmetic recovers, so a partial cancel must refuse.
            if (item.Complimentary is not null
                && line.CancelledQuantity != item.Quantity)
            {
                return Reject(
                    commandSha256,
                    preStateSha256,
                    order,
                    "order-item-complimentary-partial-cancel",
                    "İkram edilmiş ürün kısmen iptal edilemez; ürünün tamamını "
                    + "iptal edin ya da önce ikramı geri alın.");
            }

            // Paid quantity remains the floor. Only the unpaid units of a partly
            // paid, non-menu, non-complimentary line may be cancelled under the
            // collected floor; everything else requires online authority.
            if (item.QuantityPaid > 0m && !hasZeroOrNullNetLedger)
            {
                // Without the floor, on a non-collected ledger, without snapshot consent, or on a
                // menu or complimentary line, a paid line always goes online.
                if (!holdsCollectedFloor
                    || !hasCollectedLedger
                    || !snapshot.AcceptsUnpaidUnitsOfPaidLine
                    || item.MenuStableSyncId is not null
                    || item.Complimentary is not null)
                {
                    return RequiresOnline(
                        commandSha256,
                        preStateSha256,
                        order,
                        PaidQuantityOnlineRequiredCode,
                        "Paid item quantities require current cloud authority.");
                }

                // Example: Quantity 5 and QuantityPaid 2 leave 3 unpaid. A request for 4 is
                // rejected with "paid=2;unpaid=3;requested=4".
                var unpaidQuantity = item.Quantity - item.QuantityPaid;
                if (line.CancelledQuantity > unpaidQuantity)
                {
                    return Reject(
                        commandSha256,
                        preStateSha256,
                        order,
                        PaidQuantityFloorRejectionCode,
                        FormattableString.Invariant(
                            $"paid={item.QuantityPaid:0.###};unpaid={unpaidQuantity:0.###};requested={line.CancelledQuantity:0.###}: only the unpaid units of a partly paid line can be cancelled."));
                }
            }

            // Checked after the quantity and paid checks, so a paid line that also fails this
            // lifecycle test reports the paid code instead.
            if (item.Status is not ("Pending" or "Preparing")
                || item.PreparationStatus is not ("Pending" or "ReadyForDelivery" or "Delivered"))
                return RequiresOnline(commandSha256, preStateSha256, order,
                    "item-lifecycle-online-required",
                    "The item preparation lifecycle is not locally executable.");

            // Reached only when every check for this line has passed.
            planned.Add(new PlannedCancellation(line, item));
        }

        var plannedItems = planned.ToImmutable();
        // Runs after all lines are validated, because it needs the full plan to see which menu
        // siblings are cancelled.
        if (!CancelsWholeMenus(order, plannedItems))
            return Reject(commandSha256, preStateSha256, order,
                "menu-item-partial-cancel",
                "A menu is cancelled whole: its header and every live component.");

        // The collected flag passed on is the ledger classification, not the snapshot flag;
        // holdsCollectedFloor turns on the below-collected gate.
        return Accept(
            context,
            commandSha256,
            preStateSha256,
            snapshot,
            plannedItems,
            hasCollectedLedger,
            holdsCollectedFloor);
    }

    /// <summary>
    /// Returns null when the line is acceptable, or the first failing code and message; the check
    /// order decides which code appears.
    /// </summary>
    private static (string Code, string Message)? ValidateLine(
        PosOrderItemCancelLineCommand line,
        HashSet<string> seenItemIds)
    {
        // A null line gets the same code as a malformed id.
        if (line is null || !IsCanonicalStableId(line.OrderItemStableSyncId))
            return ("invalid-stable-id", "Every cancelled line needs a stable UUID-D identity.");

        // HashSet.Add returns false on a repeat, which detects duplicates across the whole
        // command.
        if (!seenItemIds.Add(line.OrderItemStableSyncId))
            return ("duplicate-item", "The command repeats an order item identity.");

        // Must be positive, at most 999999, with a stored scale of at most three. 1.2340m fails
        // because its scale is 4, even though its value has three decimals.
        if (line.CancelledQuantity <= 0m || line.CancelledQuantity > MaximumQuantity
            || !HasPersistableQuantityScale(line.CancelledQuantity))
            return ("invalid-quantity",
                "Cancellation quantity must be positive and bounded.");

        // Reasons are mandatory; notes are optional.
        if (!HasValidReason(line.Reason))
            return ("invalid-reason",
                "Cancellation reason must be canonical, printable, and bounded.");

        if (!HasValidNotes(line.Notes))
            return ("invalid-notes",
                "Cancellation notes must be canonical and bounded.");

        return null;
    }

    /// <summary>
    /// Walks the snapshot's items, not the command's lines, so results follow the order's item
    /// sequence. It returns Rejected if the new totals fall out of range or below the collected
    /// payments.
    /// </summary>
    private static PosOrderItemCancelResult Accept(
        PosKernelExecutionContext context,
        string commandSha256,
        string preStateSha256,
        PosOrderItemCancelSnapshot snapshot,
        ImmutableArray<PlannedCancellation> planned,
        bool collected = false,
        bool holdsCollectedFloor = false)
    {
        var order = snapshot.Order;
        // Keys are unique, because ValidateLine rejected any repeated id.
        var byId = planned.ToDictionary(plan => plan.Line.OrderItemStableSyncId, StringComparer.Ordinal);
        var cancelledLines = ImmutableArray.CreateBuilder<PosOrderItemCancelledLineResult>();
        var stockRestoreIntents = ImmutableArray.CreateBuilder<PosInventoryRestoreIntent>();
        var auditIntents = ImmutableArray.CreateBuilder<PosOrderItemCancellationAuditIntent>();
        var kitchenCancellationIntents = ImmutableArray.CreateBuilder<PosKitchenCancellationIntent>();
        // Presized to the item count, because every item, changed or not, is copied into the new
        // order.
        var updatedItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length);

        try
        {
            // Items not named in the plan are copied unchanged.
            foreach (var item in order.Items)
            {
                if (!byId.TryGetValue(item.OrderItemStableSyncId, out var plan))
                {
                    updatedItems.Add(item);
                    continue;
                }

                // Never negative, because EvaluateCore rejected quantities above item.Quantity.
                var remainingQuantity = item.Quantity - plan.Line.CancelledQuantity;
                // Prices are scaled proportionally and rounded. Example: TotalPrice 10.00,
                // Quantity 3, cancel 1 gives RoundMoney(10 × 2 / 3) = 6.67. A fully cancelled line
                // is forced to 0 so no rounding remainder survives.
                var totalPrice = remainingQuantity == 0m
                    ? 0m
                    : RoundMoney(item.TotalPrice * remainingQuantity / item.Quantity);

                // Collected floor: on a live ledger order the paid share of a line
                // survives the cancel — QuantityPaid keeps its value and a line left
                // with only paid units becomes Paid. Ledger-free orders keep the
                // (cancelled, 0) result shape.
                var lineStaysPaid = collected && item.QuantityPaid > 0m;
                // Example on a collected ledger: Quantity 5, QuantityPaid 2, cancel 3 leaves 2,
                // equal to the paid units, so the line becomes "Paid". Cancelling only 1 keeps the
                // item's own status.
                var unitsRemaining = remainingQuantity == 0m
                    ? "Cancelled"
                    : lineStaysPaid && remainingQuantity == item.QuantityPaid
                        ? "Paid"
                        : item.Status;

                // Without a collected ledger, QuantityPaid is reset to 0 on every cancelled line.
                updatedItems.Add(item with
                {
                    Quantity = remainingQuantity,
                    QuantityPaid = lineStaysPaid ? item.QuantityPaid : 0m,
                    TotalPrice = totalPrice,
                    Status = unitsRemaining,
                });

                // One result line per cancelled item, carrying the new remainder, price and
                // status.
                cancelledLines.Add(new PosOrderItemCancelledLineResult(
                    item.OrderItemStableSyncId,
                    plan.Line.CancelledQuantity,
                    remainingQuantity,
                    totalPrice,
                    unitsRemaining,
                    plan.Line.Reason,
                    plan.Line.Notes));

                // Audit is committed for every cancelled unit, including zero-price gifts.
                auditIntents.Add(new PosOrderItemCancellationAuditIntent(
                    order.OrderStableSyncId,
                    item.OrderItemStableSyncId,
                    plan.Line.CancelledQuantity,
                    plan.Line.Reason,
                    plan.Line.Notes,
                    context.UserId,
                    context.CreatedAtUtc));

                // A kitchen intent is emitted only when the kitchen module is enabled, the
                // preparation workflow is not bypassed, and PosHeldLineRule.IsFired reports the
                // line as fired.
                if (context.Policy.KitchenModuleEnabled
                    && !item.IsPreparationWorkflowBypassed
                    && PosHeldLineRule.IsFired(item))
                {
                    kitchenCancellationIntents.Add(new PosKitchenCancellationIntent(
                        order.OrderStableSyncId,
                        item.OrderItemStableSyncId,
                        plan.Line.CancelledQuantity,
                        plan.Line.Reason));
                }
            }

            // The subtotal is the rounded sum of all updated line prices, including unchanged
            // lines. Overflow in the sum lands in the catch below.
            var updatedItemsImmutable = updatedItems.ToImmutable();
            var updatedSubtotal = RoundMoney(updatedItemsImmutable.Sum(item => item.TotalPrice));
            // Tax and final amount are recomputed from the lines with the policy's default rate
            // and tax-inclusion flag. Any prior discount is not reapplied.
            var updatedTax = PosOrderTaxCalculator.Calculate(
                updatedSubtotal,
                PosOrderTaxCalculator.Lines(updatedItemsImmutable),
                context.Policy.DefaultTaxPercentage,
                context.Policy.TaxIncludedInPrices);
            // The subtotal and final amount must stay within 0 to MaximumPersistedMoney.
            if (!IsMoneyInRange(updatedSubtotal) || !IsMoneyInRange(updatedTax.FinalAmount))
                return Reject(
                    commandSha256,
                    preStateSha256,
                    order,
                    "order-total-out-of-range",
                    "The resulting order total exceeds the persisted money range.");

            // Below-collected gate: only the collected-floor evaluation reaches
            // here with collected payments, and the new total may not fall below
            // what has already been paid.
            if (holdsCollectedFloor && collected && updatedTax.FinalAmount < order.AmountPaid)
                return Reject(
                    commandSha256,
                    preStateSha256,
                    order,
                    BelowCollectedPaymentRejectionCode,
                    "The cancel would bring the order total below the collected payments.");

            // Example on a collected ledger: a new FinalAmount 70 with AmountPaid 40 gives due 30
            // and change 0. Change is positive only when the total falls below what was paid,
            // which the gate above refuses only under the collected floor.
            var updatedPaid = collected ? order.AmountPaid : 0m;
            var updatedDue = collected
                ? Math.Max(0m, RoundMoney(updatedTax.FinalAmount - updatedPaid))
                : updatedTax.FinalAmount;
            var updatedChange = collected
                ? Math.Max(0m, RoundMoney(updatedPaid - updatedTax.FinalAmount))
                : 0m;
            // Counts lines cancelled earlier as well: the order is fully cancelled only when every
            // quantity is zero.
            var fullyCancelled = updatedItemsImmutable.All(item => item.Quantity == 0m);
            // A settled partial cancel completes the order only when it is
            // operationally complete; otherwise it becomes Paid.
            var recoversCompletion = collected
                && !fullyCancelled
                && updatedDue == 0m
                && updatedChange == 0m
                && PosOrderOperationalStateKernel.IsOperationallyComplete(
                    order with { Items = updatedItemsImmutable });
            // Collected ledger: a full cancel or an unsettled balance keeps the status; a settled
            // partial cancel becomes "Completed" or "Paid". Ledger-free: a full cancel becomes
            // "Cancelled", anything else keeps the status.
            var updatedStatus = collected
                ? fullyCancelled || updatedDue > 0m
                    ? order.Status
                    : recoversCompletion ? "Completed" : "Paid"
                : fullyCancelled ? "Cancelled" : order.Status;
            // The version advances by one with overflow checking. The discount is always zeroed,
            // and a Delivery order that becomes "Cancelled" also gets DeliveryStatus "Cancelled".
            var updatedOrder = order with
            {
                Version = checked(order.Version + 1),
                Status = updatedStatus,
                DeliveryStatus = order.OrderType == "Delivery" && updatedStatus == "Cancelled"
                    ? "Cancelled"
                    : order.DeliveryStatus,
                TotalAmount = updatedSubtotal,
                DiscountAmount = 0m,
                TaxAmount = updatedTax.TaxAmount,
                FinalAmount = updatedTax.FinalAmount,
                AmountPaid = updatedPaid,
                AmountDue = updatedDue,
                ChangeAmount = updatedChange,
                Items = updatedItemsImmutable,
            };

            // A table release is emitted only for DineIn orders that end "Cancelled" or
            // "Completed".
            var tableReleaseIntents = ImmutableArray<PosTableReleaseIntent>.Empty;
            if (order.OrderType == "DineIn"
                && updatedStatus is "Cancelled" or "Completed")
            {
                // The null-forgiving operator holds because HasValidOrderType requires a table for
                // every DineIn order.
                tableReleaseIntents = ImmutableArray.Create(
                    new PosTableReleaseIntent(order.TableStableSyncId!, order.OrderStableSyncId));
            }

            var cancelledLinesImmutable = cancelledLines.ToImmutable();
            var stockIntentsImmutable = stockRestoreIntents.ToImmutable();
            var auditIntentsImmutable = auditIntents.ToImmutable();
            var kitchenIntentsImmutable = kitchenCancellationIntents.ToImmutable();
            // The result hash chains the command and pre-state hashes with the new order and every
            // intent array. The rejection code is null for accepted results.
            var resultHash = ComputeResultHash(
                commandSha256,
                preStateSha256,
                PosOrderItemCancelDisposition.Accepted,
                null,
                updatedOrder,
                cancelledLinesImmutable,
                stockIntentsImmutable,
                auditIntentsImmutable,
                kitchenIntentsImmutable,
                tableReleaseIntents);

            // Previous and new versions are both returned, so a caller can persist the result as a
            // compare-and-swap from order.Version.
            return new PosOrderItemCancelResult(
                PosOrderItemCancelDisposition.Accepted,
                null,
                null,
                commandSha256,
                preStateSha256,
                resultHash,
                order.OrderStableSyncId,
                order.Version,
                updatedOrder.Version,
                updatedOrder.TotalAmount,
                updatedOrder.DiscountAmount,
                updatedOrder.TaxAmount,
                updatedOrder.FinalAmount,
                updatedOrder.AmountPaid,
                updatedOrder.AmountDue,
                updatedOrder.ChangeAmount,
                updatedStatus,
                cancelledLinesImmutable,
                stockIntentsImmutable,
                auditIntentsImmutable,
                kitchenIntentsImmutable,
                tableReleaseIntents,
                updatedOrder);
        }
        catch (OverflowException)
        {
            // Every persisted quantity/total/stock value is bounded before arithmetic; this catch
            // keeps a changed invariant from escaping as an exception.
            return Reject(
                commandSha256,
                preStateSha256,
                order,
                "order-total-out-of-range",
                "The resulting order or stock total exceeds its persisted range.");
        }
    }

    /// <summary>
    /// Sends the command online, echoing the order's id and version; it always receives both
    /// hashes.
    /// </summary>
    private static PosOrderItemCancelResult RequiresOnline(
        string commandSha256,
        string preStateSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        NonAccepted(PosOrderItemCancelDisposition.RequiresOnline,
            commandSha256,
            preStateSha256,
            order.OrderStableSyncId,
            order.Version,
            code,
            message);

    /// <summary>
    /// Used once hashes exist and the order is known; it takes the id and version from the order.
    /// </summary>
    private static PosOrderItemCancelResult Reject(
        string? commandSha256,
        string? preStateSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        NonAccepted(PosOrderItemCancelDisposition.Rejected,
            commandSha256,
            preStateSha256,
            order.OrderStableSyncId,
            order.Version,
            code,
            message);

    private static PosOrderItemCancelResult Reject(
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message) =>
        NonAccepted(PosOrderItemCancelDisposition.Rejected,
            commandSha256,
            preStateSha256,
            orderStableSyncId,
            previousVersion,
            code,
            message);

    /// <summary>
    /// Every non-accepted result has zero amounts, a null status, empty intents, no resulting
    /// order, and the same value for previous and new version.
    /// </summary>
    private static PosOrderItemCancelResult NonAccepted(
        PosOrderItemCancelDisposition disposition,
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message)
    {
        var stockRestoreIntents = ImmutableArray<PosInventoryRestoreIntent>.Empty;
        var auditIntents = ImmutableArray<PosOrderItemCancellationAuditIntent>.Empty;
        var kitchenCancellationIntents = ImmutableArray<PosKitchenCancellationIntent>.Empty;
        var tableReleaseIntents = ImmutableArray<PosTableReleaseIntent>.Empty;
        // Only the code enters the result hash, not the message, so rewording a message leaves
        // hashes unchanged. No result hash is produced when either input hash is absent.
        string? resultSha256 = commandSha256 is null || preStateSha256 is null
            ? null
            : ComputeResultHash(
                commandSha256,
                preStateSha256,
                disposition,
                code,
                null,
                ImmutableArray<PosOrderItemCancelledLineResult>.Empty,
                stockRestoreIntents,
                auditIntents,
                kitchenCancellationIntents,
                tableReleaseIntents);

        return new PosOrderItemCancelResult(
            disposition,
            code,
            message,
            commandSha256,
            preStateSha256,
            resultSha256,
            orderStableSyncId,
            previousVersion,
            previousVersion,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            0m,
            null,
            ImmutableArray<PosOrderItemCancelledLineResult>.Empty,
            stockRestoreIntents,
            auditIntents,
            kitchenCancellationIntents,
            tableReleaseIntents,
            null);
    }

    /// <summary>
    /// A platform-prepaid order without ledger history may be cancelled only as a
    /// full-order cancellation naming every billable line with its exact quantity.
    /// </summary>
    private static bool IsPlatformPrepaidWholeCancel(
        PosOrderItemCancelSnapshot snapshot,
        PosOpenOrderSnapshot order,
        PosOrderItemCancelCommand command)
    {
        // Exactly two payment shapes qualify, both with zero change: fully paid (for example paid
        // 50, final 50, due 0) or nothing paid (paid 0, due equal to final). Paid 20 with due 30
        // fails.
        if (!snapshot.AcceptsPlatformPrepaidCancel
            || !order.IsPrePaid
            || order.HasPaymentHistory
            || order.HasRefundHistory
            || !command.IsFullOrderCancellation
            || order.ChangeAmount != 0m
            || (!(order.AmountPaid == order.FinalAmount && order.AmountDue == 0m)
                && !(order.AmountPaid == 0m
                    && order.AmountDue == order.FinalAmount)))
            return false;

        // Zero-quantity lines, already cancelled, are not billable and need not be named.
        var billableItems = order.Items
            .Where(item => item is not null && item.Quantity > 0m)
            .ToArray();
        // The command must name as many lines as there are billable items. Together with the
        // duplicate check and the All below, this means exactly the billable set.
        if (billableItems.Length == 0 || command.Items.Length != billableItems.Length)
            return false;

        var requested = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var line in command.Items)
        {
            // This runs before ValidateLine, so a null line or a repeated id here ends in the
            // prepaid online code, not a line rejection.
            if (line?.OrderItemStableSyncId is null
                || !requested.TryAdd(
                    line.OrderItemStableSyncId,
                    line.CancelledQuantity))
                return false;
        }

        // Each billable item must be cancelled with exactly its full quantity; any partial amount
        // fails.
        return billableItems.All(item =>
            requested.TryGetValue(item.OrderItemStableSyncId, out var quantity)
            && quantity == item.Quantity);
    }

    /// <summary>
    /// Rejects nulls and default ImmutableArrays, which would throw when later enumerated.
    /// </summary>
    private static bool HasValidStructuralInput(
        PosKernelExecutionContext context,
        PosOrderItemCancelCommand command,
        PosOrderItemCancelSnapshot snapshot) =>
        context is not null &&
        context.Policy is not null &&
        command is not null &&
        snapshot is not null &&
        snapshot.Order is not null &&
        !command.Items.IsDefault &&
        !snapshot.Order.Items.IsDefault &&
        !snapshot.StockReversalProofs.IsDefault;

    /// <summary>
    /// BusinessId must be positive and CreatedAtUtc must have a zero offset. The tax rate must be
    /// 0–100, the six identities non-blank and at most 256 characters, and OperationId a canonical
    /// GUID.
    /// </summary>
    private static bool HasValidExecutionContext(PosKernelExecutionContext context)
    {
        // For a null BranchId, the lifted comparison `context.BranchId?.Length >
        // MaximumIdentityLength` is false, so an absent branch passes.
        if (context.BusinessId <= 0 ||
            context.CreatedAtUtc.Offset != TimeSpan.Zero ||
            context.Policy.DefaultTaxPercentage is < 0m or > 100m ||
            new[]
            {
                context.NodeId,
                context.DeviceId,
                context.UserId,
                context.SnapshotVersion,
                context.OperationId,
                context.IdempotencyKey,
            }.Any(value =>
                string.IsNullOrWhiteSpace(value)
                || value.Length > MaximumIdentityLength)
            || context.BranchId?.Length > MaximumIdentityLength
            || !IsCanonicalStableId(context.OperationId))
            return false;

        // Three ASCII uppercase letters; a null currency fails the property pattern.
        var currency = context.Policy.CurrencyCode;
        return currency is { Length: 3 } && currency.All(character => character is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// Enforces the invariants that the financial checks and Accept assume: unique item ids,
    /// bounded quantities and money, and well-formed stock proofs.
    /// </summary>
    private static bool HasValidSnapshotShape(PosOrderItemCancelSnapshot snapshot)
    {
        var order = snapshot.Order;
        // Only the order currency's length is checked here; its value is compared with the policy
        // later.
        if (!IsLowercaseSha256(snapshot.SnapshotHash)
            || !IsLowercaseSha256(order.SnapshotHash)
            || !IsCanonicalStableId(order.OrderStableSyncId)
            || !IsOptionalCanonicalStableId(order.TableStableSyncId)
            || order.Version < 0
            || string.IsNullOrWhiteSpace(order.Status)
            || order.CurrencyCode?.Length != 3
            || order.Items.Any(item => item is null)
            || snapshot.StockReversalProofs.Any(proof => proof is null))
            return false;

        // Item ids must be unique; this is what makes the later dictionary building safe.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in order.Items)
        {
            // Paid units may not exceed quantity. A zero-quantity item must be "Cancelled" with a
            // zero price, which Accept also produces for a fully cancelled line.
            if (!IsCanonicalStableId(item.OrderItemStableSyncId)
                || !itemIds.Add(item.OrderItemStableSyncId)
                || item.Quantity is < 0m or > 999999m
                || !HasPersistableQuantityScale(item.Quantity)
                || item.QuantityPaid is < 0m
                || item.QuantityPaid > item.Quantity
                || !HasPersistableQuantityScale(item.QuantityPaid)
                || !IsMoneyInRange(item.TotalPrice)
                || item.SelectedOptions.IsDefault
                || item.SelectedOptions.Any(option => option is null)
                || (item.Quantity == 0m
                    && (item.TotalPrice != 0m
                        || !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal))))
                return false;
        }

        // Applies the same 0-to-maximum rule to all seven order money fields.
        if (!AreValidMoneyFields(order))
            return false;

        // Each order line may have at most one stock proof, and every component needs a target,
        // optional stock-unit ids and a quantity in (0, 999999].
        var proofLineIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var proof in snapshot.StockReversalProofs)
        {
            if (!IsCanonicalStableId(proof.OrderItemStableSyncId)
                || !proofLineIds.Add(proof.OrderItemStableSyncId)
                || string.IsNullOrWhiteSpace(proof.Kind)
                || proof.Components.IsDefault
                || proof.Components.Any(component =>
                    component is null
                    || string.IsNullOrWhiteSpace(component.TargetKind)
                    || !IsCanonicalStableId(component.TargetStableSyncId)
                    || !IsOptionalCanonicalStableId(component.StockUnitStableSyncId)
                    || component.QuantityPerSoldUnit is <= 0m or > MaximumQuantity))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Fails on any negative value or any value above MaximumPersistedMoney.
    /// </summary>
    private static bool AreValidMoneyFields(PosOpenOrderSnapshot order) =>
        IsMoneyInRange(order.TotalAmount) &&
        IsMoneyInRange(order.DiscountAmount) &&
        IsMoneyInRange(order.TaxAmount) &&
        IsMoneyInRange(order.FinalAmount) &&
        IsMoneyInRange(order.AmountPaid) &&
        IsMoneyInRange(order.AmountDue) &&
        IsMoneyInRange(order.ChangeAmount);

    /// <summary>
    /// Validates an order with no ledger and no discount. Line prices must sum to TotalAmount,
    /// nothing may be paid or given as change, tax must be consistent, and due must equal final.
    /// </summary>
    private static bool HasValidZeroLedgerFinancialSnapshot(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order)
    {
        decimal subtotal;
        try
        {
            // Overflow in the sum is turned into false rather than an exception.
            subtotal = RoundMoney(order.Items.Sum(item => item.TotalPrice));
        }
        catch (OverflowException)
        {
            return false;
        }

        if (subtotal != RoundMoney(order.TotalAmount)
            || order.DiscountAmount != 0m
            || order.AmountPaid != 0m
            || order.ChangeAmount != 0m
            || !PosOrderTaxCalculator.HasValidLineRates(order.Items)
            || !PosOrderTaxCalculator.HasConsistentStoredTotals(order)
            || RoundMoney(order.AmountDue) != RoundMoney(order.FinalAmount))
            return false;

        return true;
    }

    /// <summary>
    /// True when the command cancels every positive line with exactly its
    /// remaining quantity.
    /// </summary>
    private static bool CancelsEveryLiveLine(
        PosOpenOrderSnapshot order,
        PosOrderItemCancelCommand command)
    {
        // Only positive-quantity lines count as live; lines cancelled earlier are ignored.
        var positiveIds = order.Items
            .Where(item => item.Quantity > 0m)
            .Select(item => item.OrderItemStableSyncId)
            .ToArray();
        // An order with no live lines cannot qualify.
        if (positiveIds.Length == 0
            || command.Items.Length != positiveIds.Length)
            return false;

        // Runs before ValidateLine, so a duplicate id makes this false and leads to the discount
        // or campaign online code rather than duplicate-item.
        var requested = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var line in command.Items)
        {
            if (line is null
                || line.OrderItemStableSyncId is null
                || !requested.TryAdd(
                    line.OrderItemStableSyncId,
                    line.CancelledQuantity))
                return false;
        }

        // Each live line must be requested with exactly its quantity.
        return positiveIds.All(id =>
            requested.TryGetValue(id, out var quantity)
            && quantity == order.Items.First(item =>
                item.OrderItemStableSyncId == id).Quantity);
    }

    /// <summary>
    /// A discounted zero-ledger order has consistent line totals, a discount no
    /// larger than the subtotal, no payment, no change, and a due amount equal to
    /// the final amount.
    /// </summary>
    private static bool HasValidDiscountedZeroLedgerFinancialSnapshot(
        PosOpenOrderSnapshot order)
    {
        decimal subtotal;
        try
        {
            // Overflow in the sum is turned into false rather than an exception.
            subtotal = RoundMoney(order.Items.Sum(item => item.TotalPrice));
        }
        catch (OverflowException)
        {
            return false;
        }

        // The discount lies between 0 and TotalAmount, and totals either pass the tax calculator
        // or satisfy final = total − discount. Example: total 100, discount 10, final 90, due 90.
        return subtotal == RoundMoney(order.TotalAmount)
            && order.DiscountAmount >= 0m
            && order.DiscountAmount <= order.TotalAmount
            && order.AmountPaid == 0m
            && order.ChangeAmount == 0m
            && PosOrderTaxCalculator.HasValidLineRates(order.Items)
            && (PosOrderTaxCalculator.HasConsistentStoredTotals(order)
                || RoundMoney(order.FinalAmount)
                    == RoundMoney(order.TotalAmount - order.DiscountAmount))
            && RoundMoney(order.AmountDue) == RoundMoney(order.FinalAmount);
    }

    /// <summary>
    /// Example of a passing order: lines summing to 100, final 100, paid 40, due 60. Paid 100
    /// fails, because AmountPaid must stay strictly below FinalAmount.
    /// </summary>
    private static bool HasValidCollectedFinancialSnapshot(
        PosOpenOrderSnapshot order)
    {
        // A live collected order carries consistent line totals, no discount,
        // no change, and an amount paid that is positive and below the total.
        decimal subtotal;
        try
        {
            subtotal = RoundMoney(order.Items.Sum(item => item.TotalPrice));
        }
        catch (OverflowException)
        {
            return false;
        }

        return subtotal == RoundMoney(order.TotalAmount)
            && order.DiscountAmount == 0m
            && order.ChangeAmount == 0m
            && order.AmountPaid > 0m
            && order.AmountPaid < order.FinalAmount
            && PosOrderTaxCalculator.HasValidLineRates(order.Items)
            && PosOrderTaxCalculator.HasConsistentStoredTotals(order)
            && RoundMoney(order.AmountDue) == RoundMoney(order.FinalAmount - order.AmountPaid);
    }

    /// <summary>
    /// The switch is case-sensitive, so "dinein" maps to empty and fails. DineIn requires a table;
    /// TakeAway and Delivery must not have one.
    /// </summary>
    private static bool HasValidOrderType(PosOpenOrderSnapshot order, out string orderType)
    {
        orderType = order.OrderType switch
        {
            "DineIn" => "DineIn",
            "TakeAway" => "TakeAway",
            "Delivery" => "Delivery",
            _ => string.Empty,
        };

        if (orderType.Length == 0) return false;
        return orderType == "DineIn"
            ? order.TableStableSyncId is not null
            : order.TableStableSyncId is null;
    }

    /// <summary>
    /// Maps each order type to its policy flag; any unknown type is disallowed.
    /// </summary>
    private static bool IsOrderTypeAllowed(string orderType, PosKernelBusinessPolicy policy) =>
        orderType switch
        {
            "DineIn" => policy.AllowDineIn,
            "TakeAway" => policy.AllowTakeAway,
            "Delivery" => policy.AllowDelivery,
            _ => false,
        };

    /// <summary>
    /// Returns false if any planned menu line leaves a live line of the same menu id and instance
    /// that the plan does not cancel in full. Commands without menu lines always pass.
    /// </summary>
    private static bool CancelsWholeMenus(
        PosOpenOrderSnapshot order,
        ImmutableArray<PlannedCancellation> planned)
    {
        // Keyed by item id; the command's ids are unique after ValidateLine.
        var planByItemId = planned.ToDictionary(
            plan => plan.Item.OrderItemStableSyncId,
            plan => plan.Line.CancelledQuantity,
            StringComparer.Ordinal);

        foreach (var menuLine in planned.Select(plan => plan.Item).Where(item => item.MenuStableSyncId is not null))
        {
            // The menu line itself also matches this test, so a partial cancel of a header or
            // component counts as a live sibling. Example: cancelling a header and one of two
            // components leaves the second live, and the command is rejected.
            var siblingLive = order.Items.Any(item =>
                string.Equals(item.MenuStableSyncId, menuLine.MenuStableSyncId, StringComparison.Ordinal)
                && item.MenuInstance == menuLine.MenuInstance
                && item.Quantity > 0m
                && !string.Equals(item.Status, "Cancelled", StringComparison.Ordinal)
                && !(planByItemId.TryGetValue(item.OrderItemStableSyncId, out var cancelled) && cancelled == item.Quantity));

            if (siblingLive) return false;
        }

        return true;
    }

    /// <summary>
    /// Requires 1–200 characters that are not all whitespace, with no leading or trailing
    /// whitespace and no control characters, in Unicode NFC form.
    /// </summary>
    private static bool HasValidReason(string? value) =>
        value is { Length: > 0 and <= MaximumReasonLength }
        && !string.IsNullOrWhiteSpace(value)
        && string.Equals(value, value.Trim(), StringComparison.Ordinal)
        && value.IsNormalized(NormalizationForm.FormC)
        && !value.Any(char.IsControl);

    /// <summary>
    /// `||` binds looser than `&amp;&amp;`, so a null note passes outright. A non-null note may be
    /// empty but must be NFC, at most 500 characters, and free of control characters other than
    /// tab, newline and carriage return.
    /// </summary>
    private static bool HasValidNotes(string? value) =>
        value is null
        || value.Length <= MaximumNotesLength
        && value.IsNormalized(NormalizationForm.FormC)
        && value.All(character => !char.IsControl(character)
            || character is '\t' or '\n' or '\r');

    /// <summary>
    /// The flag joins the payload only when it is true. A partial cancel and a full cancel of the
    /// same lines therefore hash differently, while a false flag leaves the payload without that
    /// member. Reasons and notes are included through Items.
    /// </summary>
    private static string ComputeCommandHash(PosOrderItemCancelCommand command) =>
        command.IsFullOrderCancellation
            ? DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                Order = command.OrderStableSyncId,
                Version = command.ExpectedOrderVersion,
                Items = command.Items,
                command.IsFullOrderCancellation,
            })).Sha256Hex
            : DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                Order = command.OrderStableSyncId,
                Version = command.ExpectedOrderVersion,
                Items = command.Items,
            })).Sha256Hex;

    /// <summary>
    /// Covers every context field, the whole policy and the whole snapshot, so any change in signed
    /// input changes the hash. The timestamp is formatted through DeterministicUtcTimestampV1.
    /// </summary>
    private static string ComputePreStateHash(
        PosKernelExecutionContext context,
        PosOrderItemCancelSnapshot snapshot) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            Snapshot = snapshot,
        })).Sha256Hex;

    /// <summary>
    /// The disposition is serialized by name. A rejected result's hash differs from an accepted
    /// one's even for the same command and pre-state.
    /// </summary>
    private static string ComputeResultHash(
        string commandSha256,
        string preStateSha256,
        PosOrderItemCancelDisposition disposition,
        string? rejectionCode,
        PosOpenOrderSnapshot? resultingOrder,
        ImmutableArray<PosOrderItemCancelledLineResult> cancelledLines,
        ImmutableArray<PosInventoryRestoreIntent> stockRestoreIntents,
        ImmutableArray<PosOrderItemCancellationAuditIntent> auditIntents,
        ImmutableArray<PosKitchenCancellationIntent> kitchenCancellationIntents,
        ImmutableArray<PosTableReleaseIntent> tableReleaseIntents) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            Command = commandSha256,
            PreState = preStateSha256,
            Disposition = disposition.ToString(),
            RejectionCode = rejectionCode,
            ResultingOrder = resultingOrder,
            CancelledLines = cancelledLines,
            StockRestoreIntents = stockRestoreIntents,
            AuditIntents = auditIntents,
            KitchenCancellationIntents = kitchenCancellationIntents,
            TableReleaseIntents = tableReleaseIntents,
        })).Sha256Hex;

    /// <summary>
    /// The "D" format rejects braces, and the round-trip comparison with ToString("D"), which emits
    /// lowercase, rejects uppercase hex digits.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null
        && Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty
        && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    private static bool IsOptionalCanonicalStableId(string? value) =>
        value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Exactly 64 characters, digits or lowercase a–f only.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is not null
        && value.Length == 64
        && value.All(character =>
            character is >= '0' and <= '9'
            or >= 'a' and <= 'f');

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static bool IsMoneyInRange(decimal value) =>
        value >= 0m && value <= MaximumPersistedMoney;

    /// <summary>
    /// Rounds to cents with midpoints away from zero: 2.345 becomes 2.35 and 2.344 becomes 2.34.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Reads the scale from bits 16–23 of the decimal's flags word. 1.500m has scale 3 and passes;
    /// 0.0001m has scale 4 and fails.
    /// </summary>
    private static bool HasPersistableQuantityScale(decimal value) =>
        ((decimal.GetBits(value)[3] >> 16) & 0x7f) <= 3;

    /// <summary>
    /// Pairs a validated command line with its matching snapshot item, for the menu check and for
    /// Accept.
    /// </summary>
    private sealed record PlannedCancellation(
        PosOrderItemCancelLineCommand Line,
        PosOpenOrderItemSnapshot Item);
}
