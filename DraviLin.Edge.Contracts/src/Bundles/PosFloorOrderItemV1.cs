/*
 * Defines two immutable JSON records, an order item and one of its selected options, whose
 * constructors check and normalize every input through PosBundleContractGuardV1 and throw on the
 * first bad value. The two shorter item constructors forward to the JsonConstructor with an extra
 * charge of zero, the bypass flag false and every menu composition field null. The item
 * canonicalizes its options first and then requires the stated total to equal the rounded sum of
 * unit price, option extra prices and extra charge, times quantity. Equality compares every
 * property and the options element by element, and unknown JSON members are rejected on
 * deserialization.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>One active order item with only its immutable selected options.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderItemV1
{
    /// <summary>Maximum selected options for one order item.</summary>
    public const int MaximumOptionCount = 256;
    /// <summary>
    /// Shared cap for unit price, extra charge and total price; quantities use the separate cap
    /// below.
    /// </summary>
    private static readonly decimal MaximumMoney = 999999999.99m;
    private static readonly decimal MaximumQuantity = 999999.99m;

    /// <summary>Creates a validated order item.</summary>
    public PosFloorOrderItemV1(
        string syncId,
        string productSyncId,
        string menuSyncId,
        string variantSyncId,
        string displayName,
        decimal unitPrice,
        decimal quantity,
        decimal quantityPaid,
        decimal totalPrice,
        string status,
        string preparationStatus,
        string notes,
        DateTimeOffset createdAtUtc,
        ImmutableArray<PosFloorOrderItemOptionV1> options)
        : this(syncId, productSyncId, menuSyncId, variantSyncId, displayName, unitPrice, quantity,
               quantityPaid, totalPrice, extraCharge: 0m, status, preparationStatus, notes,
               createdAtUtc, options)
    {
    }

    /// <summary>Creates a validated order item while rejecting a conflicting total.</summary>
    public PosFloorOrderItemV1(
        string syncId,
        string productSyncId,
        string menuSyncId,
        string variantSyncId,
        string displayName,
        decimal unitPrice,
        decimal quantity,
        decimal quantityPaid,
        decimal totalPrice,
        decimal extraCharge,
        string status,
        string preparationStatus,
        string notes,
        DateTimeOffset createdAtUtc,
        ImmutableArray<PosFloorOrderItemOptionV1> options)
        : this(syncId, productSyncId, menuSyncId, variantSyncId, displayName, unitPrice, quantity,
               quantityPaid, totalPrice, extraCharge, status, preparationStatus,
               isPreparationWorkflowBypassed: false, notes, createdAtUtc, options,
               menuItemSyncId: null, menuItemInstanceIndex: null, menuInstance: null,
               menuItemSelectionType: null, menuChoiceGroupName: null)
    {
    }

    /// <summary>Creates a validated order item bound to one active menu composition instance.</summary>
    [JsonConstructor]
    public PosFloorOrderItemV1(
        string syncId,
        string productSyncId,
        string menuSyncId,
        string variantSyncId,
        string displayName,
        decimal unitPrice,
        decimal quantity,
        decimal quantityPaid,
        decimal totalPrice,
        decimal extraCharge,
        string status,
        string preparationStatus,
        bool isPreparationWorkflowBypassed,
        string notes,
        DateTimeOffset createdAtUtc,
        ImmutableArray<PosFloorOrderItemOptionV1> options,
        string? menuItemSyncId = null,
        int? menuItemInstanceIndex = null,
        int? menuInstance = null,
        string? menuItemSelectionType = null,
        string? menuChoiceGroupName = null)
    {
        // SyncId is required; the product, menu and variant ids go through the optional
        // normalizer, and the null checks that follow treat whatever it returns as null as absent.
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        ProductSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(
            productSyncId,
            nameof(productSyncId));
        MenuSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(menuSyncId, nameof(menuSyncId));
        VariantSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(
            variantSyncId,
            nameof(variantSyncId));
        // Runs after normalization, so an item needs at least one of a product id or a menu id
        // that survived normalization.
        if (ProductSyncId is null && MenuSyncId is null)
            throw new ArgumentException("An order item requires a product or menu sync id.",
                nameof(productSyncId));
        MenuItemSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(
            menuItemSyncId,
            nameof(menuItemSyncId));
        // Accepts null or a value from 1 to 10,000 inclusive; 0, negatives and 10,001 fail the
        // pattern, are not null, and reach the throw.
        MenuItemInstanceIndex = menuItemInstanceIndex is { } validInstance &&
            validInstance is > 0 and <= 10_000
            ? validInstance
            : menuItemInstanceIndex is null
                ? null
                : throw new ArgumentOutOfRangeException(nameof(menuItemInstanceIndex));
        // Same shape as the index check, with an upper bound of 1,000,000.
        MenuInstance = menuInstance is { } validMenuInstance &&
            validMenuInstance is > 0 and <= 1_000_000
            ? validMenuInstance
            : menuInstance is null
                ? null
                : throw new ArgumentOutOfRangeException(nameof(menuInstance));
        // Only the exact, case-sensitive strings "Included" and "Choice" are accepted; null means
        // no selection kind.
        if (menuItemSelectionType is not null &&
            menuItemSelectionType is not ("Included" or "Choice"))
            throw new ArgumentException("The menu item selection type is invalid.",
                nameof(menuItemSelectionType));
        // Assigned only after the check above, so the stored value is null or one of the two
        // allowed strings.
        MenuItemSelectionType = menuItemSelectionType;
        // The group name is optional and validated with a limit of 100, before the composition
        // rules below test it for null.
        MenuChoiceGroupName = PosBundleContractGuardV1.ValidateOptionalText(
            menuChoiceGroupName,
            100,
            nameof(menuChoiceGroupName));
        // Because && binds tighter than ||, each line is a separate failing clause. MenuItemSyncId
        // and its index must both be set or both be null. A menu item id needs both a menu and a
        // product. Menu-only fields need a menu, and a menu needs MenuInstance. A selection kind
        // or group name needs a product. When product and menu are both set and any component
        // field is present, "Included" must have no group name, "Choice" must have one, and a null
        // kind fails. Example: product P, menu M, instance 1, item X at index 2, "Choice" with
        // group "Sides" passes; the same item with "Included" throws.
        if ((MenuItemSyncId is not null) != (MenuItemInstanceIndex is not null) ||
            MenuItemSyncId is not null &&
            (MenuSyncId is null || ProductSyncId is null) ||
            MenuSyncId is null && (MenuInstance is not null || MenuItemSelectionType is not null ||
                MenuChoiceGroupName is not null) ||
            MenuSyncId is not null && MenuInstance is null ||
            ProductSyncId is null && (MenuItemSelectionType is not null ||
                MenuChoiceGroupName is not null) ||
            ProductSyncId is not null && MenuSyncId is not null &&
            (MenuItemSyncId is not null || MenuItemSelectionType is not null ||
                MenuChoiceGroupName is not null) &&
            MenuItemSelectionType switch
            {
                "Included" => MenuChoiceGroupName is not null,
                "Choice" => MenuChoiceGroupName is null,
                _ => true
            })
            throw new ArgumentException("The menu composition identity is invalid.",
                nameof(menuItemSyncId));
        // The display name is required, with a limit of 200.
        DisplayName = PosBundleContractGuardV1.ValidateRequiredText(
            displayName,
            200,
            nameof(displayName));
        // The unit price must fall between 0 and MaximumMoney.
        UnitPrice = PosBundleContractGuardV1.ValidateNonNegative(unitPrice, MaximumMoney, nameof(unitPrice));
        // Quantity goes through ValidatePositive, capped at MaximumQuantity; the total formula
        // below multiplies by it.
        Quantity = PosBundleContractGuardV1.ValidatePositive(quantity, MaximumQuantity, nameof(quantity));
        // The paid quantity may be zero, because it uses the non-negative check.
        QuantityPaid = PosBundleContractGuardV1.ValidateNonNegative(
            quantityPaid,
            MaximumQuantity,
            nameof(quantityPaid));
        // Compared only after both values are validated. Equal values are allowed, for example 2
        // paid of 2, but 2.5 paid of 2 throws.
        if (QuantityPaid > Quantity)
            throw new ArgumentException("Paid quantity cannot exceed item quantity.", nameof(quantityPaid));
        // The extra charge defaults to 0 through the shorter constructors and joins the per-unit
        // price in the total check.
        ExtraCharge = PosBundleContractGuardV1.ValidateNonNegative(
            extraCharge,
            MaximumMoney,
            nameof(extraCharge));
        // Options must be set before the total check, which sums them. Equals compares this
        // returned sequence element by element, keyed by StableReadKey, with at most
        // MaximumOptionCount entries.
        Options = PosBundleContractGuardV1.SortUnique(
            options,
            MaximumOptionCount,
            static item => item.StableReadKey,
            nameof(options));
        // The total is range-checked on its own before the cross-check against its components.
        TotalPrice = PosBundleContractGuardV1.ValidateNonNegative(totalPrice, MaximumMoney, nameof(totalPrice));
        // Option extra prices can be negative, down to -99999.99, so this sum can lower the
        // per-unit price.
        var optionTotal = Options.Sum(static option => option.ExtraPrice);
        // Example: unit 4.50, options 0.75 and -0.25, extra 0, quantity 3 gives (4.50 + 0.50) * 3
        // = 15.00. Math.Round with two places uses banker's rounding by default, so unit 2.25 at
        // quantity 0.5 gives 1.125, which rounds to 1.12, not 1.13.
        var expectedTotal = Math.Round((UnitPrice + optionTotal + ExtraCharge) * Quantity, 2);
        // Decimal equality ignores scale, so a total of 15.0 matches 15.00, but any other value,
        // even 0.01 off, throws.
        if (TotalPrice != expectedTotal)
            throw new ArgumentException("Order item total does not match its canonical price components.",
                nameof(totalPrice));
        // The status must be in PosFloorContractValuesV1.OrderItemStatuses, with a limit of 20.
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(
            status,
            PosFloorContractValuesV1.OrderItemStatuses,
            20,
            nameof(status));
        // The preparation status is checked against its own allowlist, with a limit of 32.
        PreparationStatus = PosBundleContractGuardV1.ValidateAllowlistedValue(
            preparationStatus,
            PosFloorContractValuesV1.PreparationStatuses,
            32,
            nameof(preparationStatus));
        // Stored as given, with no check against Status or PreparationStatus.
        IsPreparationWorkflowBypassed = isPreparationWorkflowBypassed;
        // Notes are optional, with a limit of 1000.
        Notes = PosBundleContractGuardV1.ValidateOptionalText(
            notes,
            1000,
            nameof(notes));
        // The creation time passes through ValidateUtc before it is stored.
        CreatedAtUtc = PosBundleContractGuardV1.ValidateUtc(createdAtUtc, nameof(createdAtUtc));
    }
    /// <summary>Stable immutable order-item UUID.</summary>
    public string SyncId { get; }
    /// <summary>Immutable optional explicit product UUID.</summary>
    public string? ProductSyncId { get; }
    /// <summary>Immutable optional explicit menu UUID.</summary>
    public string? MenuSyncId { get; }
    /// <summary>Immutable optional effective menu component row UUID.</summary>
    public string? MenuItemSyncId { get; }
    /// <summary>One-based stored effective menu component row index.</summary>
    public int? MenuItemInstanceIndex { get; }
    /// <summary>One-based stored menu composition instance index.</summary>
    public int? MenuInstance { get; }
    /// <summary>Stored menu component selection kind.</summary>
    public string? MenuItemSelectionType { get; }
    /// <summary>Stored menu choice group name.</summary>
    public string? MenuChoiceGroupName { get; }
    /// <summary>Immutable optional variant UUID selected for this order item.</summary>
    public string? VariantSyncId { get; }
    /// <summary>Immutable product display name snapshot.</summary>
    public string DisplayName { get; }
    /// <summary>Immutable product unit price snapshot before options.</summary>
    public decimal UnitPrice { get; }
    /// <summary>Positive immutable quantity.</summary>
    public decimal Quantity { get; }
    /// <summary>Quantity that has been paid.</summary>
    public decimal QuantityPaid { get; }
    /// <summary>Immutable order-item total, including selected option extra prices.</summary>
    public decimal TotalPrice { get; }
    /// <summary>Immutable customer extra fee included in the total.</summary>
    public decimal ExtraCharge { get; }
    /// <summary>Selected-value order-item status.</summary>
    public string Status { get; }
    /// <summary>Selected-value preparation status.</summary>
    public string PreparationStatus { get; }
    /// <summary>Whether a privileged floor action bypassed item preparation workflow.</summary>
    public bool IsPreparationWorkflowBypassed { get; }
    /// <summary>Optional item note.</summary>
    public string? Notes { get; }
    /// <summary>Item creation time.</summary>
    public DateTimeOffset CreatedAtUtc { get; }
    /// <summary>Canonical immutable option selections.</summary>
    [JsonInclude]
    public ImmutableArray<PosFloorOrderItemOptionV1> Options { get; }

    /// <summary>Compares all values, including the canonical options element by element.</summary>
    public bool Equals(PosFloorOrderItemV1? other) =>
        other is not null && (ReferenceEquals(this, other) ||
            SyncId == other.SyncId && ProductSyncId == other.ProductSyncId &&
            MenuSyncId == other.MenuSyncId && MenuItemSyncId == other.MenuItemSyncId &&
            MenuItemInstanceIndex == other.MenuItemInstanceIndex && MenuInstance == other.MenuInstance &&
            MenuItemSelectionType == other.MenuItemSelectionType &&
            MenuChoiceGroupName == other.MenuChoiceGroupName && VariantSyncId == other.VariantSyncId &&
            DisplayName == other.DisplayName && UnitPrice == other.UnitPrice &&
            Quantity == other.Quantity && QuantityPaid == other.QuantityPaid &&
            TotalPrice == other.TotalPrice && ExtraCharge == other.ExtraCharge &&
            Status == other.Status && PreparationStatus == other.PreparationStatus &&
            IsPreparationWorkflowBypassed == other.IsPreparationWorkflowBypassed &&
            Notes == other.Notes && CreatedAtUtc == other.CreatedAtUtc &&
            Options.SequenceEqual(other.Options));

    /// <summary>Hash code consistent with value equality.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(SyncId, DisplayName, TotalPrice, Quantity, Options.Length);

}

/// <summary>One immutable selected option of an order item.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOrderItemOptionV1
{
    /// <summary>
    /// A symmetric bound, so an option may lower the price by as much as it may raise it.
    /// </summary>
    private static readonly decimal MaximumExtraPrice = 99999.99m;

    /// <summary>Creates one validated selected option.</summary>
    public PosFloorOrderItemOptionV1(
        string stableReadKey,
        string optionGroupSyncId,
        string optionGroupName,
        string optionSyncId,
        string name,
        decimal extraPrice)
    {
        // StableReadKey has its own normalizer, separate from the sync ids; the order item sorts
        // and deduplicates its options by this key.
        StableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey, nameof(stableReadKey));
        // The group id and option id are both required, unlike the optional ids on the order item.
        OptionGroupSyncId = PosBundleContractGuardV1.NormalizeSyncId(
            optionGroupSyncId,
            nameof(optionGroupSyncId));
        // The group display name is required, with a limit of 200.
        OptionGroupName = PosBundleContractGuardV1.ValidateRequiredText(
            optionGroupName,
            200,
            nameof(optionGroupName));
        OptionSyncId = PosBundleContractGuardV1.NormalizeSyncId(optionSyncId, nameof(optionSyncId));
        // The option display name is required, with the same limit of 200.
        Name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            200,
            nameof(name));
        // Inclusive range: -99999.99 and 99999.99 are accepted, while 100000 or -100000 throws
        // ArgumentOutOfRangeException.
        if (extraPrice < -MaximumExtraPrice || extraPrice > MaximumExtraPrice)
            throw new ArgumentOutOfRangeException(nameof(extraPrice),
                "Order option price is outside the v1 bound.");
        // Stored unchanged; any rounding of the item total happens only in the order item's total
        // check.
        ExtraPrice = extraPrice;
    }
    /// <summary>Immutable order-item option UUID, distinct from OptionSyncId.</summary>
    public string StableReadKey { get; }
    /// <summary>Immutable option-group UUID.</summary>
    public string OptionGroupSyncId { get; }
    /// <summary>Immutable option-group display name snapshot.</summary>
    public string OptionGroupName { get; }
    /// <summary>Immutable product option UUID.</summary>
    public string OptionSyncId { get; }
    /// <summary>Immutable option display name snapshot.</summary>
    public string Name { get; }
    /// <summary>Immutable option extra price at submission time.</summary>
    public decimal ExtraPrice { get; }

}
