/*
 * Validates a create-order command against an execution context and a signed catalog snapshot,
 * then prices it and returns either a rejection or a fully built order result, with all failures
 * after the argument guards returned as rejections rather than thrown. CreateOrder runs the steps
 * in a fixed order: it checks structure and identities, hashes the command together with only the
 * catalog entries it references, checks order type and business policy, and expands menus. It then
 * prices each line, applies campaigns and tax, spreads discount and tax over the lines, and builds
 * the resulting order snapshot and side-effect intents. Rejections from before the hash is
 * computed carry no hash; later rejections carry it. Line and order ids are derived from the hash
 * and the operation id, so the same input always yields the same ids and result hash.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderCreateKernel
{
    public const string EngineVersionV4 = "pos-kernel-v4";
    public const string EngineVersionV5 = "pos-kernel-v5";
    public const string EngineVersionV12 = "pos-kernel-v12";
    /// <summary>
    /// Exposes V12 as the current version; CreateOrder compares the context's engine version
    /// ordinally against V12, so a context naming V4 or V5 is rejected as a version mismatch.
    /// </summary>
    public const string EngineVersion = EngineVersionV12;
    public const string MenuVariantProductRejectionCode = "menu-variant-product-unsupported";
    public const string HeldLineDineInOnlyRejectionCode = "held-line-dine-in-only";
    public const string HeldLineDineInOnlyMessage =
        "\"Beklet\" yalnız masa siparişinde kullanılabilir; paket ve gel-al siparişinde ürünleri bekletmeden ekleyin.";
    public const string HeldMenuSplitRejectionCode = "held-menu-split";
    public const string HeldMenuSplitMessage =
        "Bir menünün bütün ürünleri birlikte bekletilir; menüyü tümüyle bekletin ya da tümüyle gönderin.";
    /// <summary>
    /// Caps each context identifier checked in IsValidExecutionContext at 256 characters; BranchId
    /// is also capped but may be null.
    /// </summary>
    private const int MaxIdentityLength = 256;
    /// <summary>
    /// Persisted money columns are decimal(18,2). Once rounded to that scale,
    /// this is the largest representable value; anything above cannot be stored.
    /// </summary>
    public const decimal MaxPersistedMoney = 9_999_999_999_999_999.99M;

    /// <summary>
    /// Null arguments throw; every other failure comes back as a rejection result. The order of
    /// checks matters: collection presence and null entries are checked before any LINQ walks them,
    /// duplicate product ids are checked before the catalog is turned into a dictionary, and the
    /// canonical hash is computed before the version and policy checks so those rejections can
    /// report it.
    /// </summary>
    public static PosOrderCreateResult CreateOrder(
        PosKernelExecutionContext context,
        PosOrderCreateCommand command,
        PosCatalogSnapshot catalog)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(catalog);

        if (!IsValidExecutionContext(context))
        {
            return Reject("invalid-context", "Execution identity, policy, currency and timestamp must be valid.");
        }

        // From here on, every check, the material hash and all pricing use the catalog returned
        // for the context's tax policy, not the instance the caller passed in.
        catalog = catalog.ForTaxPolicy(context.Policy);

        // A default ImmutableArray throws when enumerated or when its Length is read, so these
        // must be confirmed present before any Any, Distinct or Length call below.
        if (command.Items.IsDefault || command.AppliedCampaignStableSyncIds.IsDefault)
        {
            return Reject("invalid-command", "Command collections must be present.");
        }

        if (catalog.Products.IsDefault)
        {
            return Reject("invalid-catalog", "Catalog product collection must be present.");
        }

        // Null items are rejected here, before HasValidCommandStableIdentities dereferences every
        // item.
        if (command.Items.Any(static item => item is null || item.OptionStableSyncIds.IsDefault))
        {
            return Reject("invalid-command", "Command items and option collections must be present.");
        }

        if (!HasValidCommandStableIdentities(command))
        {
            return Reject("invalid-command-stable-identity", "Command entity references must use canonical stable sync ids.");
        }

        // HasValidCatalogShape confirms that variants, option groups and options are present,
        // which the identity check on the next step enumerates.
        if (catalog.Products.Any(static product =>
                product is null || !HasValidCatalogShape(product)))
        {
            return Reject("invalid-catalog", "Catalog products and nested collections must be present.");
        }

        if (!HasValidCatalogStableIdentities(catalog))
        {
            return Reject("invalid-catalog-stable-identity", "Catalog entity references must use canonical stable sync ids.");
        }

        // Requires exactly 64 characters of 0-9 and a-f, so an uppercase hex hash is rejected.
        if (!IsLowercaseSha256(catalog.SnapshotHash))
        {
            return Reject("invalid-catalog-snapshot-hash", "Catalog snapshot hash must be a lowercase SHA-256 value.");
        }

        // Checked before hashing because ComputeCatalogMaterialHash builds a dictionary keyed by
        // stable id, and a duplicate key would otherwise surface only as a generic invalid-payload
        // rejection.
        if (catalog.Products
            .GroupBy(static product => product.StableSyncId, StringComparer.Ordinal)
            .Any(static group => group.Count() > 1))
        {
            return Reject("catalog-product-duplicate", "Catalog product stable ids must be unique.");
        }

        // The payload hash is built in two stages: a hash of the referenced catalog material
        // first, then a hash of the context and command that includes the first hash.
        string canonicalPayloadHash;
        string canonicalHash;
        try
        {
            canonicalPayloadHash = ComputeCatalogMaterialHash(command, catalog);
            canonicalHash = ComputePayloadHash(context, command, canonicalPayloadHash);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException
                or NotSupportedException or OverflowException)
        {
            return Reject("invalid-payload", "Command and catalog must fit the canonical payload contract.");
        }

        // The context's engine version is already part of the canonical hash, so this rejection
        // can still report a hash for the mismatched request.
        if (!string.Equals(context.EngineVersion, EngineVersionV12, StringComparison.Ordinal))
        {
            return Reject("kernel-version-mismatch", "Command engine version does not match this kernel.", canonicalHash);
        }

        // Produces one of DineIn, TakeAway or Delivery; any other value, or a table reference that
        // does not fit the type, stops the order here.
        if (!TryNormalizeOrderType(command.OrderType, command.TableStableSyncId, out var normalizedOrderType, out var tableOrderError))
        {
            return Reject("order-type-table-invariant", tableOrderError, canonicalHash);
        }

        // "Beklet" only means something while a table is being built: packet and
        // collect-order lines leave the POS immediately, so there is nothing to hold.
        if (command.Items.Any(static item => item.Hold)
            && normalizedOrderType != "DineIn"
            && command.ScheduledForUtc is null)
        {
            // Held lines are accepted for a scheduled order of any type, because the condition
            // also requires ScheduledForUtc to be null.
            return Reject(HeldLineDineInOnlyRejectionCode, HeldLineDineInOnlyMessage, canonicalHash);
        }

        // A combo menu is one billing group: its bucket quantities are a
        // fulfillment contract, so its lines can never be held back separately.
        if (command.Items.Any(static item => item.Hold)
            && command.Items
                .Where(static item => item.MenuStableSyncId is not null)
                .GroupBy(static item => (item.MenuStableSyncId!, item.MenuInstance))
                .Any(static menu => menu.Select(static item => item.Hold).Distinct().Count() > 1))
        {
            // Menus are grouped by menu id and menu instance, so two instances of the same menu
            // may differ in hold state; within one instance, a held line next to an unheld one
            // gives two distinct Hold values and is rejected.
            return Reject(HeldMenuSplitRejectionCode, HeldMenuSplitMessage, canonicalHash);
        }

        if (!context.Policy.PosModuleEnabled)
        {
            return Reject("pos-module-disabled", "POS module is disabled.", canonicalHash);
        }

        var taxPercentage = context.Policy.DefaultTaxPercentage;
        // Both ends are inclusive: 0 and 100 pass, while -0.01 and 100.01 are rejected.
        if (taxPercentage < 0m || taxPercentage > 100m)
        {
            return Reject("invalid-tax-policy", "Business tax percentage must be between zero and one hundred.", canonicalHash);
        }

        if (!IsOrderTypeAllowed(normalizedOrderType, context.Policy))
        {
            return Reject("order-type-disabled", "Bu servis türü işletme ayarlarında kapalı; ayarlardan açın ya da başka servis türüyle sipariş açın.", canonicalHash);
        }

        // A non-null result means the schedule fields break a rule for this order type, creation
        // time or kitchen setting, and its code and message are passed through unchanged.
        var scheduleError = PosScheduledOrderRule.Validate(
            command, normalizedOrderType, context.CreatedAtUtc, context.Policy.KitchenModuleEnabled);
        if (scheduleError is not null)
        {
            return Reject(scheduleError.Value.Code, scheduleError.Value.Message, canonicalHash);
        }

        // Kitchen enabled gives Pending; otherwise delivery enabled gives ReadyForDelivery; with
        // neither, lines start as Delivered. A requested status is optional, but when given it
        // must equal this value ordinally.
        var expectedInitialPreparationStatus = context.Policy.KitchenModuleEnabled
            ? "Pending"
            : context.Policy.DeliveryModuleEnabled
                ? "ReadyForDelivery"
                : "Delivered";
        if (command.RequestedInitialPreparationStatus is { } requestedStatus
            && !string.Equals(requestedStatus, expectedInitialPreparationStatus, StringComparison.Ordinal))
        {
            return Reject("initial-preparation-state-mismatch", "The requested preparation state does not match the signed business workflow.", canonicalHash);
        }

        // The empty-order check comes after the policy checks, so an empty order on a disabled POS
        // module reports the module rejection first.
        if (command.Items.Length == 0)
        {
            return Reject("empty-order", "Order must contain at least one item.", canonicalHash);
        }

        if (command.Items.Any(static item => item is null))
        {
            return Reject("invalid-command", "Command items cannot contain null entries.", canonicalHash);
        }

        if (catalog.Products.Any(static product => product is null))
        {
            return Reject("invalid-catalog", "Catalog product collection cannot contain null entries.", canonicalHash);
        }

        // ToDictionary cannot hit a duplicate key here because duplicate product ids were rejected
        // before hashing.
        var productsByStableId = catalog.Products.ToDictionary(
            static product => product.StableSyncId,
            StringComparer.Ordinal);
        // The loop below reads Lines[index] for each command item, so the menu result is used as
        // one entry per command item in the same order, marking each as a header, a menu child or
        // a plain line.
        var menuMaterialization = PosOrderMenuMaterializer.Materialize(command, catalog, productsByStableId);
        if (!menuMaterialization.Accepted)
        {
            return Reject(menuMaterialization.RejectionCode!, menuMaterialization.RejectionMessage!, canonicalHash);
        }
        // Each command item adds exactly one line, in command order; CreateResultingOrder relies
        // on this to pair lines with command items by index.
        var lines = new List<PosOrderCreateLineResult>(command.Items.Length);
        var stockIntents = new List<PosStockMovementIntent>();

        for (var index = 0; index < command.Items.Length; index++)
        {
            var item = command.Items[index];
            var materializedLine = menuMaterialization.Lines[index];
            // Quantity is a decimal in the half-open range (0, 1000], so fractional quantities
            // such as 0.5 are accepted.
            if (item.Quantity <= 0m || item.Quantity > 1000m)
            {
                return Reject("invalid-quantity", "Item quantity must be greater than zero and at most 1000.", canonicalHash);
            }

            if (item.ExtraCharge < 0m)
            {
                return Reject("invalid-extra-charge", "Manual extra charge cannot be negative.", canonicalHash);
            }

            // Exceeding the storable money bound reuses the catalog range code, even though the
            // value comes from the command.
            if (item.ExtraCharge > MaxPersistedMoney)
            {
                return Reject("catalog-price-out-of-range", "Manual extra charge exceeds the persisted money range.", canonicalHash);
            }

            if (item.OptionStableSyncIds.IsDefault)
            {
                return Reject("invalid-command", "Command item option collection must be present.", canonicalHash);
            }

            // Options are compared ordinally, so the same id listed twice on one line is rejected.
            var distinctOptionCount = item.OptionStableSyncIds.Distinct(StringComparer.Ordinal).Count();
            if (item.OptionStableSyncIds.Length != distinctOptionCount)
            {
                return Reject("duplicate-option", "An option can only be selected once per order line.", canonicalHash);
            }

            // A menu header line carries the whole menu price at quantity 1 and has no product,
            // variant, options, tax percentage or stock intent. For example, a menu price of
            // 12.345 becomes a unit and total price of 12.35.
            if (materializedLine.Kind == PosOrderMenuLineKind.Header)
            {
                var menu = materializedLine.Menu!;
                var unitPrice = RoundMoney(menu.Price);
                var lineStableSyncId = CreateLineStableId(canonicalHash, index, item);
                lines.Add(new PosOrderCreateLineResult(
                    lineStableSyncId,
                    null,
                    menu.Name,
                    null,
                    null,
                    ImmutableArray<PosOrderCreateSelectedOptionResult>.Empty,
                    1m,
                    unitPrice,
                    0m,
                    0m,
                    unitPrice,
                    0m,
                    unitPrice));
                continue;
            }

            // Fails both when the item has no product id and when the id is absent from the signed
            // catalog.
            if (!TryResolveProduct(item, productsByStableId, out var product))
            {
                return Reject("catalog-product-missing", "Product is missing from the signed catalog snapshot.", canonicalHash);
            }

            if (!HasValidCatalogShape(product))
            {
                return Reject("invalid-catalog", "Catalog product nested collections must be present.", canonicalHash);
            }

            // Variant ids, option-group ids and option ids must each be unique within the product;
            // option ids are compared across all groups of the product, not only within one group.
            if (HasDuplicateNestedCatalogIds(product))
            {
                return Reject("catalog-duplicate-id", "Variant, option-group and option ids must be unique per product.", canonicalHash);
            }

            // Only products referenced by the command are range-checked and validated here, so a
            // bad price on an unused catalog product does not reject the order.
            if (HasOutOfRangeCatalogMoney(product))
            {
                return Reject("catalog-price-out-of-range", "Catalog monetary values exceed the persisted money range.", canonicalHash);
            }

            if (!IsValidCatalogProduct(product))
            {
                return Reject("catalog-price-invalid", "Catalog monetary values must be non-negative.", canonicalHash);
            }

            // The normalized order type is passed on so the materializer can apply the channel
            // price for dine-in, take-away or delivery.
            var materialized = PosOrderLineMaterializer.Materialize(
                normalizedOrderType,
                new PosOrderLineMaterializationRequest(
                    item.ProductStableSyncId!,
                    item.Quantity,
                    item.VariantStableSyncId,
                    item.OptionStableSyncIds,
                    item.ExtraCharge),
                productsByStableId);

            if (!materialized.Accepted)
            {
                return Reject(materialized.RejectionCode!, materialized.RejectionMessage!, canonicalHash);
            }

            var lineValue = materialized.Value;
            var selectedVariant = lineValue.Variant;
            var unitPriceValue = lineValue.UnitPrice;
            var extraUnitPriceValue = lineValue.ExtraCharge;
            var totalPriceValue = lineValue.TotalPrice;

            // Menu child lines take no product price of their own, because the header already
            // carries the menu price. The child keeps its option extras plus the manual and
            // menu-defined extra charges. For example, options 1.50 per unit, manual extra 0, menu
            // extra 2.00 and quantity 2 give an extra of 2.00 and a total of (1.50 + 2.00) × 2 =
            // 7.00.
            if (materializedLine.Kind == PosOrderMenuLineKind.Child)
            {
                try
                {
                    unitPriceValue = 0m;
                    extraUnitPriceValue = RoundMoney(item.ExtraCharge + materializedLine.CatalogExtraCharge);
                    totalPriceValue = RoundMoney((lineValue.OptionsExtraPerUnit + extraUnitPriceValue) * item.Quantity);
                }
                catch (OverflowException)
                {
                    return Reject("menu-price-out-of-range", "Menu line price exceeds the persisted money range.", canonicalHash);
                }

                // The total is also checked against zero because option price deltas may be
                // negative, down to the negated money bound.
                if (extraUnitPriceValue > MaxPersistedMoney || totalPriceValue < 0m || totalPriceValue > MaxPersistedMoney)
                {
                    return Reject("menu-price-out-of-range", "Menu line price exceeds the persisted money range.", canonicalHash);
                }
            }

            // Only lines outside a menu store the product's tax percentage; menu headers and
            // children leave it null, and CalculateOrderTax passes both the line percentages and
            // the policy default to the tax calculator.
            var applicableTaxRate = product.TaxPercentage;

            var lineStableId = CreateLineStableId(canonicalHash, index, item);
            lines.Add(new PosOrderCreateLineResult(
                lineStableId,
                product.StableSyncId,
                product.Name,
                selectedVariant?.StableSyncId,
                selectedVariant?.Name,
                lineValue.SelectedOptions,
                item.Quantity,
                unitPriceValue,
                lineValue.OptionsExtraPerUnit,
                extraUnitPriceValue,
                totalPriceValue,
                0m,
                totalPriceValue)
            {
                TaxPercentage = item.MenuStableSyncId is null ? applicableTaxRate : null
            });

            // Stock intents are produced only when the stock module is on and the product tracks
            // stock; quantities are negated so each intent records a deduction.
            if (!context.Policy.StockModuleEnabled || !product.TrackStock)
            {
                continue;
            }

            // A selected variant is tagged "order-variant" with its id, so stock is moved per
            // variant rather than for the product as a whole.
            if (selectedVariant is not null)
            {
                stockIntents.Add(new PosStockMovementIntent(
                    product.StableSyncId,
                    -item.Quantity,
                    "order-variant",
                    selectedVariant.StableSyncId));
                continue;
            }

            stockIntents.Add(new PosStockMovementIntent(
                product.StableSyncId,
                -item.Quantity,
                "order-line",
                null));
        }

        // Null means the running sum passed the storable money bound or overflowed decimal.
        var subTotal = SumLineTotals(lines);
        if (!subTotal.HasValue)
        {
            return Reject("order-total-out-of-range", "Order total exceeds the persisted money range.", canonicalHash);
        }

        // Campaigns see the pre-discount subtotal, the priced lines, the order type and the
        // creation time, and return the total discount together with how each campaign was
        // applied.
        var campaignMaterialization = PosOrderCampaignMaterializer.Materialize(
            command,
            catalog,
            lines,
            normalizedOrderType,
            subTotal.Value,
            context.CreatedAtUtc);
        if (!campaignMaterialization.Accepted)
        {
            return Reject(
                campaignMaterialization.RejectionCode ?? "campaign-not-applicable",
                campaignMaterialization.RejectionMessage ?? "Campaign intent could not be materialized.",
                canonicalHash);
        }

        // The tax base is the subtotal minus the campaign discount, clamped at zero and rounded;
        // for example, a subtotal of 100.00 with a discount of 120.00 gives a base of 0.
        var taxAmount = CalculateOrderTax(
            RoundMoney(Math.Max(0m, subTotal.Value - campaignMaterialization.TotalDiscountAmount)),
            lines,
            context.Policy.DefaultTaxPercentage,
            context.Policy.TaxIncludedInPrices);
        var finalAmount = taxAmount.FinalAmount;
        if (finalAmount > MaxPersistedMoney)
        {
            return Reject("order-total-out-of-range", "Order final amount exceeds the persisted money range.", canonicalHash);
        }

        // Distributes the order-level discount and tax onto the lines using the same totals and
        // tax groups computed above; the allocated lines then replace the working list.
        if (!PosOrderCreateLineMoneyAllocator.TryAllocate(
                lines,
                subTotal.Value,
                campaignMaterialization.TotalDiscountAmount,
                taxAmount.TaxAmount,
                finalAmount,
                context.Policy.TaxIncludedInPrices,
                out var allocatedLines,
                taxAmount.Groups,
                context.Policy.DefaultTaxPercentage))
        {
            return Reject("order-line-allocation-invalid", "Order discount and tax could not be allocated exactly to its lines.", canonicalHash);
        }
        lines = allocatedLines.ToList();

        // OperationId has already passed the canonical GUID check in IsValidExecutionContext, so
        // this parse cannot fail; the order id equals the operation id, which makes a replayed
        // operation produce the same order id.
        var orderStableId = Guid.ParseExact(context.OperationId, "D");
        // Kitchen work exists when at least one line is not held; an order whose lines are all
        // held emits no kitchen intent.
        var sideEffectIntents = BuildSideEffectIntents(normalizedOrderType, context.Policy, orderStableId, command.Items.Any(item => !item.Hold));
        var resultingOrder = CreateResultingOrder(
            context,
            command,
            canonicalHash,
            orderStableId,
            normalizedOrderType,
            subTotal.Value,
            taxAmount.TaxAmount,
            finalAmount,
            campaignMaterialization.TotalDiscountAmount,
            lines);
        // The result hash covers every output, including the resulting order snapshot, so any
        // change in pricing, allocation, stock or side effects changes it.
        var resultHash = ComputeResultHash(
            canonicalHash,
            orderStableId,
            normalizedOrderType,
            command.TableStableSyncId,
            context.Policy.CurrencyCode,
            subTotal.Value,
            taxAmount.TaxAmount,
            finalAmount,
            campaignMaterialization.Materializations,
            lines,
            stockIntents,
            sideEffectIntents,
            resultingOrder);

        // TotalAmount is the pre-discount subtotal; the discount appears only in the resulting
        // order and the campaign materializations.
        return new PosOrderCreateResult(
            Accepted: true,
            RejectionCode: null,
            RejectionMessage: null,
            CanonicalPayloadHash: canonicalHash,
            DeterministicResultHash: resultHash,
            OrderStableId: orderStableId,
            TotalAmount: subTotal.Value,
            TaxAmount: taxAmount.TaxAmount,
            FinalAmount: finalAmount,
            CurrencyCode: context.Policy.CurrencyCode,
            Lines: lines.ToImmutableArray(),
            StockIntents: stockIntents.ToImmutableArray(),
            SideEffectIntents: sideEffectIntents,
            ResultingOrder: resultingOrder,
            CampaignMaterializations: campaignMaterialization.Materializations);
    }

    /// <summary>
    /// Derives the stable identity of one canonical order line.
    /// </summary>
    public static Guid DeriveLineStableId(
        string canonicalPayloadHash,
        int lineIndex,
        PosOrderItemCreateCommand item)
    {
        // Unlike CreateOrder, this public entry throws on bad arguments and then uses the same
        // derivation, so callers can recompute the id of a line the kernel produced.
        ArgumentException.ThrowIfNullOrWhiteSpace(canonicalPayloadHash);
        ArgumentNullException.ThrowIfNull(item);
        ArgumentOutOfRangeException.ThrowIfNegative(lineIndex);
        return CreateLineStableId(canonicalPayloadHash, lineIndex, item);
    }

    /// <summary>
    /// Derives a version 8 UUID from a fixed name and the canonical JSON of the payload hash, the
    /// line index and every item field except Hold and Notes. Those two still affect the id through
    /// the payload hash, which covers the whole command. The index keeps two identical items on one
    /// order from sharing an id.
    /// </summary>
    private static Guid CreateLineStableId(
        string canonicalPayloadHash,
        int lineIndex,
        PosOrderItemCreateCommand item)
        => DeterministicUuidV8.Create(
            "pos.order.line.v1",
            DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
            {
                canonicalPayloadHash,
                lineIndex,
                productStableSyncId = item.ProductStableSyncId,
                quantity = item.Quantity,
                variantStableSyncId = item.VariantStableSyncId,
                optionStableSyncIds = item.OptionStableSyncIds,
                extraCharge = item.ExtraCharge,
                menuStableSyncId = item.MenuStableSyncId,
                menuInstance = item.MenuInstance,
                menuItemSyncId = item.MenuItemSyncId,
                menuItemInstanceIndex = item.MenuItemInstanceIndex,
                menuItemSelectionType = item.MenuItemSelectionType,
                menuChoiceGroupName = item.MenuChoiceGroupName
            })).CanonicalUtf8.AsSpan());

    /// <summary>
    /// Builds the order as it stands right after creation: version 1, status New, nothing paid, and
    /// payment, refund and delivery flags false.
    /// </summary>
    private static PosOpenOrderSnapshot CreateResultingOrder(
        PosKernelExecutionContext context,
        PosOrderCreateCommand command,
        string snapshotHash,
        Guid orderStableId,
        string orderType,
        decimal totalAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal campaignDiscountAmount,
        IReadOnlyList<PosOrderCreateLineResult> lines)
    {
        // With no payment yet, AmountDue becomes the final amount clamped at zero, and
        // ChangeAmount is non-zero only when the final amount is negative.
        var allocatedDiscount = RoundMoney(Math.Max(0m, finalAmount - 0m));
        var allocatedRounding = RoundMoney(Math.Max(0m, 0m - finalAmount));
        var remainingAmount = allocatedDiscount - 0m;

        // Pairs each line with the command item at the same index, which holds because the pricing
        // loop added one line per command item in order.
        var items = lines.Select((line, index) => CreateResultingOrderItem(
                context, command.Items[index], line, command.RequestedInitialPreparationStatus))
            .ToImmutableArray();

        return new PosOpenOrderSnapshot(
            SnapshotHash: snapshotHash,
            OrderStableSyncId: orderStableId.ToString("D"),
            Version: 1,
            TableStableSyncId: command.TableStableSyncId,
            OrderType: orderType,
            Status: "New",
            CurrencyCode: context.Policy.CurrencyCode,
            TotalAmount: totalAmount,
            DiscountAmount: campaignDiscountAmount,
            TaxAmount: taxAmount,
            FinalAmount: finalAmount,
            AmountPaid: 0m,
            AmountDue: remainingAmount,
            ChangeAmount: allocatedRounding,
            IsPrePaid: false,
            DeliveryStatus: orderType == "Delivery" && context.Policy.DeliveryModuleEnabled
                ? "Preparing"
                : orderType == "Delivery" ? "Delivered" : null,
            IsDeliveryWorkflowBypassed: orderType == "Delivery" && !context.Policy.DeliveryModuleEnabled,
            HasPaymentHistory: false,
            HasRefundHistory: false,
            HasCampaignHistory: command.AppliedCampaignStableSyncIds.Length > 0,
            Items: items,
            IsActuallyDelivered: false);
    }

    /// <summary>
    /// Builds one open-order item from a priced line and its command item, copying menu metadata,
    /// notes and hold state from the command and all prices from the line.
    /// </summary>
    private static PosOpenOrderItemSnapshot CreateResultingOrderItem(
        PosKernelExecutionContext context,
        PosOrderItemCreateCommand command,
        PosOrderCreateLineResult line,
        string? requestedInitialPreparationStatus)
    {
        // This default uses the same rule as the expected status in CreateOrder, which already
        // requires a requested status to equal it, so both sources give the same value.
        var defaultPreparationStatus = context.Policy.KitchenModuleEnabled
            ? "Pending"
            : context.Policy.DeliveryModuleEnabled
                ? "ReadyForDelivery"
                : "Delivered";
        var preparationStatus = requestedInitialPreparationStatus ?? defaultPreparationStatus;
        // The preparation workflow counts as bypassed only when both the kitchen and delivery
        // modules are off, which is also the case where lines start as Delivered.
        var preparationCompleted = !context.Policy.KitchenModuleEnabled
            && !context.Policy.DeliveryModuleEnabled;

        return new PosOpenOrderItemSnapshot(
            OrderItemStableSyncId: line.LineStableId.ToString("D"),
            Quantity: line.Quantity,
            QuantityPaid: 0m,
            TotalPrice: line.TotalPrice,
            Status: "Pending",
            PreparationStatus: preparationStatus,
            IsPreparationWorkflowBypassed: preparationCompleted,
            ProductStableSyncId: line.ProductStableSyncId,
            ProductName: line.ProductName,
            VariantStableSyncId: line.VariantStableSyncId,
            VariantName: line.VariantName,
            SelectedOptions: line.SelectedOptions,
            UnitPrice: line.UnitPrice,
            OptionsExtraPerUnit: line.OptionsExtraPerUnit,
            Notes: command.Notes,
            CreatedAtUtc: context.CreatedAtUtc,
            MenuStableSyncId: command.MenuStableSyncId,
            ExtraChargePerUnit: line.ExtraChargePerUnit,
            Version: 1,
            MenuItemSyncId: command.MenuItemSyncId,
            MenuItemInstanceIndex: command.MenuItemInstanceIndex,
            MenuInstance: command.MenuInstance,
            MenuItemSelectionType: command.MenuItemSelectionType,
            MenuChoiceGroupName: command.MenuChoiceGroupName,
            Complimentary: null,
            TaxPercentage: line.TaxPercentage,
            IsHeld: command.Hold);
    }

    /// <summary>
    /// Every rejection goes through here; the hash is omitted for failures found before hashing.
    /// </summary>
    private static PosOrderCreateResult Reject(string code, string message, string? canonicalPayloadHash = null)
        => PosOrderCreateResult.Reject(code, message, canonicalPayloadHash);

    /// <summary>
    /// Hashes the whole policy object and the whole command alongside the context identifiers and
    /// the catalog material hash, so a change to any policy or command field changes the canonical
    /// hash. The timestamp is formatted through the deterministic UTC formatter so it serializes
    /// the same way every time.
    /// </summary>
    private static string ComputePayloadHash(
        PosKernelExecutionContext context,
        PosOrderCreateCommand command,
        string catalogMaterialHash)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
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
            CatalogMaterialHash = catalogMaterialHash,
            Command = command
        })).Sha256Hex;
    }

    /// <summary>
    /// Only the immutable catalog facts Server can use for this command participate
    /// in its canonical payload. Unrelated catalog churn cannot move the hash or
    /// invalidate an otherwise identical idempotency key.
    /// </summary>
    private static string ComputeCatalogMaterialHash(PosOrderCreateCommand command, PosCatalogSnapshot catalog)
    {
        // Duplicate stable ids would throw here; CreateOrder rejects them before calling this
        // method.
        var productsByStableId = catalog.Products.ToDictionary(
            static product => product.StableSyncId,
            StringComparer.Ordinal);

        // Product ids that do not resolve are simply skipped here; CreateOrder rejects them later
        // with its own code, and menu headers have no product id at all.
        var referencedProductIds = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var item in command.Items.Where(static item => item is not null))
        {
            if (TryResolveProduct(item, productsByStableId, out var product))
            {
                referencedProductIds.Add(product.StableSyncId);
            }
        }

        // Sorting by stable id makes the hash independent of the order of products, campaigns and
        // menus in the snapshot.
        var products = catalog.Products
            .Where(product => referencedProductIds.Contains(product.StableSyncId))
            .OrderBy(static product => product.StableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        var referencedCampaignIds = command.AppliedCampaignStableSyncIds.ToHashSet(StringComparer.Ordinal);
        // A default campaign or menu array is hashed as empty instead of throwing.
        var campaigns = catalog.Campaigns.IsDefault
            ? ImmutableArray<PosCatalogCampaignSnapshot>.Empty
            : catalog.Campaigns
                .Where(campaign => referencedCampaignIds.Contains(campaign.StableSyncId))
                .OrderBy(static campaign => campaign.StableSyncId, StringComparer.Ordinal)
                .ToImmutableArray();
        var referencedMenuIds = command.Items
            .Where(static item => item.MenuStableSyncId is not null)
            .Select(static item => item.MenuStableSyncId!)
            .ToHashSet(StringComparer.Ordinal);
        var menus = catalog.Menus.IsDefault
            ? ImmutableArray<PosCatalogMenuSnapshot>.Empty
            : catalog.Menus.Where(menu => referencedMenuIds.Contains(menu.StableSyncId))
                .OrderBy(static menu => menu.StableSyncId, StringComparer.Ordinal).ToImmutableArray();

        // The snapshot hash is still included, so the same referenced entries taken from a
        // different signed snapshot give a different material hash.
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            catalog.SnapshotHash,
            Products = products,
            Campaigns = campaigns,
            Menus = menus
        })).Sha256Hex;
    }

    /// <summary>
    /// Returns false without a lookup when the item has no product id, as on a menu header line.
    /// </summary>
    private static bool TryResolveProduct(
        PosOrderItemCreateCommand item,
        IReadOnlyDictionary<string, PosCatalogProductSnapshot> productsByStableId,
        out PosCatalogProductSnapshot product)
    {
        if (item.ProductStableSyncId is not null && productsByStableId.TryGetValue(item.ProductStableSyncId, out product!))
        {
            return true;
        }

        product = null!;
        return false;
    }

    private static string ComputeResultHash(
        string canonicalPayloadHash,
        Guid orderStableId,
        string orderType,
        string? tableStableSyncId,
        string currencyCode,
        decimal totalAmount,
        decimal taxTotal,
        decimal finalTotal,
        IReadOnlyList<PosOrderCampaignMaterialization> campaignMaterializations,
        IReadOnlyList<PosOrderCreateLineResult> lines,
        IReadOnlyList<PosStockMovementIntent> stockIntents,
        IReadOnlyList<PosSideEffectIntent> sideEffects,
        PosOpenOrderSnapshot resultingOrder)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            canonicalPayloadHash,
            orderStableId,
            orderType,
            tableStableSyncId,
            currencyCode,
            totalAmount,
            taxTotal,
            finalTotal,
            campaignMaterializations,
            lines,
            stockIntents,
            sideEffects,
            resultingOrder
        })).Sha256Hex;
    }

    /// <summary>
    /// The order.created intent is always first. The kitchen intent is added only when the kitchen
    /// module is on and there is unheld work, and the delivery intent only for Delivery orders with
    /// the delivery module on. For example, a dine-in order whose lines are all held, with the
    /// kitchen on, emits only order.created.
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> BuildSideEffectIntents(
        string orderType,
        PosKernelBusinessPolicy policy,
        Guid orderStableId,
        bool hasKitchenWork)
    {
        var intents = new List<PosSideEffectIntent>
        {
            new("order.created", orderStableId.ToString("D"))
        };

        if (policy.KitchenModuleEnabled && hasKitchenWork)
        {
            intents.Add(new PosSideEffectIntent("kitchen.order-created", orderStableId.ToString("D")));
        }

        if (orderType == "Delivery" && policy.DeliveryModuleEnabled)
        {
            intents.Add(new PosSideEffectIntent("delivery.order-created", orderStableId.ToString("D")));
        }

        return intents.ToImmutableArray();
    }

    private static bool TryNormalizeOrderType(
        string? orderType,
        string? tableStableSyncId,
        out string normalized,
        out string error)
    {
        // The switch ignores its subject and relies on its guards: the value is trimmed and
        // compared case-insensitively, so " delivery " becomes Delivery and both spellings of
        // take-away map to TakeAway.
        normalized = orderType?.Trim() switch
        {
            _ when string.Equals(orderType?.Trim(), "DineIn", StringComparison.OrdinalIgnoreCase) => "DineIn",
            _ when string.Equals(orderType?.Trim(), "TakeAway", StringComparison.OrdinalIgnoreCase) => "TakeAway",
            _ when string.Equals(orderType?.Trim(), "Takeaway", StringComparison.OrdinalIgnoreCase) => "TakeAway",
            _ when string.Equals(orderType?.Trim(), "Delivery", StringComparison.OrdinalIgnoreCase) => "Delivery",
            _ => string.Empty
        };

        if (normalized.Length == 0)
        {
            error = "Invalid order type.";
            return false;
        }

        if (normalized == "DineIn")
        {
            // A dine-in order needs a non-blank table id; its canonical form was already checked
            // with the other command identities.
            if (string.IsNullOrWhiteSpace(tableStableSyncId))
            {
                error = "DineIn orders require a table stable sync id.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        // Non-dine-in orders must have no table reference at all, so even an empty string is
        // rejected.
        if (tableStableSyncId is not null)
        {
            error = "TakeAway and Delivery orders cannot use a table stable sync id.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool IsOrderTypeAllowed(string orderType, PosKernelBusinessPolicy policy)
        => orderType switch
        {
            "DineIn" => policy.AllowDineIn,
            "TakeAway" => policy.AllowTakeAway,
            "Delivery" => policy.AllowDelivery,
            _ => false
        };

    /// <summary>
    /// Campaign ids must be canonical and also unique; each item must carry canonical product,
    /// variant, menu and option ids plus menu metadata that fits its role.
    /// </summary>
    private static bool HasValidCommandStableIdentities(PosOrderCreateCommand command)
        => IsOptionalCanonicalSyncId(command.TableStableSyncId)
            && IsOptionalCanonicalSyncId(command.CustomerStableSyncId)
            && IsValidTakeAwayDisplayName(command)
            && HasValidDeliveryContext(command)
            && HasValidRequestedPreparationStatus(command)
            && command.AppliedCampaignStableSyncIds.All(IsCanonicalSyncId)
            && command.AppliedCampaignStableSyncIds.Distinct(StringComparer.Ordinal).Count() == command.AppliedCampaignStableSyncIds.Length
            && command.Items.All(static item =>
                IsOptionalCanonicalSyncId(item.ProductStableSyncId)
                && IsOptionalCanonicalSyncId(item.VariantStableSyncId)
                && IsOptionalCanonicalSyncId(item.MenuStableSyncId)
                && HasValidMenuCompositionMetadata(item)
                && item.OptionStableSyncIds.All(IsCanonicalSyncId));

    private static bool HasValidDeliveryContext(PosOrderCreateCommand command)
    {
        // The OrderType is trimmed and compared case-insensitively here, matching the later
        // normalization, so a Delivery order sent as "delivery" is treated as Delivery.
        if (string.Equals(command.OrderType?.Trim(), "Delivery", StringComparison.OrdinalIgnoreCase) != (command.Delivery is not null))
        {
            return false;
        }

        // A Delivery order must have a delivery block and any other order type must not; without
        // one there is nothing further to check.
        if (command.Delivery is not { } delivery)
        {
            return true;
        }

        // Only the first address line is required, and each text field must meet the
        // canonical-text rules within its limit; estimated minutes, when given, must be from 1 to
        // 1440.
        return IsRequiredBoundedCanonicalText(delivery.AddressLine1, 255)
            && IsOptionalBoundedCanonicalText(delivery.AddressLine2, 255)
            && IsOptionalBoundedCanonicalText(delivery.District, 100)
            && IsOptionalBoundedCanonicalText(delivery.City, 100)
            && IsOptionalBoundedCanonicalText(delivery.PostalCode, 20)
            && IsOptionalBoundedCanonicalText(delivery.DeliveryNotes, 1000)
            && IsOptionalBoundedCanonicalText(delivery.PaymentMethod, 50)
            && delivery.EstimatedDeliveryMinutes is null
                or > 0 and <= 1440;
    }

    /// <summary>
    /// Only the three statuses CreateOrder can derive, or null, pass; whether the value matches the
    /// business workflow is checked later, after hashing.
    /// </summary>
    private static bool HasValidRequestedPreparationStatus(PosOrderCreateCommand command)
        => command.RequestedInitialPreparationStatus
            is null or "Pending"
            or "ReadyForDelivery"
            or "Delivered";

    private static bool IsRequiredBoundedCanonicalText(string? value, int maximumLength)
        => value is not null && IsOptionalBoundedCanonicalText(value, maximumLength);

    /// <summary>
    /// A take-away display name is allowed only when the order type is exactly "TakeAway", compared
    /// ordinally and untrimmed, and no customer is linked; any other type with a display name fails
    /// this check.
    /// </summary>
    private static bool IsValidTakeAwayDisplayName(PosOrderCreateCommand command)
        => IsOptionalBoundedCanonicalText(
                command.TakeAwayDisplayName,
                200)
            && (command.TakeAwayDisplayName is null
                || command.OrderType == "TakeAway" && command.CustomerStableSyncId is null);

    /// <summary>
    /// A plain line needs a product and no menu fields. A menu line needs an instance from 1 to
    /// 1,000,000. A menu header, one without a product, carries no menu-item fields. A menu child
    /// needs a canonical menu item id, an instance index from 1 to 10,000, and a selection type:
    /// Included with no choice group, or Choice with a canonical group name of at most 100
    /// characters.
    /// </summary>
    private static bool HasValidMenuCompositionMetadata(PosOrderItemCreateCommand item)
    {
        if (item.MenuStableSyncId is null)
        {
            return item.ProductStableSyncId is not null
                && item.MenuInstance is null && item.MenuItemSyncId is null
                && item.MenuItemInstanceIndex is null && item.MenuItemSelectionType is null
                && item.MenuChoiceGroupName is null;
        }

        return item.MenuInstance is > 0
            and <= 1_000_000
            && (item.ProductStableSyncId is null
                ? item.MenuItemSyncId is null && item.MenuItemInstanceIndex is null
                    && item.MenuItemSelectionType is null && item.MenuChoiceGroupName is null
                : IsCanonicalSyncId(item.MenuItemSyncId)
                  && item.MenuItemInstanceIndex is > 0
                      and <= 10_000
                  && item.MenuItemSelectionType switch
                  {
                      "Included" => item.MenuChoiceGroupName is null,
                      "Choice" => item.MenuChoiceGroupName is not null
                          && IsOptionalBoundedCanonicalText(
                              item.MenuChoiceGroupName,
                              100),
                      _ => false
                  });
    }

    /// <summary>
    /// Null passes. Otherwise the text must be non-empty, within the limit, free of leading or
    /// trailing whitespace and free of control characters, so " A" and "A\n" both fail.
    /// </summary>
    private static bool IsOptionalBoundedCanonicalText(string? value, int maximumLength)
        => value is null
            || value.Length > 0 && value.Length <= maximumLength
               && string.Equals(value, value.Trim(), StringComparison.Ordinal)
               && !value.Any(char.IsControl);

    /// <summary>
    /// Validates product, category, variant and option ids, plus menu and menu-item ids when menus
    /// are present; null menus or menu items and a default item array fail here.
    /// </summary>
    private static bool HasValidCatalogStableIdentities(PosCatalogSnapshot catalog)
        => catalog.Products.All(static product =>
                IsCanonicalSyncId(product.StableSyncId)
                && IsOptionalCanonicalSyncId(product.CategoryStableSyncId)
                && product.Variants.All(static variant => IsCanonicalSyncId(variant.StableSyncId))
                && product.OptionGroups.All(static group =>
                    IsCanonicalSyncId(group.StableSyncId)
                    && group.Options.All(static option => IsCanonicalSyncId(option.StableSyncId))))
            && (catalog.Menus.IsDefault || catalog.Menus.All(static menu =>
                menu is not null && IsCanonicalSyncId(menu.StableSyncId)
                && !menu.Items.IsDefault && menu.Items.All(static item =>
                    item is not null && IsCanonicalSyncId(item.StableSyncId)
                    && IsCanonicalSyncId(item.ProductStableSyncId))));

    private static bool IsOptionalCanonicalSyncId(string? value) => value is null || IsCanonicalSyncId(value);

    /// <summary>
    /// Accepts only the lowercase, hyphenated 36-character GUID form, because the value must equal
    /// its own re-formatting; uppercase or braced forms and the all-zero GUID are rejected.
    /// </summary>
    private static bool IsCanonicalSyncId(string? value)
        => value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// Each option group must have a minimum of at least zero, a maximum no smaller than its
    /// minimum, and a maximum no larger than its option count; a group with 2 options and a maximum
    /// of 3 fails.
    /// </summary>
    private static bool HasValidCatalogShape(PosCatalogProductSnapshot product)
        => !product.Variants.IsDefault
           && !product.OptionGroups.IsDefault
           && product.OptionGroups.All(group =>
               !group.Options.IsDefault
               && group.MinimumSelections >= 0
               && group.MaximumSelections >= group.MinimumSelections
               && group.MaximumSelections <= group.Options.Length);

    private static bool HasValidOptionGroupSelection(PosCatalogProductSnapshot product, ImmutableArray<string> selectedOptionStableSyncIds)
    {
        var selectedOptionIds = selectedOptionStableSyncIds.ToHashSet(StringComparer.Ordinal);
        return product.OptionGroups.All(group =>
        {
            var selectedCount = group.Options.Count(option => selectedOptionIds.Contains(option.StableSyncId));
            return selectedCount >= group.MinimumSelections && selectedCount <= group.MaximumSelections;
        });
    }

    /// <summary>
    /// Flattening options across groups makes option ids unique per product, not only per group.
    /// </summary>
    private static bool HasDuplicateNestedCatalogIds(PosCatalogProductSnapshot product)
        => product.Variants.GroupBy(static variant => variant.StableSyncId, StringComparer.Ordinal)
               .Any(static group => group.Count() > 1)
           || product.OptionGroups.GroupBy(static group => group.StableSyncId, StringComparer.Ordinal)
               .Any(static group => group.Count() > 1)
           || product.OptionGroups.SelectMany(static group => group.Options)
               .GroupBy(static option => option.StableSyncId, StringComparer.Ordinal)
               .Any(static group => group.Count() > 1);

    /// <summary>
    /// Variant overrides that are null are skipped, and option deltas may be negative down to the
    /// negated bound because they can lower a price.
    /// </summary>
    private static bool HasOutOfRangeCatalogMoney(PosCatalogProductSnapshot product)
        => product.UnitPrice > MaxPersistedMoney
           || product.TakeAwayPrice > MaxPersistedMoney
           || product.DeliveryPrice > MaxPersistedMoney
           || product.Variants.Any(static variant =>
               variant.UnitPriceOverride is > MaxPersistedMoney)
           || product.OptionGroups.SelectMany(static group => group.Options).Any(static option =>
               option.PriceDelta < -MaxPersistedMoney || option.PriceDelta > MaxPersistedMoney);

    /// <summary>
    /// Runs after the range check, so only non-negative prices and an accepted tax rate are tested
    /// here; option deltas are left free to be negative.
    /// </summary>
    private static bool IsValidCatalogProduct(PosCatalogProductSnapshot product)
        => product.UnitPrice >= 0m
           && PosOrderTaxCalculator.IsValidRate(product.TaxPercentage)
           && product.TakeAwayPrice >= 0m
           && product.DeliveryPrice >= 0m
           && product.Variants.All(static variant => variant.UnitPriceOverride is null or >= 0m);

    private static decimal ResolveBaseUnitPrice(PosCatalogProductSnapshot product, string orderType)
        => PosChannelPriceResolver.ResolveProductUnitPrice(
            product.UnitPrice,
            product.TakeAwayPrice,
            product.DeliveryPrice,
            orderType);

    /// <summary>
    /// Rounds to two decimals with midpoints away from zero, so 0.005 becomes 0.01 and -0.005
    /// becomes -0.01.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The timestamp must have a zero UTC offset and BusinessId must be positive. All listed
    /// identifiers must be non-blank and at most 256 characters, OperationId must be a canonical
    /// GUID, and the currency must be three uppercase ASCII letters, so "try" or "TL" is rejected.
    /// </summary>
    private static bool IsValidExecutionContext(PosKernelExecutionContext context)
        => context.Policy is not null
           && context.BusinessId > 0
           && context.CreatedAtUtc.Offset == TimeSpan.Zero
           && new[]
               {
                   context.NodeId,
                   context.DeviceId,
                   context.UserId,
                   context.EngineVersion,
                   context.ContractVersion,
                   context.SnapshotVersion,
                   context.OperationId,
                   context.IdempotencyKey
               }.All(value => !string.IsNullOrWhiteSpace(value) && value.Length <= MaxIdentityLength)
           && (context.BranchId is null || context.BranchId.Length <= MaxIdentityLength)
           && IsCanonicalSyncId(context.OperationId)
           && context.Policy.CurrencyCode is { Length: 3 } currencyCode
           && currencyCode.All(static character => character is >= 'A' and <= 'Z');

    /// <summary>
    /// Requires exactly 64 characters, each a digit or a lowercase a to f.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The loop stops at the first partial sum above the bound, and the sum is rounded only at the
    /// end, after all line totals are added.
    /// </summary>
    private static decimal? SumLineTotals(IReadOnlyList<PosOrderCreateLineResult> lines)
    {
        try
        {
            decimal sum = 0m;
            foreach (var line in lines)
            {
                sum += line.TotalPrice;

                // Stop as soon as the sum leaves the persisted money range.
                if (sum > MaxPersistedMoney)
                {
                    return null;
                }
            }

            return RoundMoney(sum);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The total passed in is the already discounted base; each line contributes its total price
    /// and its own tax percentage, which is null for menu lines, together with the policy default
    /// rate and the tax-included setting.
    /// </summary>
    private static PosOrderTaxBreakdown CalculateOrderTax(
        decimal totalAmount,
        IReadOnlyList<PosOrderCreateLineResult> lines,
        decimal taxPercentage,
        bool taxIncludedInPrices)
        => PosOrderTaxCalculator.CalculateBreakdown(
            totalAmount,
            lines.Select(line => new PosOrderTaxLine(line.TotalPrice, line.TaxPercentage)),
            taxPercentage,
            taxIncludedInPrices);
}
