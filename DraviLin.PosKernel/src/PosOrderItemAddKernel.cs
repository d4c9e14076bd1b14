/*
 * Decides whether new lines may be appended to an open order without cloud help, and if so
 * computes the resulting order. AddItems runs a fixed chain of guards and returns at the first
 * failure, as Rejected or RequiresOnlineEvaluation. The guards cover structural input, versions
 * and shape, then policy, order identity and version, currency, type, status, delivery, discount
 * and campaign state, financial consistency and line identity. Surviving command items are
 * materialized against the catalog, and Accept totals them, optionally reprices campaigns,
 * recomputes tax and advances the version. Results produced after the input hash exists carry that
 * hash plus a result hash over the disposition and payload.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>Pure money and decision authority for online additions to an open order.</summary>
public static class PosOrderItemAddKernel
{
    /// <summary>
    /// The context must carry exactly this engine string (ordinal compare), otherwise the call is
    /// rejected before any hashing.
    /// </summary>
    public const string EngineVersion = "pos-kernel-v13";
    /// <summary>
    /// The contract string is matched the same way as EngineVersion, right after it.
    /// </summary>
    public const string ContractVersion = "pos-order-item-add-v1";

    /// <summary>
    /// Non-terminal statuses that may be appended offline. Any status in neither this set nor
    /// TerminalStatuses is sent to online evaluation by the check in AddItems that follows the
    /// financial-state guard.
    /// </summary>
    private static readonly HashSet<string> AcceptedOfflineStatuses = new(StringComparer.Ordinal)
    {
        "New",
        "Pending",
        "Processing",
        "InProgress",
        "Ready",
        "Delivered",
        "PartiallyPaid"
    };

    /// <summary>
    /// Statuses that reject outright. This is checked before the offline status set, so an order
    /// matching here never reaches the online route.
    /// </summary>
    private static readonly HashSet<string> TerminalStatuses = new(StringComparer.Ordinal)
    {
        "Completed",
        "Cancelled",
        "Refunded",
        "PartiallyRefunded",
        "Merged",
        "Paid"
    };

    /// <summary>
    /// Delivery workflow states that lock item edits on Delivery orders. These are compared against
    /// DeliveryStatus, a separate field from the order Status, so "Delivered" and "Cancelled" here
    /// are unrelated to the order-level sets.
    /// </summary>
    private static readonly HashSet<string> LockedDeliveryStatuses = new(StringComparer.Ordinal)
    {
        "PickedUp",
        "OnTheWay",
        "OutForDelivery",
        "HandedOver",
        "Delivered",
        "Cancelled"
    };

    /// <summary>
    /// Delivery states where appending is proven offline. A non-null delivery status found in
    /// neither this set nor the locked set goes online. A null delivery status passes both checks.
    /// </summary>
    private static readonly HashSet<string> EditableDeliveryStatuses = new(StringComparer.Ordinal)
    {
        "Preparing",
        "Assigned",
        "ReadyForPickup"
    };

    /// <summary>
    /// A command must hold between 1 and this many items.
    /// </summary>
    private const int MaxCommandItems = 128;
    /// <summary>
    /// Caps distinct option ids per command item.
    /// </summary>
    private const int MaxOptionsPerItem = 64;
    /// <summary>
    /// Upper length bound for every context identity string, including an optional BranchId.
    /// </summary>
    private const int MaxIdentityLength = 256;
    /// <summary>
    /// Notes longer than this fail HasValidNotes.
    /// </summary>
    private const int MaxNotesLength = 2000;
    /// <summary>
    /// Item quantity must lie in the half-open range (0, 1000].
    /// </summary>
    private static readonly decimal MaxQuantity = 1_000m;
    /// <summary>
    /// Ceiling for every persisted money value. It also bounds option price deltas in both
    /// directions.
    /// </summary>
    private static readonly decimal MaxPersistedMoney = 999_999_999_999_999.99m;

    /// <summary>
    /// Overload without a campaign ledger; it behaves exactly as passing null, so any order with a
    /// non-zero discount is routed online.
    /// </summary>
    public static PosOrderItemAddResult AddItems(
        PosKernelExecutionContext context,
        PosOrderItemAddCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog) =>
        AddItems(context, command, order, catalog, null);

    /// <summary>
    /// Returns on the first failing guard, so the order of the checks fixes which code a caller
    /// sees when several apply. No partial additions are made: one bad item rejects the whole
    /// command.
    /// </summary>
    public static PosOrderItemAddResult AddItems(
        PosKernelExecutionContext context,
        PosOrderItemAddCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot? campaignLedger)
    {
        // Runs first because every later step dereferences these objects and arrays. Because
        // nothing about the order can be trusted yet, the rejection has no hash, no order id and
        // version 0.
        if (!HasValidStructuralInput(context, command, order, catalog))
            return Reject(
                kernelInputSha256: null,
                orderStableSyncId: null,
                previousVersion: 0,
                "invalid-kernel-input",
                "Kernel input collections and required objects must be present.");

        // From here on, held-line, shape, hash and materialization steps all see the tax-policy
        // view of the catalog rather than the argument passed in.
        catalog = catalog.ForTaxPolicy(context.Policy);
        // Held lines belong to dine-in orders only; take-away and delivery orders have
        // no between-courses semantics.
        if (command.Items.Any(item => item is not null && item.Hold)
            && !string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal))
            return Reject(
                kernelInputSha256: null,
                order.OrderStableSyncId,
                order.Version,
                "held-line-dine-in-only",
                "\"Beklet\" yalnız masa siparişinde kullanılabilir; paket ve gel-al siparişinde ürünleri bekletmeden ekleyin.");

        // The version checks run before shape validation and hashing. Their rejections carry the
        // order id and version but a null hash, so NonAccepted also computes no result hash.
        if (!string.Equals(context.EngineVersion, EngineVersion, StringComparison.Ordinal))
            return Reject(
                null,
                order.OrderStableSyncId,
                order.Version,
                "kernel-version-mismatch",
                "The item-add kernel engine version does not match.");

        if (!string.Equals(context.ContractVersion, ContractVersion, StringComparison.Ordinal))
            return Reject(
                null,
                order.OrderStableSyncId,
                order.Version,
                "kernel-contract-mismatch",
                "The item-add kernel contract version does not match.");

        // Deep boundary validation. The input hash is computed only after this passes, so hashing
        // never sees malformed identities, ranges or duplicates.
        if (!HasValidExecutionContext(context) || !HasValidCommandShape(command)
            || !HasValidOrderShape(order) || !HasValidCatalogShape(catalog))
            return Reject(
                null,
                order.OrderStableSyncId,
                order.Version,
                "invalid-kernel-input",
                "Kernel input failed canonical boundary validation.");

        // A supplied ledger is honoured only when the stored discount is non-zero. Example:
        // DiscountAmount 0 with a ledger supplied is treated as no ledger, so the ledger neither
        // enters the hash nor triggers repricing.
        var activeCampaignLedger = order.DiscountAmount != 0m ? campaignLedger : null;
        // Computed once; every later non-accepted or accepted result carries this value.
        var kernelInputHash = ComputeKernelInputHash(context, command, order, catalog, activeCampaignLedger);

        if (!context.Policy.PosModuleEnabled)
            return Reject(kernelInputHash, order, "pos-module-disabled",
                "The POS module is disabled by the signed business policy.");

        // Any non-null BranchId goes online, even one that merely passed the length check.
        if (context.BranchId is not null)
            return RequiresOnline(kernelInputHash, order, "branch-offline-unsupported",
                "Branch-scoped item addition requires online evaluation.");

        // Identity match is ordinal; both ids were already checked as canonical lowercase GUID
        // strings.
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            return Reject(kernelInputHash, order, "order-aggregate-mismatch",
                "Command and floor snapshot identify different orders.");

        // Optimistic concurrency: the caller's expected version must equal the snapshot version
        // exactly.
        if (command.ExpectedOrderVersion != order.Version)
            return Reject(kernelInputHash, order, "order-version-conflict",
                "The signed floor version does not match the expected version.");

        // Guarantees that Version + 1 in Accept cannot overflow.
        if (order.Version == long.MaxValue)
            return Reject(kernelInputHash, order, "order-version-overflow",
                "The aggregate version cannot be advanced.");

        // The policy currency was validated as three uppercase A–Z letters, but the order currency
        // only for length 3. A lowercase order currency therefore fails here rather than in shape
        // validation.
        if (!string.Equals(order.CurrencyCode, context.Policy.CurrencyCode, StringComparison.Ordinal))
            return Reject(kernelInputHash, order, "order-currency-mismatch",
                "Order currency does not match the signed tenant currency.");

        // Also enforces table binding. A DineIn order without a table, or any other type with one,
        // is rejected here.
        if (!HasValidOrderType(order, out var orderType))
            return Reject(kernelInputHash, order, "invalid-order-type",
                "Order type and table binding are invalid.");

        if (!IsOrderTypeAllowed(orderType, context.Policy))
            return Reject(kernelInputHash, order, "order-type-disabled",
                "The signed business policy disables this order type.");

        // Terminal statuses are rejected before the delivery and financial checks, so a paid order
        // never reaches the online route.
        if (TerminalStatuses.Contains(order.Status))
            return Reject(kernelInputHash, order, "order-item-add-locked",
                "Items cannot be added to a terminal or paid order.");

        // The delegated decision is reused twice below: once for the bypass guard and once to skip
        // delivery-state checks.
        var isSyntheticBypass = PosDeliveryWorkflowBypass.IsSyntheticMarker(
            orderType,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.IsActuallyDelivered);
        // A bypass flag that is not the synthetic marker goes online whatever the order type.
        if (order.IsDeliveryWorkflowBypassed && !isSyntheticBypass)
            return RequiresOnline(kernelInputHash, order, "delivery-bypass-online-required",
                "Delivery workflow bypass provenance requires online evaluation.");

        // A Delivery order carrying the synthetic marker skips this block. It also skips the else
        // branch, because the order type is Delivery.
        if (orderType == "Delivery" && !isSyntheticBypass)
        {
            // The condition parses as IsActuallyDelivered || (status present && locked). The
            // actual-delivery flag alone locks the order even with a null delivery status.
            if (order.IsActuallyDelivered || order.DeliveryStatus is not null
                && LockedDeliveryStatuses.Contains(order.DeliveryStatus))
                return Reject(kernelInputHash, order, "delivery-item-edit-locked",
                    "The delivery has advanced beyond the item-edit boundary.");

            // Reached only for unlocked states. A null delivery status falls through and stays
            // offline-eligible.
            if (order.DeliveryStatus is not null
                && !EditableDeliveryStatuses.Contains(order.DeliveryStatus))
                return RequiresOnline(kernelInputHash, order, "delivery-state-online-required",
                    "This delivery workflow state is outside the proven offline item-add profile.");
        }
        else if (orderType != "Delivery" && order.DeliveryStatus is not null)
        {
            // Any delivery status on a DineIn or TakeAway order is a malformed snapshot, so it is
            // rejected rather than sent online.
            return Reject(kernelInputHash, order, "invalid-delivery-state",
                "Non-delivery orders cannot carry delivery workflow state.");
        }
        // This guard and the next fire only when a discount exists and no ledger was supplied.
        // This one takes precedence so that orders with campaign history report the campaign code.
        if (activeCampaignLedger is null && order.HasCampaignHistory && order.DiscountAmount != 0)
            return RequiresOnline(kernelInputHash, order, "campaign-repricing-online-required",
                "Campaign repricing requires current cloud authority.");

        // Remaining case: a manual or unexplained discount without a ledger. Without a ledger the
        // offline path cannot reprice it.
        if (activeCampaignLedger is null && order.DiscountAmount != 0)
            return RequiresOnline(kernelInputHash, order, "discount-repricing-online-required",
                "Discount repricing requires current cloud authority.");

        // The ledger must match this exact order and catalog; a mismatch is a rejection, not an
        // online referral.
        if (activeCampaignLedger is not null
            && !PosOrderCampaignRepricing.HasValidEvidence(order, catalog, activeCampaignLedger))
            return Reject(kernelInputHash, order, "campaign-repricing-snapshot-invalid",
                "Campaign repricing requires the exact active application ledger and catalog.");

        // Campaign repricing stays offline only when tax is included in prices or the default rate
        // is zero. Example: 18% default with exclusive tax goes online.
        if (activeCampaignLedger is not null && context.Policy.DefaultTaxPercentage > 0m
            && !context.Policy.TaxIncludedInPrices)
            return RequiresOnline(kernelInputHash, order, "campaign-exclusive-tax-online-required",
                "The campaign financial contract does not support tax-exclusive repricing.");

        // Runs before the status and consistency checks. A refund-history order with inconsistent
        // totals therefore goes online here instead of being rejected by the snapshot check below.
        if (HasUnsupportedAppendFinancialState(context, order, activeCampaignLedger is not null))
            return RequiresOnline(kernelInputHash, order, "financial-ledger-online-required",
                "Change, prepayment, or an inconsistent refund ledger requires online evaluation.");

        // Sits after the terminal check, so only non-terminal statuses missing from the offline
        // set reach this result.
        if (!AcceptedOfflineStatuses.Contains(order.Status))
            return RequiresOnline(kernelInputHash, order, "order-state-online-required",
                "This order state is outside the proven offline item-add profile.");

        // A self-inconsistent signed snapshot is rejected rather than sent online, because no
        // evaluation could trust its totals.
        if (!HasValidAppendFinancialSnapshot(context, order, activeCampaignLedger is not null))
            return Reject(kernelInputHash, order, "invalid-order-financial-snapshot",
                "The signed order totals are internally inconsistent.");

        // New line ids must not collide with lines already in the order.
        var existingItemIds = order.Items.Select(item => item.OrderItemStableSyncId).ToHashSet(StringComparer.Ordinal);
        if (command.Items.Any(item => existingItemIds.Contains(item.OrderItemStableSyncId)))
            return Reject(kernelInputHash, order, "order-item-identity-conflict",
                "An item identity already exists in the order snapshot.");

        // Distinct ordinal count must equal length. Example: three items with two sharing an id
        // give 2 != 3, which rejects.
        if (command.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count()
            != command.Items.Length)
            return Reject(kernelInputHash, order, "duplicate-order-item-identity",
                "The command repeats an order item identity.");

        // ToDictionary would throw on duplicate keys, but catalog shape validation has already
        // rejected duplicate product ids.
        var productsById = catalog.Products.ToDictionary(product => product.StableSyncId, StringComparer.Ordinal);
        // Capacity equals the command length, since every accepted item yields exactly one line.
        var addedLinesBuilder = ImmutableArray.CreateBuilder<PosOrderItemAddLineResult>(command.Items.Length);
        foreach (var commandItem in command.Items)
        {
            // The order type is passed so the materializer can price the line for that type. Items
            // are processed in command order, and that order is kept in the appended lines.
            var materialized = PosOrderLineMaterializer.Materialize(
                orderType,
                new PosOrderLineMaterializationRequest(
                    commandItem.ProductStableSyncId,
                    commandItem.Quantity,
                    commandItem.VariantStableSyncId,
                    commandItem.OptionStableSyncIds,
                    commandItem.ExtraCharge),
                productsById);
            // The first failing item rejects the whole command with the materializer's own code
            // and message.
            if (!materialized.Accepted)
                return Reject(kernelInputHash, order, materialized.RejectionCode!, materialized.RejectionMessage!);
            var line = materialized.Value!;
            // The catalog shape permits negative deltas down to minus the money ceiling, but this
            // path defers them to online repricing.
            if (line.SelectedOptions.Any(option => option.PriceDelta < 0m))
                return RequiresOnline(
                    kernelInputHash, order, "catalog-option-adjustment-online-required",
                    "Negative option adjustments require online canonical repricing.");

            // Kitchen on gives Pending. Kitchen off with delivery on gives ReadyForDelivery. Both
            // off gives Delivered, and the next line then marks the line as workflow-bypassed.
            var preparationStatus = context.Policy.KitchenModuleEnabled
                ? "Pending" : context.Policy.DeliveryModuleEnabled ? "ReadyForDelivery" : "Delivered";
            var bypassed = !context.Policy.KitchenModuleEnabled && !context.Policy.DeliveryModuleEnabled;
            // Line status is always "Pending", and the creation time comes from the context rather
            // than a clock, so identical input gives an identical line and hash.
            addedLinesBuilder.Add(new PosOrderItemAddLineResult(
                commandItem.OrderItemStableSyncId,
                line.Product.StableSyncId,
                line.Product.Name,
                line.Variant?.StableSyncId,
                line.Variant?.Name,
                line.SelectedOptions,
                commandItem.Quantity,
                line.UnitPrice,
                line.OptionsExtraPerUnit,
                line.TotalPrice,
                "Pending",
                preparationStatus,
                bypassed,
                context.CreatedAtUtc,
                commandItem.Notes,
                line.ExtraCharge,
                line.Product.TaxPercentage,
                commandItem.Hold));
        }

        // Only commands whose every item materialized reach Accept, which can still reject on
        // totals, campaign rules or payment.
        return Accept(context, kernelInputHash, order, addedLinesBuilder.ToImmutable(), catalog, activeCampaignLedger);
    }

    /// <summary>
    /// Builds the accepted result from the validated lines. Range, campaign and payment rules can
    /// still turn it into a non-accepted result, which carries the already computed input hash.
    /// </summary>
    private static PosOrderItemAddResult Accept(
        PosKernelExecutionContext context,
        string kernelInputSha256,
        PosOpenOrderSnapshot order,
        ImmutableArray<PosOrderItemAddLineResult> addedLines,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot? campaignLedger)
    {
        decimal totalAmount;
        try
        {
            // Decimal addition throws OverflowException on overflow rather than wrapping, which is
            // mapped to the same out-of-range rejection as the explicit check below.
            totalAmount = RoundMoney(order.TotalAmount + addedLines.Sum(line => line.TotalPrice));
        }
        catch (OverflowException)
        {
            return Reject(kernelInputSha256, order, "order-total-out-of-range",
                "The resulting order total exceeds the persisted money range.");
        }
        // Catches sums that stay representable but exceed the persisted ceiling, for example an
        // existing total near the ceiling plus one more line.
        if (!IsMoneyInRange(totalAmount))
            return Reject(kernelInputSha256, order, "order-total-out-of-range",
                "The resulting order total exceeds the persisted money range.");

        // Added lines are appended after the existing lines, in command order.
        var resultingItems = order.Items.AddRange(addedLines.Select(ToSnapshot));

        // With no ledger this zero matches the stored value, because any non-zero discount without
        // a ledger was already routed online.
        var discountAmount = 0m;
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null;
        if (campaignLedger is not null)
        {
            // Repricing sees the full resulting line list and the new pre-discount total, not only
            // the added lines.
            var repricing = PosOrderCampaignRepricing.Reprice(
                context, order, catalog, campaignLedger, resultingItems, totalAmount);
            if (!repricing.Accepted)
            {
                var code = repricing.RejectionCode ?? "campaign-repricing-unavailable";
                var message = repricing.RejectionMessage ?? "Campaign could not be repriced.";
                // Only this exact code becomes an online referral; any other code, including the
                // fallback, is a rejection.
                return code == "campaign-cloud-evaluation-required"
                    ? RequiresOnline(kernelInputSha256, order, code, message)
                    : Reject(kernelInputSha256, order, code, message);
            }

            // A present manual discount is recomputed against the new total; an absent one
            // contributes nothing.
            decimal? manualDiscount = campaignLedger.ManualDiscount?.Reprice(totalAmount);
            discountAmount = repricing.TotalDiscountAmount + manualDiscount.GetValueOrDefault();
            // A null manual discount does not match the pattern, so only a present non-positive
            // one rejects. Example: campaign 120 against a total of 100 rejects, as does campaign
            // 30 with a manual discount of 0.
            if (discountAmount > totalAmount || manualDiscount is <= 0m)
                return Reject(kernelInputSha256, order, "discount-exceeds-order-total",
                    "The existing discount exceeds the changed order total.");

            campaignRepricing = PosOrderCampaignRepricing.CreateResult(campaignLedger, repricing, manualDiscount);
        }

        // Without a ledger the whole total is taxable; with one, the rounded difference after
        // discount. Example: 100.00 - 12.50 gives 87.50.
        var taxableTotal = campaignLedger is null ? totalAmount : RoundMoney(totalAmount - discountAmount);
        var taxResult = PosOrderTaxCalculator.Calculate(
            taxableTotal, PosOrderTaxCalculator.Lines(resultingItems),
            context.Policy.DefaultTaxPercentage, context.Policy.TaxIncludedInPrices);
        // Tax-exclusive policies can push the final amount above the total, so it is range-checked
        // separately.
        if (!IsMoneyInRange(taxResult.FinalAmount))
            return Reject(
                kernelInputSha256,
                order,
                "order-total-out-of-range",
                "The resulting final amount exceeds the persisted money range.");

        // Applies only to campaign repricing with prior payment, and requires the final amount to
        // stay strictly above it. Example: paid 50.00 with final 50.00 rejects.
        if (campaignLedger is not null && order.AmountPaid > 0m && taxResult.FinalAmount <= order.AmountPaid)
            return Reject(kernelInputSha256, order, "paid-amount-floor",
                "The order total must remain above the collected payment.");

        // Held lines alone do not count as kitchen work. An all-held addition keeps the current
        // status and emits no kitchen event.
        var kitchenWorkAdded = addedLines.Any(line => !line.IsHeld);
        // ReopenedStatus moves Ready or Delivered back to New when the kitchen module is on. With
        // only delivery on, Delivered becomes Ready. Every other status is kept.
        var status = kitchenWorkAdded ? ReopenedStatus(order.Status, context.Policy) : order.Status;
        // The record copy keeps every other snapshot field. Change is reset to 0, which earlier
        // guards already required of the stored order, and the amount due is recomputed as final
        // minus paid.
        var resultingOrder = order with
        {
            Version = order.Version + 1,
            Status = status,
            TotalAmount = totalAmount,
            DiscountAmount = discountAmount,
            TaxAmount = taxResult.TaxAmount,
            FinalAmount = taxResult.FinalAmount,
            AmountPaid = order.AmountPaid,
            AmountDue = RoundMoney(taxResult.FinalAmount - order.AmountPaid),
            ChangeAmount = 0m,
            Items = resultingItems
        };

        // This path never emits stock movements; the empty array still enters the result hash.
        var stockIntents = ImmutableArray<PosStockMovementIntent>.Empty;
        // The raw order type is safe to compare here because HasValidOrderType only accepted
        // exact-case values.
        var sideEffects = BuildSideEffectIntents(context, order.OrderType, order.OrderStableSyncId, kitchenWorkAdded);
        // The campaign payload shape is used only when repricing produced a result, so
        // non-campaign hashes keep their original member set.
        var kernelResultHash = ComputeKernelResultHash(
            kernelInputSha256,
            PosOrderItemAddDisposition.Accepted,
            null,
            resultingOrder,
            addedLines,
            stockIntents,
            sideEffects,
            campaignRepricing);

        // Previous version is the snapshot version and resulting version is one higher, so callers
        // can apply the result against that exact predecessor.
        return new PosOrderItemAddResult(
            PosOrderItemAddDisposition.Accepted,
            null,
            null,
            kernelInputSha256,
            kernelResultHash,
            order.OrderStableSyncId,
            order.Version,
            resultingOrder.Version,
            resultingOrder.TotalAmount,
            resultingOrder.DiscountAmount,
            resultingOrder.TaxAmount,
            resultingOrder.FinalAmount,
            resultingOrder.AmountPaid,
            resultingOrder.AmountDue,
            resultingOrder.ChangeAmount,
            resultingOrder.Status,
            addedLines,
            stockIntents,
            sideEffects,
            resultingOrder)
        {
            CampaignRepricing = campaignRepricing
        };
    }

    /// <summary>
    /// Positional construction, so the argument order must match the record's parameter order
    /// exactly. Several adjacent slots share types and would compile if swapped. The literal 0m, 1
    /// and null slots are fixed values for every appended line.
    /// </summary>
    private static PosOpenOrderItemSnapshot ToSnapshot(PosOrderItemAddLineResult line) => new(
        line.OrderItemStableSyncId,
        line.Quantity,
        0m,
        line.TotalPrice,
        line.Status,
        line.PreparationStatus,
        line.IsPreparationWorkflowBypassed,
        line.ProductStableSyncId,
        line.ProductName,
        line.VariantStableSyncId,
        line.VariantName,
        line.SelectedOptions,
        line.UnitPrice,
        line.OptionsExtraPerUnit,
        line.Notes,
        line.CreatedAtUtc,
        null,
        line.ExtraChargePerUnit,
        1,
        null,
        null,
        null,
        null,
        null,
        null,
        line.TaxPercentage,
        line.IsHeld,
        null);

    // A paid/refunded order has no kitchen bus to reopen. Its derived status remains
    // terminal; the appended line still carries its exact own financial snapshot.
    internal static string ReopenedStatus(string status, PosKernelBusinessPolicy policy)
        => status switch
        {
            "Ready" or "Delivered" when policy.KitchenModuleEnabled => "New",
            "Delivered" when policy.DeliveryModuleEnabled => "Ready",
            _ => status
        };

    // The server never enqueues print/KDS work in its local transaction. These are
    // durable hints for future branch orchestration and reconciliation diagnostics.
    private static ImmutableArray<PosSideEffectIntent> BuildSideEffectIntents(
        PosKernelExecutionContext context,
        string orderType,
        string orderStableSyncId,
        bool kitchenWorkAdded)
    {
        // Ordering is fixed so identical inputs give identical arrays and result hashes.
        var builder = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        // Every accepted addition emits this event.
        builder.Add(new PosSideEffectIntent("order.item-added", orderStableSyncId));

        // Needs both an enabled kitchen and at least one non-held line.
        if (context.Policy.KitchenModuleEnabled && kitchenWorkAdded)
            builder.Add(new PosSideEffectIntent("kitchen.order-updated", orderStableSyncId));

        // Emitted for Delivery orders whenever the delivery module is on, even if every added line
        // is held.
        if (orderType == "Delivery" && context.Policy.DeliveryModuleEnabled)
            builder.Add(new PosSideEffectIntent("delivery.order-updated", orderStableSyncId));

        return builder.ToImmutable();
    }

    /// <summary>
    /// Needs a non-null input hash, so it is only used after hashing; earlier failures go through
    /// Reject instead.
    /// </summary>
    private static PosOrderItemAddResult RequiresOnline(
        string kernelInputSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        NonAccepted(
            PosOrderItemAddDisposition.RequiresOnlineEvaluation,
            kernelInputSha256,
            order.OrderStableSyncId,
            order.Version,
            code,
            message);

    /// <summary>
    /// Convenience overload that reads the id and version from the snapshot.
    /// </summary>
    private static PosOrderItemAddResult Reject(
        string? kernelInputSha256,
        PosOpenOrderSnapshot order,
        string code,
        string message) =>
        Reject(kernelInputSha256, order.OrderStableSyncId, order.Version, code, message);

    /// <summary>
    /// Accepts nulls for both the hash and the order id so the pre-validation rejection can use it.
    /// </summary>
    private static PosOrderItemAddResult Reject(
        string? kernelInputSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message) =>
        NonAccepted(
            PosOrderItemAddDisposition.Rejected,
            kernelInputSha256,
            orderStableSyncId,
            previousVersion,
            code,
            message);

    /// <summary>
    /// Non-accepted results carry zero amounts, no status, no order and empty arrays, and both
    /// versions equal the previous version, so nothing advances.
    /// </summary>
    private static PosOrderItemAddResult NonAccepted(
        PosOrderItemAddDisposition disposition,
        string? kernelInputSha256,
        string? orderStableSyncId,
        long previousVersion,
        string code,
        string message)
    {
        var addedLinesResult = ImmutableArray<PosOrderItemAddLineResult>.Empty;
        var stockIntentsResult = ImmutableArray<PosStockMovementIntent>.Empty;
        var sideEffectIntentsResult = ImmutableArray<PosSideEffectIntent>.Empty;
        // Before hashing, no result hash is produced either; both hash fields are null.
        if (kernelInputSha256 is null)
            return new PosOrderItemAddResult(
                disposition,
                code,
                message,
                null,
                null,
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
                addedLinesResult,
                stockIntentsResult,
                sideEffectIntentsResult,
                null);

        // Hashes the disposition and code over empty payloads, so Rejected and RequiresOnline with
        // the same code hash differently.
        var resultHash = ComputeKernelResultHash(
            kernelInputSha256,
            disposition,
            code,
            resultingOrder: null,
            addedLines: addedLinesResult,
            stockIntents: stockIntentsResult,
            sideEffectIntents: sideEffectIntentsResult);

        return new PosOrderItemAddResult(
            disposition,
            code,
            message,
            kernelInputSha256,
            resultHash,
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
            addedLinesResult,
            stockIntentsResult,
            sideEffectIntentsResult,
            null);
    }

    /// <summary>
    /// The &amp;&amp; chain short-circuits, so nulls are found before members are read. IsDefault
    /// catches uninitialized ImmutableArray values, whose enumeration would throw.
    /// </summary>
    private static bool HasValidStructuralInput(
        PosKernelExecutionContext context,
        PosOrderItemAddCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog) =>
        context is not null && context.Policy is not null
        && command is not null && order is not null && catalog is not null
        && !command.Items.IsDefault && !order.Items.IsDefault && !catalog.Products.IsDefault
        && command.Items.All(item => item is not null)
        && order.Items.All(item => item is not null)
        && catalog.Products.All(product => product is not null);

    /// <summary>
    /// Requires a positive BusinessId and a UTC timestamp with offset zero. It also requires a tax
    /// rate from 0 to 100, non-blank identities of at most 256 characters, a canonical GUID
    /// OperationId and a three-letter A–Z currency.
    /// </summary>
    private static bool HasValidExecutionContext(PosKernelExecutionContext context) =>
        !(context.BusinessId <= 0
            || context.CreatedAtUtc.Offset != TimeSpan.Zero
            || context.Policy.DefaultTaxPercentage < 0m || context.Policy.DefaultTaxPercentage > 100m
            || new[]
            {
                context.NodeId,
                context.DeviceId,
                context.UserId,
                context.SnapshotVersion,
                context.OperationId,
                context.IdempotencyKey
            }.Any(value => string.IsNullOrWhiteSpace(value) || value.Length > MaxIdentityLength)
            || context.BranchId is { Length: > MaxIdentityLength }
            || !IsCanonicalStableId(context.OperationId)
            || context.Policy.CurrencyCode is not { Length: 3 } currencyCode
            || !currencyCode.All(character => character is >= 'A' and <= 'Z'));

    private static bool HasValidCommandShape(PosOrderItemAddCommand command)
    {
        // Expected version may be 0 but not negative; item count must be between 1 and 128.
        if (!IsCanonicalStableId(command.OrderStableSyncId) || command.ExpectedOrderVersion < 0
            || command.Items.Length is < 1 or > MaxCommandItems)
            return false;

        foreach (var item in command.Items)
        {
            // Extra charge must be in range and have at most two decimal places. Example: 1.50
            // passes and 1.005 fails, since rounding gives 1.01. Option ids must be canonical,
            // unique and at most 64.
            if (!IsCanonicalStableId(item.OrderItemStableSyncId)
                || !IsCanonicalStableId(item.ProductStableSyncId)
                || !IsOptionalCanonicalStableId(item.VariantStableSyncId)
                || item.Quantity <= 0m || item.Quantity > MaxQuantity
                || !IsMoneyInRange(item.ExtraCharge) || !HasPersistedMoneyScale(item.ExtraCharge)
                || item.OptionStableSyncIds.IsDefault || item.OptionStableSyncIds.Length > MaxOptionsPerItem
                || item.OptionStableSyncIds.Any(option => !IsCanonicalStableId(option))
                || item.OptionStableSyncIds.Distinct(StringComparer.Ordinal).Count()
                    != item.OptionStableSyncIds.Length
                || !HasValidNotes(item.Notes))
                return false;
        }

        return true;
    }

    private static bool HasValidOrderShape(PosOpenOrderSnapshot order)
    {
        // Only checks length for the currency; case is caught later by the currency comparison.
        if (!IsLowercaseSha256(order.SnapshotHash) || !IsCanonicalStableId(order.OrderStableSyncId)
            || !IsOptionalCanonicalStableId(order.TableStableSyncId) || order.Version < 0
            || string.IsNullOrWhiteSpace(order.Status)
            || order.CurrencyCode is not { Length: 3 })
            return false;

        // Duplicate existing line ids make the snapshot invalid.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in order.Items)
        {
            // Paid quantity must lie between 0 and the line quantity.
            if (!IsCanonicalStableId(item.OrderItemStableSyncId)
                || !identifiers.Add(item.OrderItemStableSyncId)
                || item.Quantity <= 0m || item.QuantityPaid < 0m || item.QuantityPaid > item.Quantity
                || !IsMoneyInRange(item.TotalPrice)
                || item.SelectedOptions.IsDefault
                || item.SelectedOptions.Any(option => option is null))
                return false;
        }

        return true;
    }

    private static bool HasValidCatalogShape(PosCatalogSnapshot catalog)
    {
        // The catalog hash must be 64 lowercase hex characters.
        if (!IsLowercaseSha256(catalog.SnapshotHash))
            return false;

        var productIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var product in catalog.Products)
        {
            // Product ids must be unique across the catalog. All three price columns and the tax
            // rate are validated even though a given order type may use only one price.
            if (!IsCanonicalStableId(product.StableSyncId)
                || !productIds.Add(product.StableSyncId)
                || string.IsNullOrWhiteSpace(product.Name)
                || product.Variants.IsDefault || product.OptionGroups.IsDefault
                || !IsMoneyInRange(product.UnitPrice)
                || !IsMoneyInRange(product.TakeAwayPrice)
                || !IsMoneyInRange(product.DeliveryPrice)
                || !PosOrderTaxCalculator.IsValidRate(product.TaxPercentage))
                return false;

            // Variant ids need only be unique within one product.
            var variantIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var variant in product.Variants)
            {
                if (!IsCanonicalStableId(variant.StableSyncId)
                    || !variantIds.Add(variant.StableSyncId)
                    || string.IsNullOrWhiteSpace(variant.Name)
                    || variant.UnitPriceOverride is { } variantPrice
                    && !IsMoneyInRange(variantPrice))
                    return false;
            }

            // Group ids are tracked per product. Option ids share one set across all groups of the
            // product, so the same option id in two groups fails.
            var groupIds = new HashSet<string>(StringComparer.Ordinal);
            var optionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var group in product.OptionGroups)
            {
                // Requires 0 <= Minimum <= Maximum <= option count. Example: 3 options with
                // Maximum 4 fails.
                if (!IsCanonicalStableId(group.StableSyncId)
                    || !groupIds.Add(group.StableSyncId)
                    || string.IsNullOrWhiteSpace(group.Name)
                    || group.Options.IsDefault
                    || group.MinimumSelections < 0
                    || group.MaximumSelections < group.MinimumSelections
                    || group.MaximumSelections > group.Options.Length)
                    return false;

                foreach (var option in group.Options)
                {
                    // Deltas may be negative, but their magnitude may not exceed the money
                    // ceiling.
                    if (!IsCanonicalStableId(option.StableSyncId)
                        || !optionIds.Add(option.StableSyncId)
                        || string.IsNullOrWhiteSpace(option.Name)
                        || option.PriceDelta < -MaxPersistedMoney || option.PriceDelta > MaxPersistedMoney)
                        return false;
                }
            }
        }

        return true;
    }

    private static bool HasValidOrderType(PosOpenOrderSnapshot order, out string normalizedOrderType)
    {
        // Matching is exact and case-sensitive; "dinein" maps to the empty string and fails.
        normalizedOrderType = order.OrderType switch
        {
            "DineIn" => "DineIn",
            "TakeAway" => "TakeAway",
            "Delivery" => "Delivery",
            _ => string.Empty
        };

        // An empty result means the type was unrecognized.
        if (normalizedOrderType.Length == 0)
            return false;

        // DineIn requires a table and the other two types forbid one.
        return normalizedOrderType == "DineIn"
            ? order.TableStableSyncId is not null
            : order.TableStableSyncId is null;
    }

    /// <summary>
    /// The switch default is unreachable after normalization but keeps unknown types disallowed.
    /// </summary>
    private static bool IsOrderTypeAllowed(string orderType, PosKernelBusinessPolicy policy)
        => orderType switch
        {
            "DineIn" => policy.AllowDineIn,
            "TakeAway" => policy.AllowTakeAway,
            "Delivery" => policy.AllowDelivery,
            _ => false
        };

    private static bool HasValidAppendFinancialSnapshot(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order,
        bool hasCampaignRepricing = false)
    {
        // Every stored money field must be non-negative and within the ceiling.
        if (!IsMoneyInRange(order.TotalAmount) || !IsMoneyInRange(order.DiscountAmount)
            || !IsMoneyInRange(order.TaxAmount) || !IsMoneyInRange(order.FinalAmount)
            || !IsMoneyInRange(order.AmountPaid) || !IsMoneyInRange(order.AmountDue)
            || !IsMoneyInRange(order.ChangeAmount))
            return false;

        decimal itemTotal;
        // Overflow while summing line totals means the snapshot cannot be consistent.
        try { itemTotal = RoundMoney(order.Items.Sum(item => item.TotalPrice)); }
        catch (OverflowException) { return false; }
        // Line totals must sum to the stored total after two-decimal rounding.
        if (itemTotal != RoundMoney(order.TotalAmount)) return false;

        // Alternative consistency rule used only for campaign repricing with tax-included prices.
        // Stored tax must equal tax recomputed on the total, and final must equal total minus
        // discount.
        var campaignTotalsConsistent = hasCampaignRepricing
            && context.Policy.TaxIncludedInPrices
            && RoundMoney(order.TaxAmount) == PosOrderTaxCalculator.Calculate(
                order.TotalAmount,
                PosOrderTaxCalculator.Lines(order.Items),
                context.Policy.DefaultTaxPercentage,
                true).TaxAmount
            && RoundMoney(order.FinalAmount) == RoundMoney(order.TotalAmount - order.DiscountAmount);

        // A positive paid amount needs payment history. A zero paid amount needs every line's paid
        // quantity at zero. Due must equal final minus paid, and change must be exactly zero.
        return PosOrderTaxCalculator.HasValidLineRates(order.Items)
               && (PosOrderTaxCalculator.HasConsistentStoredTotals(order) || campaignTotalsConsistent)
               && order.DiscountAmount <= order.TotalAmount
               && order.AmountPaid <= order.FinalAmount
               && (order.AmountPaid == 0m || order.HasPaymentHistory)
               && (order.AmountPaid > 0m || order.Items.All(item => item.QuantityPaid == 0m))
               && RoundMoney(order.AmountDue) == RoundMoney(order.FinalAmount - order.AmountPaid)
               && order.ChangeAmount == 0m;
    }

    /// <summary>
    /// Because this runs before the consistency check, an inconsistent refunded order is sent
    /// online here instead of being rejected.
    /// </summary>
    private static bool HasUnsupportedAppendFinancialState(
        PosKernelExecutionContext context,
        PosOpenOrderSnapshot order,
        bool hasCampaignRepricing = false)
    {
        // A prepaid order or non-zero change goes online regardless of refund history.
        return order.IsPrePaid
            || order.ChangeAmount != 0m
            || (order.HasRefundHistory && !HasValidAppendFinancialSnapshot(context, order, hasCampaignRepricing));
    }

    /// <summary>
    /// Notes may be null. Otherwise they must be at most 2000 characters and NFC-normalized, with
    /// no control characters except tab, line feed and carriage return.
    /// </summary>
    private static bool HasValidNotes(string? notes)
    {
        if (notes is null) return true;
        return notes.Length <= MaxNotesLength
            && notes.IsNormalized(NormalizationForm.FormC)
            && notes.All(character => !char.IsControl(character) || character is '\t' or '\n' or '\r');
    }

    private static string ComputeKernelInputHash(
        PosKernelExecutionContext context,
        PosOrderItemAddCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot? campaignLedger = null)
    {
        // Without a ledger, only products referenced by the command are bound into the hash, so
        // unrelated catalog edits leave it unchanged.
        var referencedProductIds = command.Items.Select(item => item.ProductStableSyncId)
            .ToHashSet(StringComparer.Ordinal);
        // Sorting by id ordinally makes the hash independent of catalog order.
        var identityBoundCatalog = ImmutableArray.ToImmutableArray(
            catalog.Products.Where(product => referencedProductIds.Contains(product.StableSyncId))
                .OrderBy(product => product.StableSyncId, StringComparer.Ordinal));
        // With a ledger, the hash binds every product in sorted order plus the campaigns and the
        // ledger itself.
        if (campaignLedger is not null)
        {
            // The timestamp goes through the deterministic formatter rather than default
            // serialization so equal instants always hash to the same text.
            var campaignPayload = JsonSerializer.Serialize(new
            {
                context.BusinessId, context.BranchId, context.NodeId, context.DeviceId, context.UserId,
                context.EngineVersion, context.ContractVersion, context.SnapshotVersion,
                context.OperationId, context.IdempotencyKey,
                createdAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
                policy = context.Policy, command, order,
                catalog = new
                {
                    catalog.SnapshotHash,
                    catalog.HasConfiguredCampaigns,
                    products = ImmutableArray.ToImmutableArray(
                        catalog.Products.OrderBy(product => product.StableSyncId, StringComparer.Ordinal)),
                    catalog.Campaigns
                },
                campaignLedger
            });
            return DeterministicPayloadV1.Create(campaignPayload).Sha256Hex;
        }

        // Same envelope as the campaign payload, but with the narrowed product list and no
        // campaigns or ledger.
        var canonicalPayload = JsonSerializer.Serialize(new
        {
            context.BusinessId, context.BranchId, context.NodeId, context.DeviceId, context.UserId,
            context.EngineVersion, context.ContractVersion, context.SnapshotVersion,
            context.OperationId, context.IdempotencyKey,
            createdAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            policy = context.Policy, command, order,
            catalog = new { catalog.SnapshotHash, catalog.HasConfiguredCampaigns, products = identityBoundCatalog }
        });
        return DeterministicPayloadV1.Create(canonicalPayload).Sha256Hex;
    }

    private static string ComputeKernelResultHash(
        string? kernelInputSha256,
        PosOrderItemAddDisposition disposition,
        string? rejectionCode,
        PosOpenOrderSnapshot? resultingOrder,
        ImmutableArray<PosOrderItemAddLineResult> addedLines,
        ImmutableArray<PosStockMovementIntent> stockIntents,
        ImmutableArray<PosSideEffectIntent> sideEffectIntents,
        PosOrderItemQuantityCampaignRepricingResult? campaignRepricing = null)
    {
        // Adds the repricing result only when present, so non-campaign result hashes keep their
        // shape.
        if (campaignRepricing is not null)
        {
            var campaignPayload = JsonSerializer.Serialize(new
            {
                kernelInputSha256,
                disposition = disposition.ToString(),
                rejectionCode,
                resultingOrder,
                addedLines,
                stockIntents,
                sideEffectIntents,
                campaignRepricing
            });
            return DeterministicPayloadV1.Create(campaignPayload).Sha256Hex;
        }

        var canonicalPayload = JsonSerializer.Serialize(new
        {
            kernelInputSha256,
            disposition = disposition.ToString(),
            rejectionCode,
            resultingOrder,
            addedLines,
            stockIntents,
            sideEffectIntents
        });
        return DeterministicPayloadV1.Create(canonicalPayload).Sha256Hex;
    }

    /// <summary>
    /// A null value is allowed; a present one must be canonical.
    /// </summary>
    private static bool IsOptionalCanonicalStableId(string? value) =>
        value is null || IsCanonicalStableId(value);

    /// <summary>
    /// Round-tripping through the "D" format accepts only lowercase hyphenated GUID text and
    /// rejects the all-zero GUID. Example: the same GUID in uppercase parses but fails the ordinal
    /// comparison.
    /// </summary>
    private static bool IsCanonicalStableId(string value) =>
        value is not null
        && Guid.TryParseExact(value, "D", out var parsed)
        && parsed != Guid.Empty
        && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Exactly 64 characters from 0–9 and a–f; uppercase hex fails.
    /// </summary>
    private static bool IsLowercaseSha256(string value) =>
        value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Money is non-negative; zero is allowed.
    /// </summary>
    private static bool IsMoneyInRange(decimal value) =>
        value >= 0m && value <= MaxPersistedMoney;

    /// <summary>
    /// True when rounding to two places changes nothing.
    /// </summary>
    private static bool HasPersistedMoneyScale(decimal value) =>
        value == Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
