/*
 * Replaces the selected options, or only the per-unit extra charge, on one or more lines of an
 * open order. It returns a repriced order snapshot, per-line results, side-effect intents and
 * deterministic input and result hashes. Replace runs a fixed sequence of gates: null and shape
 * checks, input hashing, policy, branch and order binding, lock states, and then ledger conditions
 * that route to online evaluation. Each targeted line is either repriced in place, when only the
 * charge changes, or rebuilt by the line materializer against the catalog. Totals and tax are then
 * recomputed over non-cancelled lines, and the order version advances by one.
 */
namespace DraviLin.PosKernel;

using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

public static class PosOrderItemOptionsKernel
{
    /// <summary>
    /// Must equal context.EngineVersion exactly, and ContractVersion must match the same way, or
    /// Replace rejects at the boundary.
    /// </summary>
    public const string EngineVersion = "pos-order-item-options-kernel-v1";
    public const string ContractVersion = "pos-order-item-options-v1";
    /// <summary>
    /// Upper bound for every persisted money result checked here: each line total, the order total
    /// and the final amount after tax.
    /// </summary>
    private const decimal MaxMoney = 999_999_999_999_999.99m;
    /// <summary>
    /// Per-unit bound applied only to the extra charge supplied in the command, before any line
    /// total is computed.
    /// </summary>
    private const decimal MaxExtraCharge = 9_999_999_999_999_999.99m;
    /// <summary>
    /// Compared case-insensitively, and used for both the order status and each targeted item's
    /// status.
    /// </summary>
    private static readonly ImmutableHashSet<string> LockedStatuses = ImmutableHashSet.Create(
        StringComparer.OrdinalIgnoreCase, "Cancelled", "Completed", "Paid", "Refunded", "Closed");
    /// <summary>
    /// Compared case-sensitively, unlike LockedStatuses.
    /// </summary>
    private static readonly ImmutableHashSet<string> LockedDeliveryStatuses = ImmutableHashSet.Create(
        StringComparer.Ordinal, "PickedUp", "OnTheWay", "OutForDelivery", "HandedOver", "Delivered", "Cancelled");

    public static PosOrderItemOptionsResult Replace(
        PosKernelExecutionContext context,
        PosOrderItemOptionsCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog)
    {
        // Runs first so no later step touches a null argument or a default ImmutableArray; the
        // rejection carries no order id, because the order itself may be null.
        if (!HasStructuralInput(context, command, order, catalog))
        {
            return Reject(null, null, 0, "invalid-kernel-input", "The option replacement input is invalid.");
        }

        // Shape checks on the command. Up to 100 lines with distinct item ids, and up to 100
        // distinct canonical option ids per line. Any extra charge must already have two decimals:
        // 1.005 rounds to 1.01, which differs from the input, so it is rejected. Rejections here
        // carry no input hash.
        if (context.EngineVersion != EngineVersion
            || context.ContractVersion != ContractVersion
            || !HasCanonicalContext(context)
            || !CanonicalId(command.OrderStableSyncId)
            || command.ExpectedOrderVersion <= 0
            || command.Items.IsDefaultOrEmpty
            || command.Items.Length > 100
            || command.Items.Any(static line => !CanonicalId(line.OrderItemStableSyncId)
                || line.OptionStableSyncIds.IsDefault
                || line.OptionStableSyncIds.Length > 100
                || line.OptionStableSyncIds.Any(value => !CanonicalId(value))
                || line.ExtraCharge is { } extra && (extra is < 0 or > MaxExtraCharge || Round(extra) != extra)
                || line.OptionStableSyncIds.Distinct(StringComparer.Ordinal).Count() != line.OptionStableSyncIds.Length)
            || command.Items.Select(static line => line.OrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != command.Items.Length)
        {
            return Reject(null, order.OrderStableSyncId, order.Version, "invalid-kernel-input", "The option replacement boundary is invalid.");
        }

        // Computed only after the boundary passes, so every later result, rejected or not, carries
        // this hash.
        var inputSha = InputHash(context, command, order, catalog);
        if (!context.Policy.PosModuleEnabled)
        {
            return Reject(inputSha, order, "pos-module-disabled", "The signed business policy disables POS operations.");
        }

        // Any non-null BranchId routes to online evaluation rather than rejecting.
        if (context.BranchId is not null)
        {
            return RequiresOnline(inputSha, order, "branch-offline-unsupported", "Branch-scoped option changes require current Cloud authority.");
        }

        // The command's expected version must equal the snapshot's version. Excluding
        // long.MaxValue keeps the checked increment at the end from overflowing. ValidOrder also
        // recomputes the stored totals and tax.
        if (command.OrderStableSyncId != order.OrderStableSyncId || command.ExpectedOrderVersion != order.Version || order.Version == long.MaxValue || !ValidOrder(order, context.Policy))
        {
            return Reject(inputSha, order, "order-binding-invalid", "The signed order snapshot does not match the option command.");
        }

        if (LockedStatuses.Contains(order.Status))
        {
            return Reject(inputSha, order, "order-item-options-locked", "Options cannot be changed on a terminal order.");
        }

        // A delivery order locks once it is actually delivered or its status is in the locked set,
        // unless the workflow bypass helper reports a synthetic marker.
        if (string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal)
            && !PosDeliveryWorkflowBypass.IsSyntheticMarker(order.OrderType, order.DeliveryStatus, order.IsDeliveryWorkflowBypassed, order.IsActuallyDelivered)
            && (order.IsActuallyDelivered
                || order.DeliveryStatus is not null
                   && LockedDeliveryStatuses.Contains(order.DeliveryStatus)))
        {
            return Reject(inputSha, order, "delivery-item-edit-locked", "The delivery has advanced beyond the item-edit boundary.");
        }

        // These ledgers are representable in the floor snapshot, but this first slice intentionally
        // does not claim payment/refund or late-charge recalculation semantics on either branch.
        // A server or model without the complete signed ledger proof must route before they move.
        if (order.DiscountAmount != 0m)
        {
            return RequiresOnline(inputSha, order, "discount-repricing-online-required", "Discounted orders require current Cloud repricing.");
        }

        // Because every order with payment, refund or change state routes online, the accepted
        // result can reset AmountPaid and ChangeAmount to zero and set AmountDue to the final
        // amount. The discount gate above likewise makes DiscountAmount zero safe to write.
        if (order.HasPaymentHistory || order.HasRefundHistory || order.IsPrePaid || order.AmountPaid != 0m || order.ChangeAmount != 0m)
        {
            return RequiresOnline(inputSha, order, "financial-ledger-online-required", "Orders with a financial ledger require current Cloud authority.");
        }
        // ToDictionary throws ArgumentException if the catalog holds two products with the same
        // id.
        var productsById = catalog.Products.ToDictionary(static product => product.StableSyncId, StringComparer.Ordinal);
        // Keys are already known to be distinct from the boundary check, so this cannot throw.
        var changesById = command.Items.ToDictionary(static line => line.OrderItemStableSyncId, StringComparer.Ordinal);
        var updatedLines = ImmutableArray.CreateBuilder<PosOrderItemOptionsLineResult>();
        // The capacity equals the item count. Every iteration either adds exactly one item or
        // returns, which MoveToImmutable at the end requires.
        var updatedItems = ImmutableArray.CreateBuilder<PosOpenOrderItemSnapshot>(order.Items.Length);
        foreach (var item in order.Items)
        {
            // Items not named in the command pass through unchanged, keeping their version.
            if (!changesById.TryGetValue(item.OrderItemStableSyncId, out var change))
            {
                updatedItems.Add(item);
                continue;
            }

            if (item.Complimentary is not null)
            {
                return Reject(
                    inputSha,
                    order,
                    "order-item-complimentary-locked",
                    "İkram edilmiş üründe seçenek değişmez; önce ikramı geri alın.");
            }

            // Only positive, unpaid quantities up to 1000 on a non-terminal item with a product id
            // are editable. Bounding the version keeps the checked increment from overflowing.
            if (item.ProductStableSyncId is null
                || item.Version <= 0
                || item.Version == long.MaxValue
                || item.Quantity <= 0
                || item.Quantity > 1000
                || item.QuantityPaid != 0
                || LockedStatuses.Contains(item.Status))
            {
                return Reject(inputSha, order, "order-item-options-locked", "The target order item is not editable.");
            }

            // A null charge in the command keeps the item's existing per-unit extra charge.
            var adjustment = change.ExtraCharge ?? item.ExtraChargePerUnit;
            // Fast path: taken only when the command supplies a charge and its option list equals
            // the item's current option ids sorted ordinally. For example, an item holding [b,a]
            // with command [a,b] takes this path; command [b,a] goes to the materializer.
            if (change.ExtraCharge is not null
                && item.SelectedOptions.Select(static option => option.OptionStableSyncId).Order(StringComparer.Ordinal).SequenceEqual(change.OptionStableSyncIds))
            {
                decimal totalPrice;
                try
                {
                    // Options and unit price are reused as stored. For example, unit price 10.00,
                    // options 1.50, adjustment 0.25 and quantity 3 give 11.75 × 3 = 35.25. Decimal
                    // overflow is caught below.
                    totalPrice = Round((item.UnitPrice + item.OptionsExtraPerUnit + adjustment) * item.Quantity);
                }
                catch (OverflowException)
                {
                    return Reject(inputSha, order, "order-total-out-of-range", "The resulting line total is outside the persisted money range.");
                }

                if (totalPrice < 0 || totalPrice > MaxMoney)
                {
                    return Reject(inputSha, order, "order-total-out-of-range", "The resulting line total is outside the persisted money range.");
                }

                // Only the charge, total and version change; selected options and unit price stay
                // as they were.
                var repriced = item with
                {
                    ExtraChargePerUnit = adjustment,
                    TotalPrice = totalPrice,
                    Version = checked(item.Version + 1),
                };
                updatedItems.Add(repriced);
                updatedLines.Add(new PosOrderItemOptionsLineResult(
                    repriced.OrderItemStableSyncId,
                    repriced.SelectedOptions,
                    repriced.UnitPrice,
                    repriced.OptionsExtraPerUnit,
                    repriced.TotalPrice,
                    repriced.Version));
                continue;
            }

            // Rebuilds unit price, option extras and line total from the catalog for this order
            // type, using the requested options and the resolved adjustment.
            var materialization = PosOrderLineMaterializer.Materialize(order.OrderType,
                new PosOrderLineMaterializationRequest(
                    item.ProductStableSyncId,
                    item.Quantity,
                    item.VariantStableSyncId,
                    change.OptionStableSyncIds,
                    adjustment),
                productsById);
            // When the materializer gives no code or message, generic option-selection text is
            // substituted.
            if (!materialization.Accepted || materialization.Value is null)
            {
                return Reject(
                    inputSha,
                    order,
                    materialization.RejectionCode ?? "option-selection-invalid",
                    materialization.RejectionMessage ?? "The selected options are not valid for the signed catalog.");
            }

            var materialized = materialization.Value!;
            var updated = item with
            {
                SelectedOptions = materialized.SelectedOptions,
                UnitPrice = materialized.UnitPrice,
                OptionsExtraPerUnit = materialized.OptionsExtraPerUnit,
                TotalPrice = materialized.TotalPrice,
                ExtraChargePerUnit = adjustment,
                Version = checked(item.Version + 1),
            };
            updatedItems.Add(updated);
            updatedLines.Add(new PosOrderItemOptionsLineResult(
                updated.OrderItemStableSyncId,
                updated.SelectedOptions,
                updated.UnitPrice,
                updated.OptionsExtraPerUnit,
                updated.TotalPrice,
                updated.Version));
        }

        // A target id absent from the order leaves fewer line results than command lines, so the
        // whole command fails.
        if (updatedLines.Count != command.Items.Length)
        {
            return Reject(inputSha, order, "order-item-binding-missing", "A target item is missing from the signed floor snapshot.");
        }

        decimal total;
        try
        {
            // Cancelled lines are excluded, matching the check in ValidOrder. A decimal Sum that
            // overflows throws and is reported as out of range.
            total = Round(updatedItems.Where(static item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).Sum(static item => item.TotalPrice));
        }
        catch (OverflowException)
        {
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting total is outside the persisted money range.");
        }

        if (total < 0 || total > MaxMoney)
        {
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting total is outside the persisted money range.");
        }

        // Tax is computed over the same non-cancelled lines as the total, with the policy's
        // default rate and price-inclusion mode.
        var tax = PosOrderTaxCalculator.Calculate(
            total,
            PosOrderTaxCalculator.Lines(updatedItems.Where(static item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))),
            context.Policy.DefaultTaxPercentage,
            context.Policy.TaxIncludedInPrices);
        if (tax.FinalAmount < 0 || tax.FinalAmount > MaxMoney)
        {
            return Reject(inputSha, order, "order-total-out-of-range", "The resulting final amount is outside the persisted money range.");
        }

        // The order version rises by exactly one, however many lines changed.
        var updatedOrder = order with
        {
            Version = checked(order.Version + 1),
            TotalAmount = total,
            DiscountAmount = 0,
            TaxAmount = tax.TaxAmount,
            FinalAmount = tax.FinalAmount,
            AmountPaid = 0,
            AmountDue = tax.FinalAmount,
            ChangeAmount = 0,
            Items = updatedItems.MoveToImmutable(),
        };
        var effects = Effects(context, order);
        var lines = updatedLines.ToImmutable();
        // The result reports both the base version and the new version, with the result hash
        // covering the updated order, lines and effects.
        return new PosOrderItemOptionsResult(
            PosOrderItemOptionsDisposition.Accepted,
            null,
            null,
            inputSha,
            ResultHash(inputSha, updatedOrder, lines, effects),
            order.OrderStableSyncId,
            order.Version,
            updatedOrder.Version,
            lines,
            effects,
            updatedOrder);
    }

    /// <summary>
    /// Enumerating a default ImmutableArray throws, so these IsDefault checks protect every later
    /// LINQ call over items and products.
    /// </summary>
    private static bool HasStructuralInput(
        PosKernelExecutionContext? context,
        PosOrderItemOptionsCommand? command,
        PosOpenOrderSnapshot? order,
        PosCatalogSnapshot? catalog)
    {
        return context is not null
            && command is not null
            && order is not null
            && catalog is not null
            && !order.Items.IsDefault
            && !catalog.Products.IsDefault;
    }

    /// <summary>
    /// The creation time must carry a zero UTC offset, and every identity field must be canonical
    /// before hashing.
    /// </summary>
    private static bool HasCanonicalContext(PosKernelExecutionContext context)
    {
        return context.BusinessId > 0
            && context.RoleVersion > 0
            && context.CreatedAtUtc.Offset == TimeSpan.Zero
            && CanonicalId(context.OperationId)
            && PosDeliveryLifecycleKernel.HasCanonicalLocalDeviceIdentity(context.DeviceId)
            && CanonicalId(context.UserId)
            && Identity(context.NodeId, 128)
            && Identity(context.IdempotencyKey, 128)
            && Sha(context.UserScopeSha256)
            && Identity(context.SnapshotVersion, 256);
    }

    /// <summary>
    /// Trusts no stored amount. The total, tax, final amount and amount due are each recomputed and
    /// compared after two-decimal rounding, and items must have canonical ids, non-default options
    /// and positive versions.
    /// </summary>
    private static bool ValidOrder(PosOpenOrderSnapshot order, PosKernelBusinessPolicy policy)
    {
        return CanonicalId(order.OrderStableSyncId)
            && Sha(order.SnapshotHash)
            && order.Version > 0
            && order.Items.All(static item => CanonicalId(item.OrderItemStableSyncId) && !item.SelectedOptions.IsDefault && item.Version > 0)
            && order.CurrencyCode == policy.CurrencyCode
            && order.TotalAmount is >= 0 and <= MaxMoney
            && Round(order.TotalAmount) == Round(order.Items.Where(static item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase)).Sum(static item => item.TotalPrice))
            && PosOrderTaxCalculator.HasValidLineRates(order.Items)
            && Round(order.TaxAmount) == StoredTax(order, policy).TaxAmount
            && Round(order.FinalAmount) == StoredTax(order, policy).FinalAmount
            && Round(order.AmountDue) == Round(order.FinalAmount);
    }

    /// <summary>
    /// Recomputes tax from the stored total. ValidOrder calls it twice, once for the tax amount and
    /// once for the final amount.
    /// </summary>
    private static PosOrderTaxResult StoredTax(PosOpenOrderSnapshot order, PosKernelBusinessPolicy policy) =>
        PosOrderTaxCalculator.Calculate(
            order.TotalAmount,
            PosOrderTaxCalculator.Lines(order.Items.Where(static item => !string.Equals(item.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))),
            policy.DefaultTaxPercentage,
            policy.TaxIncludedInPrices);

    /// <summary>
    /// The options intent is always first; kitchen, delivery and inventory intents follow in that
    /// fixed order when their modules are on. Delivery also requires order type Delivery.
    /// </summary>
    private static ImmutableArray<PosSideEffectIntent> Effects(PosKernelExecutionContext context, PosOpenOrderSnapshot order)
    {
        var effects = ImmutableArray.CreateBuilder<PosSideEffectIntent>();
        effects.Add(new PosSideEffectIntent("order.item-options-replaced", order.OrderStableSyncId));
        if (context.Policy.KitchenModuleEnabled)
        {
            effects.Add(new PosSideEffectIntent("kitchen.order-updated", order.OrderStableSyncId));
        }

        if (context.Policy.DeliveryModuleEnabled && order.OrderType == "Delivery")
        {
            effects.Add(new PosSideEffectIntent("delivery.order-updated", order.OrderStableSyncId));
        }

        if (context.Policy.StockModuleEnabled)
        {
            effects.Add(new PosSideEffectIntent("inventory.reservation-reconciled", order.OrderStableSyncId));
        }

        return effects.ToImmutable();
    }

    /// <summary>
    /// Only catalog products referenced by targeted items are hashed, sorted by ordinal id, so
    /// changes to unrelated products leave the hash unchanged. The timestamp goes through the
    /// deterministic formatter.
    /// </summary>
    private static string InputHash(
        PosKernelExecutionContext context,
        PosOrderItemOptionsCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog)
    {
        var productIds = order.Items
            .Where(item => command.Items.Any(line => line.OrderItemStableSyncId == item.OrderItemStableSyncId))
            .Select(static item => item.ProductStableSyncId)
            .Where(static value => value is not null)
            .Select(static value => value!)
            .ToHashSet(StringComparer.Ordinal);
        var products = catalog.Products.Where(product => productIds.Contains(product.StableSyncId))
            .OrderBy(static product => product.StableSyncId, StringComparer.Ordinal);
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.UserScopeSha256,
            context.RoleVersion,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            command,
            order,
            Catalog = new { catalog.SnapshotHash, catalog.HasConfiguredCampaigns, Products = products },
        })).Sha256Hex;
    }

    /// <summary>
    /// Binds the accepted outcome to its input hash, so the same input and output always give the
    /// same result hash.
    /// </summary>
    private static string ResultHash(string inputSha, PosOpenOrderSnapshot order, ImmutableArray<PosOrderItemOptionsLineResult> lines, ImmutableArray<PosSideEffectIntent> effects)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            inputSha,
            Disposition = PosOrderItemOptionsDisposition.Accepted.ToString(),
            Order = order,
            Lines = lines,
            Effects = effects,
        })).Sha256Hex;
    }

    private static PosOrderItemOptionsResult RequiresOnline(string inputSha, PosOpenOrderSnapshot order, string code, string message)
        => NonAccepted(PosOrderItemOptionsDisposition.RequiresOnlineEvaluation, inputSha, order, code, message);

    /// <summary>
    /// The null-forgiving operator passes order on as is; callers reach this overload only after
    /// the structural check.
    /// </summary>
    private static PosOrderItemOptionsResult Reject(string? inputSha, PosOpenOrderSnapshot? order, string code, string message)
        => NonAccepted(PosOrderItemOptionsDisposition.Rejected, inputSha, order!, code, message);

    /// <summary>
    /// Used before an input hash exists. The version is reported as both base and result, with no
    /// result hash.
    /// </summary>
    private static PosOrderItemOptionsResult Reject(string? inputSha, string? orderId, long version, string code, string message)
    {
        return new PosOrderItemOptionsResult(
            PosOrderItemOptionsDisposition.Rejected,
            code,
            message,
            inputSha,
            null,
            orderId,
            version,
            version,
            ImmutableArray<PosOrderItemOptionsLineResult>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null);
    }

    private static PosOrderItemOptionsResult NonAccepted(
        PosOrderItemOptionsDisposition disposition,
        string? inputSha,
        PosOpenOrderSnapshot order,
        string code,
        string message)
    {
        // The non-accepted result hash covers only the input hash, the disposition and the code;
        // it is null when no input hash was computed.
        return new PosOrderItemOptionsResult(
            disposition,
            code,
            message,
            inputSha,
            inputSha is null ? null : DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { inputSha, disposition = disposition.ToString(), code })).Sha256Hex,
            order.OrderStableSyncId,
            order.Version,
            order.Version,
            ImmutableArray<PosOrderItemOptionsLineResult>.Empty,
            ImmutableArray<PosSideEffectIntent>.Empty,
            null);
    }

    /// <summary>
    /// Accepts only the lowercase 36-character hyphenated form of a non-empty GUID. An uppercase
    /// value parses but fails the round-trip comparison, because ToString("D") emits lowercase.
    /// </summary>
    private static bool CanonicalId(string? value)
    {
        return value is not null
            && Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty
            && value == parsed.ToString("D");
    }

    /// <summary>
    /// Non-empty, at most the given length, no surrounding whitespace, and only ASCII letters,
    /// digits and the five listed punctuation characters.
    /// </summary>
    private static bool Identity(string? value, int maximum)
    {
        return value is not null
            && value.Length > 0 && value.Length <= maximum
            && value == value.Trim()
            && value.All(static character => char.IsAsciiLetterOrDigit(character)
                || character is '.' or '_' or ':' or '-' or '~');
    }

    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase digits fail.
    /// </summary>
    private static bool Sha(string? value)
    {
        return value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Two decimals with midpoint away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Stateless rule that decides, from a preparation status and two flags, whether an item still
/// needs kitchen preparation.
/// </summary>
public static class PosOrderItemPreparationRule
{
    /// <summary>
    /// Defines which order items still require kitchen preparation. Pending always does.
    /// An item whose preparation workflow was bypassed and that is persisted as Delivered
    /// also counts as unprepared. ReadyForDelivery is unprepared only while the kitchen
    /// module is disabled and no bypass applies.
    /// </summary>
    public static bool IsUnprepared(
        string? preparationStatus,
        bool isPreparationWorkflowBypassed,
        bool kitchenModuleEnabled)
    {
        // All comparisons are ordinal and case-sensitive; a null or unrecognised status yields
        // false.
        return string.Equals(preparationStatus, "Pending", StringComparison.Ordinal)
            || (isPreparationWorkflowBypassed
                && string.Equals(preparationStatus, "Delivered", StringComparison.Ordinal))
            || (!kitchenModuleEnabled
                && !isPreparationWorkflowBypassed
                && string.Equals(preparationStatus, "ReadyForDelivery", StringComparison.Ordinal));
    }
}

/// <summary>
/// Validation helpers for the per-unit money parts of an order line.
/// </summary>
internal static class PosOrderLineMoney
{
    /// <summary>
    /// Unit price and extra charge must lie in zero to maximum, while the option extra may be
    /// negative down to minus maximum. The three must still sum to zero or more: for example, 5 +
    /// (-6) + 0 = -1 fails.
    /// </summary>
    internal static bool HasValidPerUnitParts(
        decimal unitPrice,
        decimal optionsExtraPerUnit,
        decimal extraChargePerUnit,
        decimal maximum)
    {
        if (unitPrice < 0 || unitPrice > maximum
            || extraChargePerUnit < 0 || extraChargePerUnit > maximum
            || !IsValidOptionPrice(optionsExtraPerUnit, maximum))
        {
            return false;
        }

        // Decimal addition throws on overflow; that case is reported as invalid rather than
        // propagated.
        try
        {
            return unitPrice + optionsExtraPerUnit + extraChargePerUnit >= 0;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Symmetric range, since option prices may lower the unit price.
    /// </summary>
    internal static bool IsValidOptionPrice(decimal value, decimal maximum) =>
        value >= -maximum && value <= maximum;
}
