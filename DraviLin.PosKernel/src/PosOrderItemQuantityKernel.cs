/*
 * Decides whether a request to set new absolute quantities on items of an open order can be
 * applied offline against a signed floor snapshot, and returns Accepted, Rejected or
 * RequiresOnlineEvaluation. Evaluate first checks structure and versions, then hashes the command
 * and the pre-state, then runs policy, order-status, financial and per-item gates in a fixed order
 * to build a change plan. Accept then recomputes line totals, the subtotal, any campaign and
 * manual discount, tax and payment status, and builds a new order at the next version. Once both
 * input hashes exist, each result also carries a SHA-256 hash of its disposition and payload, so
 * equal inputs give equal results.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Text.Json;

namespace DraviLin.PosKernel;

/// <summary>Denies all unsigned or structurally ambiguous quantity changes fail-closed.</summary>
public static class PosOrderItemQuantityKernel
{
    /// <summary>
    /// Compared ordinally with the execution context before any hashing; a mismatch rejects with no
    /// hashes.
    /// </summary>
    public const string EngineVersion = "pos-kernel-v8";
    public const string ContractVersion = "pos-order-item-quantity-v1";
    /// <summary>
    /// HasValidCommandShape rejects commands with zero lines or more than this many lines.
    /// </summary>
    private const int MaximumCommandItems = 100;
    /// <summary>
    /// Upper length bound for the context identity strings and the optional branch id checked in
    /// HasValidExecutionContext.
    /// </summary>
    private const int MaximumIdentityLength = 256;
    private static readonly decimal MaximumQuantity = 1000m;
    /// <summary>
    /// Inclusive upper bound used by IsMoneyInRange, whose lower bound is zero. It is also passed
    /// to the per-unit price part check.
    /// </summary>
    private static readonly decimal MaximumPersistedMoney = 999_999_999_999_999.99m;
    /// <summary>
    /// An order in one of these statuses is rejected outright, not deferred to online evaluation.
    /// </summary>
    private static readonly HashSet<string> TerminalOrderStatuses = new(["Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged", "Paid"], StringComparer.Ordinal);
    /// <summary>
    /// An order status that is in neither this set nor the terminal set, for example an unknown
    /// value, is sent to online evaluation rather than rejected.
    /// </summary>
    private static readonly HashSet<string> EditableOrderStatuses = new(["New", "Pending", "Processing", "InProgress", "Preparing", "Ready", "PartiallyPaid"], StringComparer.Ordinal);
    /// <summary>
    /// Items in any other status, or not yet unprepared under the kitchen rule, need online
    /// evaluation.
    /// </summary>
    private static readonly HashSet<string> EditableItemStatuses = new(["Pending", "Preparing"], StringComparer.Ordinal);
    /// <summary>
    /// Used by HasLockedDeliveryWorkflow for Delivery orders that are not synthetic bypass markers.
    /// </summary>
    private static readonly HashSet<string> LockedDeliveryStatuses = new(["PickedUp", "OnTheWay", "OutForDelivery", "HandedOver", "Delivered", "Cancelled"], StringComparer.Ordinal);

    /// <summary>
    /// Holds only when both the catalog and the ledger are present and the repricing evidence
    /// validates against the order. Evaluate calls it only when CampaignRepricing is non-null, so a
    /// missing block is handled by the later history checks.
    /// </summary>
    private static bool HasValidCampaignRepricingSnapshot(PosOrderItemQuantitySnapshot snapshot) =>
        snapshot.CampaignRepricing is { Catalog: { } catalog, Ledger: { } ledger } &&
        PosOrderCampaignRepricing.HasValidEvidence(snapshot.Order, catalog, ledger);

    /// <summary>
    /// Forwards to the campaign repricer with the catalog and ledger unpacked from the snapshot.
    /// The caller passes the already changed items and the new subtotal, not the stored ones.
    /// </summary>
    private static PosOrderCampaignMaterializationResult RepriceCampaigns(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order,
        PosOrderItemQuantityCampaignRepricingSnapshot snapshot,
        ImmutableArray<PosOpenOrderItemSnapshot> items,
        decimal totalAmount) =>
        PosOrderCampaignRepricing.Reprice(
            context, order, snapshot.Catalog, snapshot.Ledger, items, totalAmount);

    /// <summary>
    /// Runs the gates in order and returns at the first failure. Gates before hashing report null
    /// hashes; gates after it report both hashes. A plan is built only once every command line
    /// passes, so no partial change is ever accepted.
    /// </summary>
    public static PosOrderItemQuantityResult Evaluate(
        PosKernelExecutionContext context,
        PosOrderItemQuantityCommand command,
        PosOrderItemQuantitySnapshot snapshot)
    {
        // Snapshot.Order may be null here, so this rejection carries no order id or version.
        if (!HasValidStructuralInput(context, command, snapshot))
            return Reject(null, null, null, 0, "invalid-kernel-input", "Kernel input collections and required objects must be present.");
        var order = snapshot.Order;
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-version-mismatch", "The item-quantity kernel engine version does not match.");
        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "kernel-contract-mismatch", "The item-quantity kernel contract version does not match.");
        // Runs after the version checks, so a wrong engine or contract is reported before
        // malformed context values.
        if (!HasValidExecutionContext(context))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "Execution context failed canonical boundary validation.");
        if (!HasValidSnapshotShape(snapshot))
            return Reject(null, null, order.OrderStableSyncId, order.Version, "invalid-snapshot", "The signed quantity snapshot is structurally invalid.");

        // Every result from this point on carries both hashes, and NonAccepted also derives a
        // result hash from them.
        var commandHash = ComputeCommandHash(command);
        var preStateHash = ComputePreStateHash(context, snapshot);
        if (!context.Policy.PosModuleEnabled)
            return Reject(commandHash, preStateHash, order, "pos-module-disabled", "The POS module is disabled by the signed business policy.");
        // Any non-null branch id defers to online evaluation, whatever the other inputs are.
        if (context.BranchId is not null)
            return RequiresOnline(commandHash, preStateHash, order, "branch-offline-unsupported", "Branch-scoped quantity changes require online evaluation.");
        if (!HasValidCommandShape(command))
            return Reject(commandHash, preStateHash, order, "invalid-quantity", "The quantity command is malformed or outside persisted bounds.");
        // Counts distinct ids ordinally; for example two lines with the same id give a distinct
        // count of 1 against a length of 2.
        if (command.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != command.Items.Length)
            return Reject(commandHash, preStateHash, order, "duplicate-item", "The command repeats an order item identity.");
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "order-aggregate-mismatch", "Command and floor snapshot identify different orders.");
        if (command.ExpectedOrderVersion != order.Version)
            return Reject(commandHash, preStateHash, order, "stale-order-version", "The expected order version does not match the signed floor.");
        // Accept advances the version with checked arithmetic, so an order at long.MaxValue is
        // refused here instead of overflowing there.
        if (order.Version == long.MaxValue)
            return Reject(commandHash, preStateHash, order, "order-version-overflow", "The aggregate version cannot be advanced.");
        if (!string.Equals(order.CurrencyCode, context.Policy.CurrencyCode, StringComparison.Ordinal))
            return Reject(commandHash, preStateHash, order, "order-currency-mismatch", "Order currency does not match the signed tenant currency.");
        if (!HasValidOrderType(order, out var orderType))
            return Reject(commandHash, preStateHash, order, "invalid-order-type", "Order type and table binding are invalid.");
        if (!IsOrderTypeAllowed(orderType, context.Policy))
            return Reject(commandHash, preStateHash, order, "order-type-disabled", "The signed business policy disables this order type.");
        if (TerminalOrderStatuses.Contains(order.Status))
            return Reject(commandHash, preStateHash, order, "order-item-quantity-locked", "Item quantities cannot be changed on a terminal order.");
        // A repricing block that is present but lacks the catalog, lacks the ledger or fails
        // evidence is rejected rather than deferred.
        if (snapshot.CampaignRepricing is not null && !HasValidCampaignRepricingSnapshot(snapshot))
            return Reject(commandHash, preStateHash, order, "campaign-repricing-snapshot-invalid", "Campaign repricing requires the exact active application ledger and catalog.");
        // With campaign repricing, a positive tax rate that is not included in prices is deferred,
        // because repricing here subtracts the discount from a tax-inclusive total.
        if (snapshot.CampaignRepricing is not null && context.Policy.DefaultTaxPercentage > 0m && !context.Policy.TaxIncludedInPrices)
            return RequiresOnline(commandHash, preStateHash, order, "campaign-exclusive-tax-online-required", "The campaign financial contract does not support tax-exclusive repricing.");
        if (!HasValidFinancialSnapshot(context, order, hasCampaignRepricing: snapshot.CampaignRepricing is not null))
            return Reject(commandHash, preStateHash, order, "invalid-snapshot", "The signed order totals are internally inconsistent.");
        // Checked after financial consistency, so a fully paid order with inconsistent totals
        // reports invalid-snapshot instead.
        if (IsFullyPaid(order))
            return Reject(commandHash, preStateHash, order, "fully-paid-order-locked", "A fully paid order cannot be changed outside refund/reversal.");
        if (order.IsPrePaid)
            return RequiresOnline(commandHash, preStateHash, order, "prepaid-order-online-required", "Prepaid orders require current cloud authority.");
        if (order.HasRefundHistory)
            return RequiresOnline(commandHash, preStateHash, order, "refund-history-online-required", "Refund ledger history requires current cloud authority.");
        // A stored discount or discount history can be repriced offline only through a campaign
        // repricing block. This is why Accept can treat the discount as zero when no block is
        // present.
        if ((snapshot.HasDiscountHistory || order.DiscountAmount != 0m) && snapshot.CampaignRepricing is null)
            return RequiresOnline(commandHash, preStateHash, order, "discount-history-online-required", "Discount repricing requires current cloud authority.");
        if (order.HasCampaignHistory && snapshot.CampaignRepricing is null)
            return RequiresOnline(commandHash, preStateHash, order, "campaign-history-online-required", "Campaign repricing requires current cloud authority.");
        if (snapshot.HasCommissionHistory)
            return RequiresOnline(commandHash, preStateHash, order, "commission-history-online-required", "Commission repricing requires current cloud authority.");
        if (!EditableOrderStatuses.Contains(order.Status))
            return RequiresOnline(commandHash, preStateHash, order, "unsupported-order-status", "This order state is outside the proven offline quantity profile.");
        if (HasLockedDeliveryWorkflow(orderType, order))
            return RequiresOnline(commandHash, preStateHash, order, "delivery-workflow-online-required", "The delivery workflow requires current cloud authority.");

        // Cannot hit duplicate keys, because HasValidSnapshotShape already rejected repeated item
        // ids.
        var itemsById = order.Items.ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        var plan = ImmutableArray.CreateBuilder<PlannedQuantityChange>(command.Items.Length);
        // Lines are checked in command order; the first failing line decides the outcome for the
        // whole command.
        foreach (var line in command.Items)
        {
            if (!itemsById.TryGetValue(line.OrderItemStableSyncId, out var item))
                return Reject(commandHash, preStateHash, order, "item-not-found", "A requested order item is not present in the signed floor.");
            if (item.Complimentary is not null)
                return Reject(commandHash, preStateHash, order, "order-item-complimentary-locked",
                    "İkram edilmiş üründe adet değişmez; önce ikramı geri alın.");
            // The quantity is absolute, so asking for the current value is refused as a no-op
            // instead of being accepted with a zero delta.
            if (line.Quantity == item.Quantity)
                return Reject(commandHash, preStateHash, order, "quantity-unchanged", "The requested absolute quantity does not change the item.");

            // Example: an item at 3 with a requested 5 gives +2 and needs create authority; a
            // requested 1 gives −2 and needs cancel authority.
            var delta = line.Quantity - item.Quantity;
            if (delta > 0m && !snapshot.Authority.CanCreateNewOrder)
                return Reject(commandHash, preStateHash, order, "increase-authority-required", "Order edit/create authority is required for quantity changes.");
            if (delta < 0m && !snapshot.Authority.CanCancelOrder)
                return Reject(commandHash, preStateHash, order, "cancel-authority-required", "Cancellation authority is required to reduce quantity.");
            // Example: with QuantityPaid 2, a request for 1 is rejected, while a request for
            // exactly 2 passes this gate.
            if (line.Quantity < item.QuantityPaid)
                return Reject(commandHash, preStateHash, order, "paid-quantity-floor", "An item cannot be reduced below its paid quantity.");
            if (item.MenuStableSyncId is not null)
                return RequiresOnline(commandHash, preStateHash, order, "menu-item-online-required", "Menu composition requires current cloud authority.");
            // The kitchen module setting and the item's bypass flag feed the shared preparation
            // rule. Items it does not treat as unprepared go to online evaluation, together with
            // non-editable statuses.
            var preparationUnprepared = PosOrderItemPreparationRule.IsUnprepared(
                item.PreparationStatus, item.IsPreparationWorkflowBypassed, context.Policy.KitchenModuleEnabled);
            if (!EditableItemStatuses.Contains(item.Status) || !preparationUnprepared)
                return RequiresOnline(commandHash, preStateHash, order, "fulfilled-item-online-required", "Prepared or fulfilled items require current cloud authority.");

            plan.Add(new PlannedQuantityChange(line, item, delta));
        }

        return Accept(context, commandHash, preStateHash, snapshot, plan.ToImmutable());
    }

    /// <summary>
    /// One validated change: the requested line, the item as it was in the snapshot, and the signed
    /// quantity delta.
    /// </summary>
    private sealed record PlannedQuantityChange(
        PosOrderItemQuantityLineCommand Line,
        PosOpenOrderItemSnapshot Item,
        decimal Delta);

    /// <summary>
    /// Rebuilds the order from the plan. It recomputes changed line totals, sums all lines into the
    /// subtotal, applies campaign and manual discounts when a repricing block exists, computes tax,
    /// and then settles paid, due, change and status against the amount already paid. Overflow or
    /// out-of-range money at any step turns into a rejection, not an exception.
    /// </summary>
    private static PosOrderItemQuantityResult Accept(
        PosKernelExecutionContext context,
        string commandSha256,
        string preStateSha256,
        PosOrderItemQuantitySnapshot snapshot,
        ImmutableArray<PlannedQuantityChange> planned)
    {
        var order = snapshot.Order;
        // Keys are unique because Evaluate rejected duplicate command lines.
        var changesById = planned.ToDictionary(plan => plan.Item.OrderItemStableSyncId, StringComparer.Ordinal);
        var lines = ImmutableArray.CreateBuilder<PosOrderItemQuantityLineResult>();
        var stockIntents = ImmutableArray.CreateBuilder<PosOrderItemQuantityStockIntent>();
        var auditIntents = ImmutableArray.CreateBuilder<PosOrderItemQuantityAuditIntent>();
        var changedItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length);

        // Walks the snapshot items in their stored order, so the rebuilt item list keeps that
        // order and unchanged items are copied as they are.
        foreach (var item in order.Items)
        {
            if (!changesById.TryGetValue(item.OrderItemStableSyncId, out var change))
            {
                changedItems.Add(item);
                continue;
            }

            decimal lineTotal;
            try
            {
                // Example: quantity 3 with unit 10.00, options 1.50 and extra 0 gives 3 × 11.50 =
                // 34.50. A decimal overflow in the multiplication lands in the catch below.
                lineTotal = RoundMoney(change.Line.Quantity * UnitTotal(item));
            }
            catch (OverflowException)
            {
                return Reject(commandSha256, preStateSha256, order, "order-total-out-of-range", "The resulting line total exceeds the persisted money range.");
            }
            if (!IsMoneyInRange(lineTotal))
                return Reject(commandSha256, preStateSha256, order, "order-total-out-of-range", "The resulting line total exceeds the persisted money range.");

            // Only quantity and total are replaced; every other item field, including status and
            // QuantityPaid, stays as it was in the snapshot.
            changedItems.Add(item with { Quantity = change.Line.Quantity, TotalPrice = lineTotal });
            lines.Add(new PosOrderItemQuantityLineResult(
                item.OrderItemStableSyncId, item.Quantity, change.Line.Quantity, change.Delta,
                item.TotalPrice, lineTotal, item.Status));
            auditIntents.Add(new PosOrderItemQuantityAuditIntent(
                order.OrderStableSyncId, item.OrderItemStableSyncId, item.Quantity, change.Line.Quantity,
                context.UserId, context.CreatedAtUtc));
        }

        decimal changedSubtotal;
        // Sums changed and unchanged lines; for example lines of 34.50 and 12.00 give a subtotal
        // of 46.50.
        try { changedSubtotal = RoundMoney(changedItems.Sum(item => item.TotalPrice)); }
        catch (OverflowException) { return Reject(commandSha256, preStateSha256, order, "order-total-out-of-range", "The resulting order total exceeds the persisted money range."); }
        if (!IsMoneyInRange(changedSubtotal))
            return Reject(commandSha256, preStateSha256, order, "order-total-out-of-range", "The resulting order total exceeds the persisted money range.");

        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null;
        var discountAmount = 0m;
        if (snapshot.CampaignRepricing is { } campaign)
        {
            var materialized = RepriceCampaigns(context, order, campaign, changedItems.ToImmutable(), changedSubtotal);
            if (!materialized.Accepted)
            {
                var code = materialized.RejectionCode ?? "campaign-repricing-unavailable";
                var message = materialized.RejectionMessage ?? "Campaign could not be repriced.";
                // Only this one repricer code is deferred online; every other failure, including
                // one with no code, becomes a rejection, with fallback text when the code or
                // message is null.
                return code == "campaign-cloud-evaluation-required"
                    ? RequiresOnline(commandSha256, preStateSha256, order, code, message)
                    : Reject(commandSha256, preStateSha256, order, code, message);
            }
            // Null when the ledger has no manual discount; otherwise the manual discount is
            // repriced against the new subtotal.
            var manualAmount = campaign.Ledger.ManualDiscount?.Reprice(changedSubtotal);
            discountAmount = materialized.TotalDiscountAmount + (manualAmount ?? 0m);
            // The null case does not match the pattern, so the second test fails only for a
            // present manual discount that reprices to zero or less.
            if (discountAmount > changedSubtotal || manualAmount is <= 0m)
                return Reject(commandSha256, preStateSha256, order, "discount-exceeds-order-total", "The existing discount exceeds the changed order total.");
            campaignRepricing = PosOrderCampaignRepricing.CreateResult(campaign.Ledger, materialized, manualAmount);
        }

        // Without a campaign block the discount stays zero, so the taxable amount equals the
        // subtotal.
        var taxableAmount = RoundMoney(changedSubtotal - discountAmount);
        var taxLines = PosOrderTaxCalculator.Lines(changedItems);
        var tax = PosOrderTaxCalculator.Calculate(taxableAmount, taxLines,
            context.Policy.DefaultTaxPercentage, context.Policy.TaxIncludedInPrices);
        // Needs a positive amount already paid. Example: paid 50, final falling from 60 to 45
        // gives orderPaid, with due 0 and change 5.
        var orderPaid = tax.FinalAmount <= order.AmountPaid && order.AmountPaid > 0m;
        if (orderPaid && !snapshot.AcceptsCollectedPayments)
            return Reject(commandSha256, preStateSha256, order, "paid-amount-floor", "The order total must remain above the collected payment.");
        // Fully covered becomes Paid; otherwise any prior payment gives PartiallyPaid, and an
        // unpaid order keeps its status.
        var newStatus = orderPaid ? "Paid" : order.AmountPaid > 0m ? "PartiallyPaid" : order.Status;
        // Checked addition cannot overflow here because Evaluate refused long.MaxValue.
        var updatedOrder = order with
        {
            Version = checked(order.Version + 1),
            TotalAmount = changedSubtotal,
            DiscountAmount = discountAmount,
            TaxAmount = tax.TaxAmount,
            FinalAmount = tax.FinalAmount,
            AmountDue = orderPaid ? 0m : RoundMoney(tax.FinalAmount - order.AmountPaid),
            ChangeAmount = orderPaid ? RoundMoney(order.AmountPaid - tax.FinalAmount) : 0m,
            Status = newStatus,
            Items = changedItems.ToImmutable()
        };
        var updatedLines = lines.ToImmutable();
        var updatedStockIntents = stockIntents.ToImmutable();
        var updatedAuditIntents = auditIntents.ToImmutable();
        // Derived from the policy and the order type only, not from the size of the change.
        var sideEffects = BuildSideEffectIntents(context, order.OrderType, order.OrderStableSyncId);
        // The result hash covers the resulting order, lines, intents, side effects and any
        // campaign result, so a change to any of them changes the hash.
        var resultHash = ComputeResultHash(commandSha256, preStateSha256, PosOrderItemQuantityDisposition.Accepted,
            null, updatedOrder, updatedLines, updatedStockIntents, updatedAuditIntents, sideEffects, campaignRepricing);
        return new PosOrderItemQuantityResult(
            PosOrderItemQuantityDisposition.Accepted, null, null, commandSha256, preStateSha256, resultHash,
            order.OrderStableSyncId, order.Version, updatedOrder.Version,
            updatedOrder.TotalAmount, updatedOrder.DiscountAmount, updatedOrder.TaxAmount, updatedOrder.FinalAmount,
            updatedOrder.AmountPaid, updatedOrder.AmountDue, updatedOrder.ChangeAmount, updatedOrder.Status,
            updatedLines, updatedStockIntents, updatedAuditIntents, sideEffects, updatedOrder)
        { CampaignRepricing = campaignRepricing };
    }

    /// <summary>
    /// Adds the order update first, then kitchen and delivery updates when their modules apply.
    /// This order is part of the hashed result.
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> BuildSideEffectIntents(
        PosKernelExecutionContext context, string orderType, string orderStableSyncId)
    {
        var builder = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        builder.Add(new PosSideEffectIntent("order.item-quantity-updated", orderStableSyncId));
        if (context.Policy.KitchenModuleEnabled)
            builder.Add(new PosSideEffectIntent("kitchen.order-updated", orderStableSyncId));
        if (orderType == "Delivery" && context.Policy.DeliveryModuleEnabled)
            builder.Add(new PosSideEffectIntent("delivery.order-updated", orderStableSyncId));
        return builder.ToImmutable();
    }

    /// <summary>
    /// Deferral to online evaluation carries the order id and version and no resulting order.
    /// </summary>
    private static PosOrderItemQuantityResult RequiresOnline(
        string commandSha256,
        string preStateSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        NonAccepted(PosOrderItemQuantityDisposition.RequiresOnlineEvaluation, commandSha256, preStateSha256,
            order.OrderStableSyncId, order.Version, code, message);

    /// <summary>
    /// Convenience overload that takes the id and version from the order snapshot.
    /// </summary>
    private static PosOrderItemQuantityResult Reject(
        string? commandSha256,
        string? preStateSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        Reject(commandSha256, preStateSha256, order.OrderStableSyncId, order.Version, code, message);

    private static PosOrderItemQuantityResult Reject(
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message) =>
        NonAccepted(PosOrderItemQuantityDisposition.Rejected, commandSha256, preStateSha256,
            orderStableSyncId, previousVersion, code, message);

    /// <summary>
    /// Builds every non-accepted result with empty line, intent and side-effect arrays, zero
    /// amounts, a null status and a null resulting order. The new version equals the previous one,
    /// and the result hash is null when either input hash is missing, as for the pre-hash gates.
    /// </summary>
    private static PosOrderItemQuantityResult NonAccepted(
        PosOrderItemQuantityDisposition disposition,
        string? commandSha256,
        string? preStateSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message)
    {
        var lines = ImmutableArray<PosOrderItemQuantityLineResult>.Empty;
        var stockIntents = ImmutableArray<PosOrderItemQuantityStockIntent>.Empty;
        var auditIntents = ImmutableArray<PosOrderItemQuantityAuditIntent>.Empty;
        var sideEffects = ImmutableArray<PosSideEffectIntent>.Empty;
        var resultHash = commandSha256 is null || preStateSha256 is null
            ? null : ComputeResultHash(commandSha256, preStateSha256, disposition, code, null,
                lines, stockIntents, auditIntents, sideEffects);
        return new PosOrderItemQuantityResult(
            disposition, code, message, commandSha256, preStateSha256, resultHash, orderStableSyncId,
            previousVersion, previousVersion, 0m, 0m, 0m, 0m, 0m, 0m, 0m, null, lines, stockIntents,
            auditIntents, sideEffects, null);
    }

    /// <summary>
    /// Rejects null objects, default (uninitialized) immutable arrays and null elements, so later
    /// checks can enumerate freely.
    /// </summary>
    private static bool HasValidStructuralInput(
        PosKernelExecutionContext context,
        PosOrderItemQuantityCommand command,
        PosOrderItemQuantitySnapshot snapshot) =>
        context is not null && context.Policy is not null && command is not null && snapshot is not null &&
        snapshot.Order is not null && snapshot.Authority is not null && !command.Items.IsDefault &&
        !snapshot.Order.Items.IsDefault && !snapshot.StockReversalProofs.IsDefault &&
        command.Items.All(item => item is not null) &&
        snapshot.Order.Items.All(item => item is not null) &&
        snapshot.StockReversalProofs.All(proof => proof is not null);

    private static bool HasValidExecutionContext(PosKernelExecutionContext context)
    {
        // Requires a positive business id, a zero UTC offset, a tax rate from 0 to 100 and six
        // non-blank identity strings within the length cap. It also requires a canonical GUID
        // operation id.
        if (context.BusinessId <= 0 ||
            context.CreatedAtUtc.Offset != TimeSpan.Zero ||
            context.Policy.DefaultTaxPercentage < 0m || context.Policy.DefaultTaxPercentage > 100m ||
            new[] { context.NodeId, context.DeviceId, context.UserId, context.SnapshotVersion,
                    context.OperationId, context.IdempotencyKey }
                .Any(value => string.IsNullOrWhiteSpace(value) || value.Length > MaximumIdentityLength) ||
            context.BranchId?.Length > MaximumIdentityLength ||
            !IsCanonicalStableId(context.OperationId))
            return false;
        var currency = context.Policy.CurrencyCode;
        // The currency must be exactly three ASCII uppercase letters.
        return currency is { Length: 3 } && currency.All(character => character is >= 'A' and <= 'Z');
    }

    private static bool HasValidCommandShape(PosOrderItemQuantityCommand command)
    {
        // The expected version must be positive and the line count must be between 1 and the cap.
        // Each line needs a canonical id and a quantity greater than 0 and at most 1000, with no
        // more than three decimal places.
        if (!IsCanonicalStableId(command.OrderStableSyncId) ||
            command.ExpectedOrderVersion <= 0 ||
            command.Items.Length is < 1 or > MaximumCommandItems)
            return false;
        foreach (var line in command.Items)
        {
            if (!IsCanonicalStableId(line.OrderItemStableSyncId) ||
                line.Quantity is <= 0m or > 1000m ||
                !HasPersistableQuantityScale(line.Quantity))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks that both snapshot hashes are lowercase SHA-256 hex, that ids are canonical and
    /// unique, that quantities and money are within bounds, and that every stored line total
    /// matches quantity times unit total. It also checks each stock reversal proof: a unique item
    /// id, one of four kinds, and well-formed components.
    /// </summary>
    private static bool HasValidSnapshotShape(PosOrderItemQuantitySnapshot snapshot)
    {
        var order = snapshot.Order;
        if (!IsLowercaseSha256(snapshot.SnapshotHash) ||
            !IsLowercaseSha256(order.SnapshotHash) ||
            !IsCanonicalStableId(order.OrderStableSyncId) ||
            !IsOptionalCanonicalStableId(order.TableStableSyncId) ||
            order.Version <= 0 ||
            string.IsNullOrWhiteSpace(order.Status) ||
            order.CurrencyCode is not { Length: 3 })
            return false;
        // HashSet.Add returns false on a repeated id, which fails the whole snapshot.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in order.Items)
            if (!IsCanonicalStableId(item.OrderItemStableSyncId) ||
                !itemIds.Add(item.OrderItemStableSyncId) ||
                item.Quantity is <= 0m or > 1000m ||
                !HasPersistableQuantityScale(item.Quantity) ||
                item.QuantityPaid < 0m ||
                item.QuantityPaid > item.Quantity ||
                !HasPersistableQuantityScale(item.QuantityPaid) ||
                !IsMoneyInRange(item.TotalPrice) ||
                !PosOrderLineMoney.HasValidPerUnitParts(
                    item.UnitPrice, item.OptionsExtraPerUnit, item.ExtraChargePerUnit, MaximumPersistedMoney) ||
                item.SelectedOptions.IsDefault ||
                item.SelectedOptions.Any(option => option is null) ||
                !HasConsistentLineTotal(item))
                return false;

        var proofIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var proof in snapshot.StockReversalProofs)
        {
            if (!IsCanonicalStableId(proof.OrderItemStableSyncId) ||
                !proofIds.Add(proof.OrderItemStableSyncId) ||
                proof.Kind is not ("none" or "direct" or "recipe" or "composite") ||
                proof.Components.IsDefault ||
                proof.Components.Any(component => component is null ||
                    string.IsNullOrWhiteSpace(component.TargetKind) ||
                    !IsCanonicalStableId(component.TargetStableSyncId) ||
                    !IsOptionalCanonicalStableId(component.StockUnitStableSyncId) ||
                    component.QuantityPerSoldUnit <= 0m || component.QuantityPerSoldUnit > 1000m ||
                    !HasPersistableQuantityScale(component.QuantityPerSoldUnit)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Requires amounts in range, a discount no larger than the total, and item totals summing to
    /// the order total. A discount is allowed only with campaign repricing. Stored tax totals must
    /// be consistent or match the campaign form, paid must not exceed final, due must equal final
    /// minus paid, change must be zero, and any payment needs payment history.
    /// </summary>
    private static bool HasValidFinancialSnapshot(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order,
        bool hasCampaignRepricing)
    {
        if (!IsMoneyInRange(order.TotalAmount) ||
            !IsMoneyInRange(order.DiscountAmount) ||
            !IsMoneyInRange(order.TaxAmount) ||
            !IsMoneyInRange(order.FinalAmount) ||
            !IsMoneyInRange(order.AmountPaid) ||
            !IsMoneyInRange(order.AmountDue) ||
            !IsMoneyInRange(order.ChangeAmount) ||
            order.DiscountAmount > order.TotalAmount)
            return false;
        decimal itemSubtotal;
        try { itemSubtotal = RoundMoney(order.Items.Sum(item => item.TotalPrice)); }
        catch (OverflowException) { return false; }
        // Second way to pass for campaign orders with tax-inclusive prices: the tax equals the tax
        // computed on the gross total, and the final equals the total minus the discount.
        var campaignTotal = hasCampaignRepricing && context.Policy.TaxIncludedInPrices &&
            RoundMoney(order.TaxAmount) == PosOrderTaxCalculator.Calculate(order.TotalAmount,
                PosOrderTaxCalculator.Lines(order.Items), context.Policy.DefaultTaxPercentage, true).TaxAmount &&
            RoundMoney(order.FinalAmount) == RoundMoney(order.TotalAmount - order.DiscountAmount);
        return PosOrderTaxCalculator.HasValidLineRates(order.Items) &&
            itemSubtotal == RoundMoney(order.TotalAmount) &&
            (order.DiscountAmount == 0m || hasCampaignRepricing) &&
            (PosOrderTaxCalculator.HasConsistentStoredTotals(order) || campaignTotal) &&
            order.AmountPaid <= order.FinalAmount &&
            RoundMoney(order.AmountDue) == RoundMoney(order.FinalAmount - order.AmountPaid) &&
            order.ChangeAmount == 0m &&
            (order.AmountPaid == 0m || order.HasPaymentHistory);
    }

    /// <summary>
    /// Example: final 60, due 0, paid 60 counts as fully paid; a zero final never does.
    /// </summary>
    private static bool IsFullyPaid(PosOpenOrderSnapshot order) =>
        order.FinalAmount > 0m && order.AmountDue == 0m && order.AmountPaid >= order.FinalAmount;

    /// <summary>
    /// Maps the three known types to themselves and anything else to empty. DineIn must have a
    /// table; the other two must not.
    /// </summary>
    private static bool HasValidOrderType(PosOpenOrderSnapshot order, out string orderType)
    {
        orderType = order.OrderType switch
        {
            "DineIn" => "DineIn",
            "TakeAway" => "TakeAway",
            "Delivery" => "Delivery",
            _ => string.Empty
        };
        return orderType.Length > 0 &&
            (orderType == "DineIn" ? order.TableStableSyncId is not null : order.TableStableSyncId is null);
    }

    /// <summary>
    /// Unknown types fall through to false, although HasValidOrderType has already excluded them.
    /// </summary>
    private static bool IsOrderTypeAllowed(string orderType, PosKernelBusinessPolicy policy) =>
        orderType switch
        {
            "DineIn" => policy.AllowDineIn,
            "TakeAway" => policy.AllowTakeAway,
            "Delivery" => policy.AllowDelivery,
            _ => false
        };

    /// <summary>
    /// A non-delivery order with any delivery status counts as locked. For Delivery orders, a
    /// synthetic bypass marker is not locked; otherwise a bypass flag, actual delivery or a status
    /// in the locked set locks the order.
    /// </summary>
    private static bool HasLockedDeliveryWorkflow(string orderType, PosOpenOrderSnapshot order)
    {
        if (orderType != "Delivery")
            return order.DeliveryStatus is not null;
        if (PosDeliveryWorkflowBypass.IsSyntheticMarker(
            orderType, order.DeliveryStatus, order.IsDeliveryWorkflowBypassed, order.IsActuallyDelivered))
            return false;
        return order.IsDeliveryWorkflowBypassed || order.IsActuallyDelivered ||
            order.DeliveryStatus is not null && LockedDeliveryStatuses.Contains(order.DeliveryStatus);
    }

    /// <summary>
    /// Example: quantity 2 with unit total 5.005 rounds to 10.01, matching a stored 10.01. An
    /// overflow counts as inconsistent.
    /// </summary>
    private static bool HasConsistentLineTotal(PosOpenOrderItemSnapshot item)
    {
        try
        {
            return RoundMoney(item.Quantity * UnitTotal(item)) == RoundMoney(item.TotalPrice);
        }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Per-unit price plus option and extra-charge amounts; multiplied by quantity for each line
    /// total.
    /// </summary>
    private static decimal UnitTotal(PosOpenOrderItemSnapshot item) =>
        item.UnitPrice + item.OptionsExtraPerUnit + item.ExtraChargePerUnit;

    /// <summary>
    /// Hashes only the order id, expected version and lines, so the same request gives the same
    /// hash regardless of context.
    /// </summary>
    private static string ComputeCommandHash(PosOrderItemQuantityCommand command) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.Items
        })).Sha256Hex;

    /// <summary>
    /// Covers the whole context, the policy and the full snapshot. The timestamp goes through a
    /// deterministic formatter so that equal instants hash alike.
    /// </summary>
    private static string ComputePreStateHash(
        PosKernelExecutionContext context,
        PosOrderItemQuantitySnapshot snapshot) =>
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
            snapshot
        })).Sha256Hex;

    /// <summary>
    /// When there is no campaign result, the field is left out of the payload instead of being
    /// serialized as null.
    /// </summary>
    private static string ComputeResultHash(
        string commandSha256,
        string preStateSha256,
        PosOrderItemQuantityDisposition disposition,
        string? rejectionCode,
        PosOpenOrderSnapshot? resultingOrder,
        ImmutableArray<PosOrderItemQuantityLineResult> updatedLines,
        ImmutableArray<PosOrderItemQuantityStockIntent> stockIntents,
        ImmutableArray<PosOrderItemQuantityAuditIntent> auditIntents,
        ImmutableArray<PosSideEffectIntent> sideEffectIntents,
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null) =>
        DeterministicPayloadV1.Create(JsonSerializer.Serialize(
            campaignRepricing is null
                ? (object)new { commandSha256, preStateSha256, Disposition = disposition.ToString(),
                    rejectionCode, resultingOrder, updatedLines, stockIntents, auditIntents, sideEffectIntents }
                : new { commandSha256, preStateSha256, Disposition = disposition.ToString(),
                    rejectionCode, resultingOrder, updatedLines, stockIntents, auditIntents, sideEffectIntents,
                    campaignRepricing })).Sha256Hex;

    /// <summary>
    /// Accepts only the lowercase hyphenated "D" form of a non-empty GUID. An uppercase string
    /// parses but fails the round-trip comparison.
    /// </summary>
    private static bool IsCanonicalStableId(string? value) =>
        value is not null && Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    private static bool IsOptionalCanonicalStableId(string? value) =>
        value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Exactly 64 characters of 0-9 and a-f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value) =>
        value is not null && value.Length == 64 &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool IsMoneyInRange(decimal value) => value >= 0m && value <= MaximumPersistedMoney;

    /// <summary>
    /// Reads the decimal scale from bits 16 to 23 of the flags word. Example: 1.500 (scale 3)
    /// passes, while 1.5000 (scale 4) fails although the value is equal.
    /// </summary>
    private static bool HasPersistableQuantityScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16 & 0x7F) <= 3;

    /// <summary>
    /// Two decimals with midpoints rounded away from zero; for example 2.345 becomes 2.35 and
    /// −2.345 becomes −2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
