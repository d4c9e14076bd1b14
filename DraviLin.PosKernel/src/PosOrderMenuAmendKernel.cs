/*
 * Decides whether a requested change to one menu instance on an open order can be applied offline,
 * and if so builds the next order snapshot. The change is one of three kinds: adding a new
 * instance, swapping components, or cancelling the whole instance. Amend runs its gates in a fixed
 * order: structural and boundary checks, hashing of the inputs, then policy, status, delivery and
 * ledger gates. It then classifies the command, checks each removed line for locks, materializes
 * the composition against the catalog, prices the added lines, and recomputes totals and tax.
 * Every early exit goes through Reject or RequiresOnline, which echo the unchanged version and
 * carry no next order. An accepted result bumps the version by one, zeroes removed lines in place,
 * appends added lines, and binds everything to the input hash through a result hash.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Pure deterministic POS menu addition, component replacement, and full-menu cancellation.
/// All callers provide an order, the signed catalog it was priced from, and a
/// pre-bound execution context. Contains no IO, clock or repository access.
/// </summary>
public static class PosOrderMenuAmendKernel
{
    /// <summary>
    /// Amend rejects any context whose engine and contract version strings differ from these two
    /// constants.
    /// </summary>
    public const string EngineVersion = "pos-order-menu-amend-kernel-v1";
    public const string ContractVersion = "pos-order-menu-amend-v1";
    /// <summary>
    /// Recorded as the reason on every line removed by a component swap; a cancellation records the
    /// command's own reason instead.
    /// </summary>
    public const string AmendmentReason = "MenuAmendment";
    /// <summary>
    /// The paid-line code is returned by three separate checks, and the prepared-component code by
    /// the per-child lock check below.
    /// </summary>
    public const string PaidMenuLockedCode = "menu-paid-locked";
    public const string PreparedComponentLockedCode = "menu-child-locked";
    /// <summary>
    /// Caps added lines at 20 and removed ids at 21; the extra removed slot lets a cancellation
    /// list the header plus 20 children.
    /// </summary>
    public const int MaximumLines = 20;
    private const int MaximumOptionsPerItem = 64;
    private const int MaximumNotesLength = 2000;
    private const int MaximumReasonLength = 256;
    /// <summary>
    /// Upper bound for line prices, totals and final amounts; anything above it is rejected rather
    /// than clamped.
    /// </summary>
    private const decimal MaxMoney = 999_999_999_999_999.99m;
    /// <summary>
    /// Order statuses that may proceed offline. A status that is in neither this set nor
    /// TerminalStatuses is routed online instead of being rejected.
    /// </summary>
    private static readonly ImmutableHashSet<string> AcceptedStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal,
        ["New", "Pending", "Processing", "InProgress", "Ready", "Delivered", "PartiallyPaid"]);
    /// <summary>
    /// Checked before AcceptedStatuses, so a terminal status is rejected outright even if a later
    /// gate would have routed it online.
    /// </summary>
    private static readonly ImmutableHashSet<string> TerminalStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal,
        ["Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged", "Paid", "Closed"]);
    /// <summary>
    /// Delivery statuses past the item-edit boundary; any of these rejects a delivery order's menu
    /// change.
    /// </summary>
    private static readonly ImmutableHashSet<string> LockedDeliveryStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal,
        ["PickedUp", "OnTheWay", "OutForDelivery", "HandedOver", "Delivered", "Cancelled"]);
    /// <summary>
    /// For a delivery order, only these statuses or a null status stay offline; any other status
    /// routes online.
    /// </summary>
    private static readonly ImmutableHashSet<string> EditableDeliveryStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal,
        ["Preparing", "Assigned", "ReadyForPickup"]);

    /// <summary>
    /// Gate order matters. The two structural rejections carry no input hash because the inputs may
    /// be unusable. Every later non-accepted result is bound to that hash, and the command's
    /// version must equal the snapshot's for anything to be accepted.
    /// </summary>
    public static PosOrderMenuAmendResult Amend(
        PosKernelExecutionContext context,
        PosOrderMenuAmendCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog)
    {
        // Catches null references and default immutable arrays before anything enumerates them;
        // order may itself be null here, so no order id or version is echoed.
        if (!HasStructuralInput(context, command, order, catalog))
            return Reject(null, null, 0, "invalid-kernel-input", "The menu change input is invalid.");
        // Past the structural check, the order is known to be non-null, so its id and version are
        // echoed even though no input hash exists yet.
        if (context.EngineVersion != EngineVersion || context.ContractVersion != ContractVersion
            || !HasCanonicalContext(context) || !HasValidCommandShape(command))
            return Reject(null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "The menu change boundary is invalid.");

        // Computed before any policy gate, so every later non-accepted result records exactly
        // which inputs produced it.
        var inputSha = InputHash(context, command, order, catalog);
        if (!context.Policy.PosModuleEnabled)
            return Reject(inputSha, order, "pos-module-disabled", "The signed business policy disables POS operations.");
        // Any branch-scoped context goes online, whatever the command contains.
        if (context.BranchId is not null)
            return RequiresOnline(inputSha, order, "branch-offline-unsupported", "Branch-scoped menu changes require current Cloud authority.");
        // Concurrency binding: the command must target this exact snapshot version. long.MaxValue
        // is refused because the accepted path adds one with checked arithmetic.
        if (command.OrderStableSyncId != order.OrderStableSyncId
            || command.ExpectedOrderVersion != order.Version
            || order.Version is long.MaxValue)
            return Reject(inputSha, order, "order-binding-invalid", "The signed order snapshot does not match the menu command.");
        if (TerminalStatuses.Contains(order.Status))
            return Reject(inputSha, order, "order-menu-amend-locked", "A terminal order's menu cannot be changed.");
        if (!AcceptedStatuses.Contains(order.Status))
            return RequiresOnline(inputSha, order, "order-state-online-required", "This order state is outside the proven offline menu profile.");
        if (order.IsDeliveryWorkflowBypassed)
            return RequiresOnline(inputSha, order, "delivery-bypass-online-required", "Delivery workflow bypass provenance requires online evaluation.");
        // A delivered flag or a locked delivery status rejects the change. An unknown status
        // routes online, and a null delivery status passes both checks.
        if (order.OrderType == "Delivery")
        {
            if (order.IsActuallyDelivered || (order.DeliveryStatus is not null && LockedDeliveryStatuses.Contains(order.DeliveryStatus)))
                return Reject(inputSha, order, "delivery-item-edit-locked", "The delivery has advanced beyond the item-edit boundary.");
            if (order.DeliveryStatus is not null && !EditableDeliveryStatuses.Contains(order.DeliveryStatus))
                return RequiresOnline(inputSha, order, "delivery-state-online-required", "This delivery workflow state is outside the proven offline profile.");
        }
        // Routed online because the accepted path writes DiscountAmount as zero and recomputes
        // totals without any discount.
        if (order.DiscountAmount != 0)
            return RequiresOnline(inputSha, order, "discount-repricing-online-required", "Discounted orders require current Cloud repricing.");
        // Prepayment or a non-zero change amount always routes online. Refund history routes
        // online only when the ledger also fails ValidOrder; an inconsistent order without refund
        // history is rejected on the next gate instead.
        if (order.IsPrePaid || order.ChangeAmount != 0 || (order.HasRefundHistory && !ValidOrder(order, context.Policy)))
            return RequiresOnline(inputSha, order, "financial-ledger-online-required", "Change, prepayment, or an inconsistent refund ledger requires online evaluation.");
        if (!ValidOrder(order, context.Policy))
            return Reject(inputSha, order, "order-binding-invalid", "The signed order totals are internally inconsistent.");

        // The instance's live lines are those with positive quantity, a status other than
        // Cancelled, and the command's instance number.
        var instanceItems = order.Items.Where(item => item.MenuInstance == command.MenuInstance && IsLive(item)).ToArray();
        // An instance number already used by lines of a different menu is rejected, so one
        // instance never mixes menus.
        if (instanceItems.Any(item => item.MenuStableSyncId != command.MenuStableSyncId))
            return Reject(inputSha, order, "menu-instance-invalid", "A menu instance must bind exactly one signed menu.");
        // Headers are the lines with no product id, and children are the rest. ValidOrder has
        // already proven item ids unique, so ToDictionary cannot meet a duplicate key.
        var headers = instanceItems.Where(item => item.ProductStableSyncId is null).ToArray();
        var children = instanceItems.Where(item => item.ProductStableSyncId is not null)
            .ToDictionary(item => item.OrderItemStableSyncId, StringComparer.Ordinal);
        // HasValidCommandShape has already proven these ids distinct, so the set count equals the
        // command's array length.
        var removedIds = command.RemovedOrderItemStableSyncIds.ToHashSet(StringComparer.Ordinal);
        PosOrderMenuAmendKind kind;
        PosOpenOrderItemSnapshot? cancelledHeader = null;
        // A header id in the command means a new instance. The instance number must have no live
        // lines, nothing may be removed, and at least one component must be added.
        if (command.HeaderOrderItemStableSyncId is not null)
        {
            if (instanceItems.Length != 0)
                return Reject(inputSha, order, "menu-instance-conflict", "The order already has this menu instance.");
            if (removedIds.Count != 0 || !command.AddedItems.Any())
                return Reject(inputSha, order, "invalid-kernel-input", "A new menu adds its full composition and removes nothing.");
            kind = PosOrderMenuAmendKind.NewInstance;
        }
        else
        {
            // For a swap or a cancellation, the saved instance must have exactly one live header.
            if (headers.Length != 1)
                return Reject(inputSha, order, "menu-instance-missing", "The saved menu instance is not present in the order.");
            // Removing the header makes the command a cancellation. It then must add nothing and
            // remove exactly the header plus every live child. Example: header H with children A
            // and B needs removed {H, A, B}, a count of 3, which equals 2 + 1.
            if (removedIds.Contains(headers[0].OrderItemStableSyncId))
            {
                cancelledHeader = headers[0];
                if (command.AddedItems.Any() || removedIds.Count != children.Count + 1
                    || !children.Keys.All(removedIds.Contains))
                    return Reject(inputSha, order, "menu-cancellation-incomplete", "A menu is cancelled with all of its live components.");
                if (command.CancellationReason is null)
                    return Reject(inputSha, order, "invalid-reason", "A menu cancellation requires a reason.");
                kind = PosOrderMenuAmendKind.Cancellation;
            }
            else
            {
                // Neither a header id nor a removed header leaves a swap, which must both remove
                // and add at least one component.
                if (removedIds.Count == 0 || !command.AddedItems.Any())
                    return Reject(inputSha, order, "invalid-kernel-input", "A component swap removes and adds components.");
                kind = PosOrderMenuAmendKind.Amendment;
            }
        }
        // A paid line is an immutable commercial promise. Cancellation is the broadest
        // mutation, so the same predicate deliberately covers item amendment as well.
        if (kind is PosOrderMenuAmendKind.Amendment or PosOrderMenuAmendKind.Cancellation
            && instanceItems.Any(item => item.QuantityPaid != 0))
            return Reject(inputSha, order, PaidMenuLockedCode, "A menu with a paid line cannot be changed or cancelled.");
        // A new instance has no removed ids, so this loop only runs for swaps and cancellations.
        // Each removed child must belong to this instance, be unpaid, and pass the
        // unprepared-whole-line test.
        foreach (var removedId in removedIds)
        {
            // For a swap cancelledHeader is null, so this comparison is false and every removed id
            // is treated as a child.
            if (cancelledHeader?.OrderItemStableSyncId == removedId)
            {
                if (cancelledHeader.QuantityPaid != 0)
                    return Reject(inputSha, order, PaidMenuLockedCode, "A paid menu cannot be cancelled.");
                continue;
            }
            // Ids from another instance, header ids in a swap, and ids of dead lines all fail this
            // lookup and are rejected.
            if (!children.TryGetValue(removedId, out var child))
                return Reject(inputSha, order, "menu-child-missing", "A removed component is not a live part of this menu.");
            if (child.QuantityPaid != 0)
                return Reject(inputSha, order, PaidMenuLockedCode, "A paid menu component cannot be removed.");
            // Only a known-safe whole, unprepared component can be removed offline.
            // Quantity splits, other item states, and preparation bypasses are refused
            // instead of being guessed locally.
            if (child.Quantity != 1m || child.Status is not "Pending"
                || !PosOrderItemPreparationRule.IsUnprepared(
                    child.PreparationStatus,
                    child.IsPreparationWorkflowBypassed,
                    context.Policy.KitchenModuleEnabled))
                return Reject(inputSha, order, PreparedComponentLockedCode, "A prepared menu component cannot be removed.");
        }

        // The cancellation must leave at least one live line elsewhere in the order, otherwise it
        // is rejected.
        if (kind == PosOrderMenuAmendKind.Cancellation && !order.Items.Any(item => IsLive(item) && !removedIds.Contains(item.OrderItemStableSyncId)))
            return Reject(inputSha, order, "order-would-be-empty", "Cancelling the only menu of an order is a full order cancellation.");
        // Compared against every order line, including cancelled ones, so reusing the id of a dead
        // line also conflicts.
        var existingItemIds = order.Items.Select(item => item.OrderItemStableSyncId).ToHashSet(StringComparer.Ordinal);
        if (command.AddedItems.Any(item => existingItemIds.Contains(item.OrderItemStableSyncId))
            || command.HeaderOrderItemStableSyncId is not null && existingItemIds.Contains(command.HeaderOrderItemStableSyncId))
            return Reject(inputSha, order, "order-item-identity-conflict", "An added menu line identity already exists in the order.");

        PosCatalogMenuSnapshot? menu = null;
        var productsById = catalog.Products.ToDictionary(product => product.StableSyncId, StringComparer.Ordinal);
        // Sorted ordinally, so materialization does not depend on the order's item order. These
        // children fill the first positions of childCommands, which the pricing loop below depends
        // on.
        var retainedChildren = children.Values
            .Where(item => !removedIds.Contains(item.OrderItemStableSyncId))
            .OrderBy(item => item.OrderItemStableSyncId, StringComparer.Ordinal)
            .ToArray();
        PosOrderMenuMaterializationOutcome? materialization = null;
        // A cancellation skips the catalog entirely, so a menu that is no longer in the catalog
        // can still be cancelled.
        if (kind is not PosOrderMenuAmendKind.Cancellation)
        {
            // Every menu in the catalog must have a valid shape, not just the one selected; a
            // default array is rejected here.
            if (catalog.Menus.IsDefault || catalog.Menus.Any(candidate => !PosOrderMenuMaterializer.IsValidMenuShape(candidate)))
                return Reject(inputSha, order, "invalid-menu-catalog", "The signed menu catalog shape is invalid.");
            var selectedMenus = catalog.Menus.Where(candidate => candidate.StableSyncId == command.MenuStableSyncId).ToArray();
            // Exactly one entry with the menu's id must exist, and it must be active.
            if (selectedMenus.Length is not 1 || !selectedMenus[0].IsActive)
                return Reject(inputSha, order, "menu-missing", "The menu is missing from the pinned signed catalog.");
            menu = selectedMenus[0];
            // The retained components and the added ones together are materialized as the
            // complete component universe of the instance.
            // Live saved selections must each be representable by the signed catalog.
            var childCommands = new List<PosOrderItemCreateCommand>(retainedChildren.Length + command.AddedItems.Length);
            // Each retained child is rebuilt as a create command. A saved line missing any menu
            // identity field rejects the whole change.
            foreach (var item in retainedChildren)
            {
                if (!TryCreateCompositionChild(item, out var child))
                    return Reject(inputSha, order, "menu-composition-invalid", "A saved menu component has no exact menu identity.");
                childCommands.Add(child);
            }
            // Added components are always quantity 1 with no variant, carrying the instance and
            // menu slot fields from the command.
            foreach (var line in command.AddedItems)
                childCommands.Add(new PosOrderItemCreateCommand(
                    line.ProductStableSyncId, 1m, null, line.OptionStableSyncIds, line.ExtraCharge, line.Notes,
                    command.MenuStableSyncId, command.MenuInstance, line.MenuItemSyncId,
                    line.MenuItemInstanceIndex, line.MenuItemSelectionType, line.MenuChoiceGroupName, false));
            // An InvalidOperationException from the materializer becomes menu-price-invalid; any
            // other exception is not caught here.
            try { materialization = PosOrderMenuMaterializer.MaterializeInstanceChildren(menu, childCommands, productsById); }
            catch (InvalidOperationException)
            {
                return Reject(inputSha, order, "menu-price-invalid", "The signed menu choice price cannot be materialized.");
            }
            // The materializer's own code and message are passed through when present, with
            // fallbacks when they are null.
            if (!materialization.Accepted)
                return Reject(inputSha, order, materialization.RejectionCode ?? "menu-composition-invalid",
                    materialization.RejectionMessage ?? "The menu does not match the signed composition.");
        }
        // Starting state for new lines: Pending with the kitchen module on, ReadyForDelivery with
        // only the delivery module on, and otherwise Delivered and already completed.
        var fulfillmentStatus = context.Policy.KitchenModuleEnabled ? "Pending"
            : context.Policy.DeliveryModuleEnabled ? "ReadyForDelivery" : "Delivered";
        var fulfillmentCompleted = !context.Policy.KitchenModuleEnabled && !context.Policy.DeliveryModuleEnabled;
        var addedHeaders = ImmutableArray.CreateBuilder<PosOrderMenuAmendAddedLineResult>(command.AddedItems.Length);
        var addedItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(command.AddedItems.Length + 1);
        PosOrderMenuAmendHeaderLineResult? createdHeader = null;
        if (kind is PosOrderMenuAmendKind.NewInstance)
        {
            // A new instance gets a header line of quantity 1 priced at the rounded menu price.
            // The same value is used for its unit price and total, so the whole-menu price counts
            // once in the total.
            var headerCatalogPrice = Round(menu!.Price); // Positive whole-menu price is charged once.
            createdHeader = new(command.HeaderOrderItemStableSyncId!, menu.Name,
                headerCatalogPrice, "Pending", fulfillmentStatus, fulfillmentCompleted, context.CreatedAtUtc);
            addedItems.Add(new(command.HeaderOrderItemStableSyncId!, 1m, 0m, headerCatalogPrice,
                "Pending", fulfillmentStatus, fulfillmentCompleted, null, menu.Name,
                null, null, ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty, headerCatalogPrice,
                0m, null, context.CreatedAtUtc, command.MenuStableSyncId,
                0m, 1, null, null, command.MenuInstance, null, null, null, null, false, null));
        }
        // For a cancellation AddedItems is empty, so the null materialization is never read.
        // Otherwise each added line reads the materialized line at offset retainedChildren.Length
        // + index, matching the order of childCommands.
        for (var index = 0; index < command.AddedItems.Length; index++)
        {
            var line = command.AddedItems[index];
            var materialized = materialization!.Lines[retainedChildren.Length + index];
            // Options are priced separately through the line materializer using the order type, at
            // quantity 1 with the command's extra charge.
            var materializedLine = PosOrderLineMaterializer.Materialize(
                order.OrderType,
                new(line.ProductStableSyncId, 1m, null, line.OptionStableSyncIds, line.ExtraCharge),
                productsById);
            if (!materializedLine.Accepted || materializedLine.Value is null)
                return Reject(inputSha, order, materializedLine.RejectionCode ?? "option-selection-invalid",
                    materializedLine.RejectionMessage ?? "The selected options are not valid for the signed catalog.");
            var materializedOption = materializedLine.Value;
            // A single negative option price delta sends the whole change online.
            if (materializedOption.SelectedOptions.Any(option => option.PriceDelta < 0))
                return RequiresOnline(inputSha, order, "catalog-option-adjustment-online-required",
                    "Negative option adjustments require online canonical repricing.");
            decimal paidExtra, paidPerUnit;
            try
            {
                // Example: command extra 1.00 plus catalog extra 0.50 gives paidExtra 1.50; adding
                // options extra 0.75 gives paidPerUnit 2.25. Decimal addition throws
                // OverflowException past the decimal range.
                paidExtra = Round(line.ExtraCharge + materialized.CatalogExtraCharge);
                paidPerUnit = Round(materializedOption.OptionsExtraPerUnit + paidExtra);
            }
            catch (OverflowException)
            {
                return Reject(inputSha, order, "menu-price-out-of-range", "Menu line price exceeds the persisted money range.");
            }
            // Both values must stay within zero and MaxMoney after rounding, otherwise the change
            // is rejected.
            if (paidExtra < 0 || paidExtra > MaxMoney || paidPerUnit < 0 || paidPerUnit > MaxMoney)
                return Reject(inputSha, order, "menu-price-out-of-range", "Menu line price exceeds the persisted money range.");
            addedHeaders.Add(new PosOrderMenuAmendAddedLineResult(line.OrderItemStableSyncId,
                materializedOption.Product.StableSyncId, materializedOption.Product.Name,
                materializedOption.SelectedOptions, materializedOption.OptionsExtraPerUnit,
                materialized.CatalogExtraCharge, line.ExtraCharge, paidExtra, paidPerUnit,
                "Pending", fulfillmentStatus, fulfillmentCompleted, context.CreatedAtUtc));
            // Each added line starts with quantity 1 and nothing paid, under the same fulfillment
            // state and creation time as the header.
            addedItems.Add(new(line.OrderItemStableSyncId, 1m, 0m, paidPerUnit,
                "Pending", fulfillmentStatus, fulfillmentCompleted,
                materializedOption.Product.StableSyncId, materializedOption.Product.Name, null, null,
                materializedOption.SelectedOptions, 0m, materializedOption.OptionsExtraPerUnit,
                line.Notes, context.CreatedAtUtc, command.MenuStableSyncId,
                paidExtra, 1, line.MenuItemSyncId, line.MenuItemInstanceIndex,
                command.MenuInstance, line.MenuItemSelectionType, line.MenuChoiceGroupName,
                null, null, false, null));
        }
        // A cancellation is non-null-checked earlier, so the forgiving operator only covers a
        // reason proven present.
        var removedReason = kind is PosOrderMenuAmendKind.Cancellation
            ? command.CancellationReason!
            : AmendmentReason;
        var removedNotes = kind is PosOrderMenuAmendKind.Cancellation ? command.CancellationNotes : null;
        var cancelledLines = ImmutableArray.CreateBuilder<PosOrderMenuAmendRemovedLineResult>(removedIds.Count);
        var rewrittenItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length + addedItems.Count);
        // Original order is preserved. Removed lines stay as zeroed Cancelled rows rather than
        // being dropped, and their result records the quantity they had before removal.
        foreach (var live in order.Items)
        {
            // Keep unaffected lines in place; cancel only the removed lines.
            if (!removedIds.Contains(live.OrderItemStableSyncId)) rewrittenItems.Add(live);
            else
            {
                rewrittenItems.Add(live with { Quantity = 0m, QuantityPaid = 0m, TotalPrice = 0m, Status = "Cancelled" });
                cancelledLines.Add(new PosOrderMenuAmendRemovedLineResult(
                    live.OrderItemStableSyncId, live.Quantity, removedReason, removedNotes));
            }
        }
        // New lines go after all existing ones, with a new header first because it was added to
        // the builder before its children.
        rewrittenItems.AddRange(addedItems);
        var combinedItems = rewrittenItems.ToImmutable();
        decimal total;
        // Sums TotalPrice over non-cancelled rows, which include the new header and children.
        // Removed rows are excluded both by status and by their zeroed price.
        try { total = Round(combinedItems.Where(item => item.Status != "Cancelled").Sum(item => item.TotalPrice)); }
        catch (OverflowException)
        {
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting total is outside the persisted money range.");
        }
        if (total < 0 || total > MaxMoney)
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting total is outside the persisted money range.");
        // Tax is recomputed over the same non-cancelled rows using the policy's default rate and
        // tax-inclusion flag.
        var tax = PosOrderTaxCalculator.Calculate(
            total,
            PosOrderTaxCalculator.Lines(combinedItems.Where(item => item.Status != "Cancelled")),
            context.Policy.DefaultTaxPercentage,
            context.Policy.TaxIncludedInPrices);
        if (tax.FinalAmount < 0 || tax.FinalAmount > MaxMoney)
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting final amount is outside the persisted money range.");
        // The signed amount already tendered is immutable. Refuse a menu change that
        // would make this admissible kernel produce an internally impossible negative
        // balance; reducing an already-collected order is an explicit online workflow.
        if (Round(tax.FinalAmount) < Round(order.AmountPaid))
            return Reject(inputSha, order, "menu-amend-below-paid-amount", "The change would bring the total below the amount already collected.");
        // A cancellation keeps the status. Otherwise, with the kitchen module on, Ready or
        // Delivered returns to New. With only the delivery module on, Delivered returns to Ready,
        // and any other status is kept.
        var nextOrderStatus = kind is PosOrderMenuAmendKind.Cancellation ? order.Status : order.Status switch
        {
            "Ready" or "Delivered" when context.Policy.KitchenModuleEnabled => "New",
            "Delivered" when context.Policy.DeliveryModuleEnabled => "Ready",
            _ => order.Status,
        };

        // Checked increment cannot overflow because long.MaxValue was refused earlier. Discount
        // and change were gated to zero and are written as zero, and AmountDue is final minus
        // paid.
        var nextOrder = order with
        {
            Version = checked(order.Version + 1),
            Status = nextOrderStatus,
            TotalAmount = total,
            DiscountAmount = 0m,
            TaxAmount = tax.TaxAmount,
            FinalAmount = tax.FinalAmount,
            AmountPaid = order.AmountPaid,
            AmountDue = Round(tax.FinalAmount - order.AmountPaid),
            ChangeAmount = 0m,
            Items = combinedItems,
        };
        // Effects depend only on policy modules and order type, not on the amendment kind.
        var effects = Effects(context, order);
        var addedMenuLines = addedHeaders.ToImmutable();
        // The result hash covers the input hash, so an accepted result is tied to the exact inputs
        // and outputs.
        var resultSha = ResultHash(inputSha, kind, nextOrder, cancelledLines.ToImmutable(), createdHeader, addedMenuLines, effects);
        return new PosOrderMenuAmendResult(PosOrderMenuAmendDisposition.Accepted, null, null, inputSha,
            resultSha, order.OrderStableSyncId, order.Version, nextOrder.Version, kind,
            cancelledLines.ToImmutable(), createdHeader, addedMenuLines, effects, nextOrder);
    }

    /// <summary>
    /// A line counts as live only with positive quantity and a status other than Cancelled; zeroed
    /// cancelled rows fail both tests.
    /// </summary>
    private static bool IsLive(PosOpenOrderItemSnapshot item) => item.Quantity > 0m && item.Status != "Cancelled";

    /// <summary>
    /// Rebuilds a saved child as a create command, so retained components are materialized the same
    /// way as new ones. It keeps the saved quantity and sorts option ids ordinally. The extra
    /// charge is zero and notes are null, so the catalog alone prices retained components.
    /// </summary>
    private static bool TryCreateCompositionChild(PosOpenOrderItemSnapshot item, out PosOrderItemCreateCommand child)
    {
        // Assigned only to satisfy the out parameter; callers read child only when this returns
        // true.
        child = null!;
        if (item.ProductStableSyncId is null || item.MenuStableSyncId is null
            || item.MenuInstance is null || item.MenuItemSyncId is null
            || item.MenuItemInstanceIndex is null || item.MenuItemSelectionType is null || item.SelectedOptions.IsDefault)
            return false;
        child = new PosOrderItemCreateCommand(
            item.ProductStableSyncId,
            item.Quantity,
            item.VariantStableSyncId,
            item.SelectedOptions.Select(option => option.OptionStableSyncId).Order(StringComparer.Ordinal).ToImmutableArray(),
            0m,
            null,
            item.MenuStableSyncId,
            item.MenuInstance,
            item.MenuItemSyncId,
            item.MenuItemInstanceIndex,
            item.MenuItemSelectionType,
            item.MenuChoiceGroupName,
            false);
        return true;
    }

    /// <summary>
    /// Rejects null objects and default immutable arrays, which throw when enumerated. Catalog
    /// menus are not checked here; Amend and InputHash each handle a default menus array
    /// themselves.
    /// </summary>
    private static bool HasStructuralInput(PosKernelExecutionContext context, PosOrderMenuAmendCommand command, PosOpenOrderSnapshot order, PosCatalogSnapshot catalog)
        => context is not null && context.Policy is not null && command is not null && order is not null && catalog is not null
           && !command.RemovedOrderItemStableSyncIds.IsDefault && !command.AddedItems.IsDefault
           && command.AddedItems.All(item => item is not null && !item.OptionStableSyncIds.IsDefault)
           && !order.Items.IsDefault && order.Items.All(item => item is not null)
           && !catalog.Products.IsDefault && catalog.Products.All(product => product is not null);

    /// <summary>
    /// Checks the command alone: canonical ids, a positive expected version, an instance in 1 to
    /// 1,000,000, and line caps. At least one removed or added line is required, removed ids must
    /// be distinct, and notes are only allowed with a reason.
    /// </summary>
    private static bool HasValidCommandShape(PosOrderMenuAmendCommand command)
    {
        if (!CanonicalId(command.OrderStableSyncId) || command.ExpectedOrderVersion <= 0
            || !CanonicalId(command.MenuStableSyncId) || command.MenuInstance is < 1 or > 1_000_000
            || command.RemovedOrderItemStableSyncIds.Length is > 1 + MaximumLines
            || command.AddedItems.Length is > MaximumLines || command.RemovedOrderItemStableSyncIds.Length + command.AddedItems.Length == 0
            || command.RemovedOrderItemStableSyncIds.Any(value => !CanonicalId(value))
            || command.RemovedOrderItemStableSyncIds.Distinct(StringComparer.Ordinal).Count() != command.RemovedOrderItemStableSyncIds.Length
            || command.HeaderOrderItemStableSyncId is { } id && !CanonicalId(id)
            || command.CancellationReason is { } reason && !CanonicalReason(reason)
            || command.CancellationNotes is { } notes && (command.CancellationReason is null || !ValidNotes(notes)))
            return false;
        // One set spans removed ids, the header id and added ids, so any collision among them
        // fails when Add returns false.
        var ids = command.RemovedOrderItemStableSyncIds.ToHashSet(StringComparer.Ordinal);
        if (command.HeaderOrderItemStableSyncId is not null && !ids.Add(command.HeaderOrderItemStableSyncId)) return false;
        foreach (var line in command.AddedItems)
        {
            // Included lines must not name a choice group; Choice lines need a canonical group
            // name. The extra charge must already be at two decimals: 1.005 rounds to 1.01,
            // differs, and is rejected.
            if (!CanonicalId(line.OrderItemStableSyncId) || !ids.Add(line.OrderItemStableSyncId)
                || !CanonicalId(line.ProductStableSyncId) || !CanonicalId(line.MenuItemSyncId)
                || line.MenuItemInstanceIndex is < 1 or > 10_000
                || line.MenuItemSelectionType is not "Included" and not "Choice"
                || line.MenuItemSelectionType == "Included" && line.MenuChoiceGroupName is not null
                || line.MenuItemSelectionType == "Choice" && !CanonicalName(line.MenuChoiceGroupName)
                || line.OptionStableSyncIds.Length > MaximumOptionsPerItem
                || line.OptionStableSyncIds.Any(value => !CanonicalId(value))
                || line.OptionStableSyncIds.Distinct(StringComparer.Ordinal).Count() != line.OptionStableSyncIds.Length
                || line.ExtraCharge is < 0 or > MaxMoney || Round(line.ExtraCharge) != line.ExtraCharge || !ValidNotes(line.Notes))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The context must have positive business and role versions and a creation time with zero UTC
    /// offset. Ids must be canonical, the device identity must pass the delivery kernel's check,
    /// token fields must be bounded identities, and the user scope must be a lowercase SHA-256 hex
    /// string.
    /// </summary>
    private static bool HasCanonicalContext(PosKernelExecutionContext context)
        => context.BusinessId > 0 && context.RoleVersion > 0 && context.CreatedAtUtc.Offset == TimeSpan.Zero
           && CanonicalId(context.OperationId) && PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId) && CanonicalId(context.UserId)
           && Identity(context.NodeId, 128) && Identity(context.IdempotencyKey, 128) && Sha(context.UserScopeSha256) && Identity(context.SnapshotVersion, MaximumReasonLength);

    /// <summary>
    /// Proves the stored ledger is self-consistent. The total must equal the rounded sum of
    /// non-cancelled line prices, and stored tax and final amounts must match a recomputation. Paid
    /// must not exceed final and requires payment history, zero paid means no line has a paid
    /// quantity, and due must equal final minus paid.
    /// </summary>
    private static bool ValidOrder(PosOpenOrderSnapshot order, PosKernelBusinessPolicy policy)
    {
        if (!CanonicalId(order.OrderStableSyncId) || !Sha(order.SnapshotHash) || order.Version <= 0
            || order.Items.Any(item => !CanonicalId(item.OrderItemStableSyncId) || item.SelectedOptions.IsDefault || item.Version <= 0)
            || order.Items.Select(item => item.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != order.Items.Length
            || order.CurrencyCode != policy.CurrencyCode || order.TotalAmount is < 0 or > MaxMoney
            || Round(order.TotalAmount) != Round(order.Items.Where(item => item.Status != "Cancelled").Sum(item => item.TotalPrice))
            || !PosOrderTaxCalculator.HasValidLineRates(order.Items)
            || Round(order.TaxAmount) != StoredTax(order, policy).TaxAmount
            || Round(order.FinalAmount) != StoredTax(order, policy).FinalAmount
            || order.AmountPaid is < 0 or > MaxMoney || order.AmountPaid > order.FinalAmount
            || order.AmountPaid > 0 && !order.HasPaymentHistory || order.AmountPaid == 0 && order.Items.Any(item => item.QuantityPaid != 0)
            || Round(order.AmountDue) != Round(order.FinalAmount - order.AmountPaid) || order.ChangeAmount != 0)
            return false;
        return true;
    }

    /// <summary>
    /// Recomputes tax from the stored total and the non-cancelled lines with the current policy,
    /// for comparison against the stored values.
    /// </summary>
    private static PosOrderTaxResult StoredTax(PosOpenOrderSnapshot order, PosKernelBusinessPolicy policy)
        => PosOrderTaxCalculator.Calculate(
            order.TotalAmount,
            PosOrderTaxCalculator.Lines(order.Items.Where(item => item.Status != "Cancelled")),
            policy.DefaultTaxPercentage,
            policy.TaxIncludedInPrices);

    /// <summary>
    /// Always emits the menu-amended intent. Kitchen, delivery and stock intents are added only
    /// when those modules are on, and delivery only for delivery orders.
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> Effects(PosKernelExecutionContext context, PosOpenOrderSnapshot order)
    {
        var builder = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        builder.Add(new PosSideEffectIntent("order.menu-amended", order.OrderStableSyncId));
        if (context.Policy.KitchenModuleEnabled) builder.Add(new PosSideEffectIntent("kitchen.order-updated", order.OrderStableSyncId));
        if (context.Policy.DeliveryModuleEnabled && order.OrderType == "Delivery") builder.Add(new PosSideEffectIntent("delivery.order-updated", order.OrderStableSyncId));
        if (context.Policy.StockModuleEnabled) builder.Add(new PosSideEffectIntent("inventory.reservation-reconciled", order.OrderStableSyncId));
        return builder.ToImmutable();
    }

    /// <summary>
    /// Hashes only the requested menu and the products it or the added lines reference, sorted
    /// ordinally, so unrelated catalog entries leave the hash unchanged. It tolerates null menus
    /// and items because it runs before the catalog shape is validated.
    /// </summary>
    private static string InputHash(PosKernelExecutionContext context, PosOrderMenuAmendCommand command, PosOpenOrderSnapshot order, PosCatalogSnapshot catalog)
    {
        var menus = catalog.Menus.IsDefault ? [] : catalog.Menus.Where(menu => menu?.StableSyncId == command.MenuStableSyncId).ToArray();
        var productIds = menus.SelectMany(menu => menu.Items.IsDefault ? ImmutableArray<PosCatalogMenuItemSnapshot>.Empty : menu.Items).Select(item => item?.ProductStableSyncId)
            .Concat(command.AddedItems.Select(item => item.ProductStableSyncId)).Where(value => value is not null).ToHashSet(StringComparer.Ordinal);
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId, context.BranchId, context.NodeId, context.DeviceId, context.UserId, context.UserScopeSha256,
            context.RoleVersion, context.EngineVersion, context.ContractVersion, context.SnapshotVersion, context.OperationId, context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc), context.Policy, Command = command, Order = order,
            Catalog = new { catalog.SnapshotHash, catalog.HasConfiguredCampaigns, Menus = menus, Products = catalog.Products.Where(product => productIds.Contains(product.StableSyncId)).OrderBy(product => product.StableSyncId, StringComparer.Ordinal) },
        })).Sha256Hex;
    }

    /// <summary>
    /// Serializes the input hash, disposition, kind, next order, line results and effects, and
    /// hashes them.
    /// </summary>
    private static string ResultHash(string inputSha, PosOrderMenuAmendKind kind, PosOpenOrderSnapshot order, ImmutableArray<PosOrderMenuAmendRemovedLineResult> removed, PosOrderMenuAmendHeaderLineResult? addedHeader, ImmutableArray<PosOrderMenuAmendAddedLineResult> added, ImmutableArray<PosSideEffectIntent> effects)
        => DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { inputSha, Disposition = PosOrderMenuAmendDisposition.Accepted.ToString(), Kind = kind.ToString(), Order = order, Removed = removed, Header = addedHeader, Added = added, Effects = effects })).Sha256Hex;

    private static PosOrderMenuAmendResult RequiresOnline(string inputSha, PosOpenOrderSnapshot order, string code, string message) => NonAccepted(PosOrderMenuAmendDisposition.RequiresOnlineEvaluation, inputSha, order, code, message);
    private static PosOrderMenuAmendResult Reject(string? inputSha, PosOpenOrderSnapshot order, string code, string message) => NonAccepted(PosOrderMenuAmendDisposition.Rejected, inputSha, order, code, message);
    /// <summary>
    /// Used before the order is known to be well formed, so the caller passes the id and version.
    /// Like every non-accepted result, it returns Kind as Amendment, no lines and no next order.
    /// </summary>
    private static PosOrderMenuAmendResult Reject(string? inputSha, string? orderId, long version, string code, string message) => new(PosOrderMenuAmendDisposition.Rejected, code, message, inputSha, null, orderId, version, version, PosOrderMenuAmendKind.Amendment, ImmutableArray<PosOrderMenuAmendRemovedLineResult>.Empty, null, ImmutableArray<PosOrderMenuAmendAddedLineResult>.Empty, ImmutableArray<PosSideEffectIntent>.Empty, null);
    /// <summary>
    /// The non-accepted result hash covers only the input hash, disposition and code, and is null
    /// when there is no input hash.
    /// </summary>
    private static PosOrderMenuAmendResult NonAccepted(PosOrderMenuAmendDisposition disposition, string? inputSha, PosOpenOrderSnapshot order, string code, string message) => new(disposition, code, message, inputSha, inputSha is null ? null : DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { inputSha, Disposition = disposition.ToString(), Code = code })).Sha256Hex, order.OrderStableSyncId, order.Version, order.Version, PosOrderMenuAmendKind.Amendment, ImmutableArray<PosOrderMenuAmendRemovedLineResult>.Empty, null, ImmutableArray<PosOrderMenuAmendAddedLineResult>.Empty, ImmutableArray<PosSideEffectIntent>.Empty, null);
    /// <summary>
    /// Null notes are allowed. Otherwise notes must be at most 2000 characters, in NFC form, with
    /// no control characters other than CR, LF and tab.
    /// </summary>
    private static bool ValidNotes(string? notes) => notes is null || notes.Length <= MaximumNotesLength && notes.IsNormalized(NormalizationForm.FormC) && notes.All(character => !char.IsControl(character) || character is '\r' or '\n' or '\t');
    /// <summary>
    /// A reason must be non-blank, already trimmed, at most 256 characters, in NFC form, and free
    /// of any control character.
    /// </summary>
    private static bool CanonicalReason(string value) => value.Length is > 0 and <= MaximumReasonLength && !string.IsNullOrWhiteSpace(value) && value == value.Trim() && value.IsNormalized(NormalizationForm.FormC) && !value.Any(char.IsControl);
    /// <summary>
    /// Unlike a reason, a choice group name is not required to be in NFC form.
    /// </summary>
    private static bool CanonicalName(string? value) => value is not null && value.Length is > 0 and <= MaximumReasonLength && !string.IsNullOrWhiteSpace(value) && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// Accepts only the non-empty GUID in its lowercase hyphenated D format, because the parsed
    /// value must round-trip to the identical string; uppercase or braced forms fail.
    /// </summary>
    private static bool CanonicalId(string? value) => Guid.TryParseExact(value, "D", out var id) && id != Guid.Empty && value == id.ToString("D");
    /// <summary>
    /// Allows ASCII letters and digits plus hyphen, underscore, dot, colon and tilde, which also
    /// rules out whitespace.
    /// </summary>
    private static bool Identity(string? value, int maximum) => value is { Length: > 0 } && value.Length <= maximum && value == value.Trim() && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or '.' or ':' or '~');
    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase hex is rejected.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(character => character is >= '0' and <= '9' || character is >= 'a' and <= 'f');
    /// <summary>
    /// Rounds to two decimals with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
