using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// One open ticket for a table: the bill number, status, type, the full settlement
/// breakdown exactly as the cloud recorded it, and explicit kitchen/fulfillment gaps.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorOpenOrderSummaryV1
{
    /// <summary>
    /// Every monetary field shares this ceiling, but sums such as AmountPaid + AmountDue can go
    /// above it; decimal holds those sums without overflow.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    /// <summary>
    /// These sets are shared with the cloud contract values, so a new type or status must be added
    /// there or these rows will be rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> OrderTypes = PosFloorContractValuesV1.OrderTypes;
    private static readonly IReadOnlySet<string> OrderStatuses = PosFloorContractValuesV1.OrderStatuses;

    /// <summary>Creates a summary for a bill that was not prepaid.</summary>
    public PosFloorOpenOrderSummaryV1(
        string syncId,
        string? tableSyncId,
        string orderNumber,
        string orderType,
        string status,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        decimal refundDueAmount,
        int version,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        bool hasOperationalWork,
        bool kitchenGap,
        bool deliveryGap)
        : this(
            syncId,
            tableSyncId,
            orderNumber,
            orderType,
            status,
            totalAmount,
            discountAmount,
            taxAmount,
            finalAmount,
            amountPaid,
            amountDue,
            changeAmount,
            refundDueAmount,
            false,
            version,
            createdAtUtc,
            updatedAtUtc,
            hasOperationalWork,
            kitchenGap,
            deliveryGap)
    {
    }

    /// <param name="tableSyncId">Stable parent reference; <see langword="null"/> identifies a table-less bill.</param>
    /// <param name="version">Authoritative durable row version.</param>
    /// <param name="createdAtUtc">When the cloud opened the bill.</param>
    /// <param name="updatedAtUtc">
    /// Last authoritative update, or <see langword="null"/> when none was recorded; it
    /// cannot precede <paramref name="createdAtUtc"/>.
    /// </param>
    /// <param name="hasOperationalWork">
    /// The bill carries kitchen, delivery, or table work beyond its settlement totals.
    /// </param>
    /// <param name="kitchenGap">The bill lacks kitchen detail.</param>
    /// <param name="deliveryGap">A delivery bill (settlement totals hold) without fulfillment detail.</param>
    /// <param name="isPrePaid">
    /// The required settlement semantics are mutually exclusive: when a customer
    /// prepaid the bill, <see cref="AmountPaid"/> equals <see cref="FinalAmount"/>,
    /// <see cref="AmountDue"/>, <see cref="ChangeAmount"/> and <see cref="RefundDueAmount"/>
    /// are zero. A non-prepaid bill must be settled exactly (<c>amountPaid + amountDue =
    /// finalAmount + changeAmount</c>) or be an overpayment with no amount due, change,
    /// or refund.
    /// </param>
    [JsonConstructor]
    public PosFloorOpenOrderSummaryV1(
        string syncId,
        string? tableSyncId,
        string orderNumber,
        string orderType,
        string status,
        decimal totalAmount,
        decimal discountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue,
        decimal changeAmount,
        decimal refundDueAmount,
        bool isPrePaid,
        int version,
        DateTimeOffset createdAtUtc,
        DateTimeOffset? updatedAtUtc,
        bool hasOperationalWork,
        bool kitchenGap,
        bool deliveryGap)
    {
        // A zero or negative version is rejected before any other field is checked, so a bad
        // version is reported first.
        if (version <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version), "Order version must be positive.");
        }

        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        // A null table reference passes through as a table-less bill; only a non-null value is
        // normalized.
        TableSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(tableSyncId, nameof(tableSyncId));
        OrderNumber = PosBundleContractGuardV1.ValidateRequiredText(orderNumber, 50, nameof(orderNumber));
        OrderType = PosBundleContractGuardV1.ValidateAllowlistedValue(orderType, OrderTypes, 20, nameof(orderType));
        // The status limit of 32 differs from the 20 used for order type; it must still cover the
        // longest entry in OrderStatuses.
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(status, OrderStatuses, 32, nameof(status));
        // Each amount is checked alone as non-negative and within MaximumMoney before the
        // cross-field rules run, so those rules only ever see bounded, non-negative values.
        TotalAmount = PosBundleContractGuardV1.ValidateNonNegative(totalAmount, MaximumMoney, nameof(totalAmount));
        DiscountAmount = PosBundleContractGuardV1.ValidateNonNegative(discountAmount, MaximumMoney, nameof(discountAmount));
        TaxAmount = PosBundleContractGuardV1.ValidateNonNegative(taxAmount, MaximumMoney, nameof(taxAmount));
        FinalAmount = PosBundleContractGuardV1.ValidateNonNegative(finalAmount, MaximumMoney, nameof(finalAmount));
        AmountPaid = PosBundleContractGuardV1.ValidateNonNegative(amountPaid, MaximumMoney, nameof(amountPaid));
        AmountDue = PosBundleContractGuardV1.ValidateNonNegative(amountDue, MaximumMoney, nameof(amountDue));
        ChangeAmount = PosBundleContractGuardV1.ValidateNonNegative(changeAmount, MaximumMoney, nameof(changeAmount));
        RefundDueAmount = PosBundleContractGuardV1.ValidateNonNegative(refundDueAmount, MaximumMoney, nameof(refundDueAmount));

        // The summary carries no rules beyond what the cloud guarantees for a row
        // that obeys its own settlement contract: final = total - discount (+ tax),
        // and the settlement must be exactly reachable. A non-prepaid bill whose
        // books do not balance is an invalid provider snapshot, not a UI state.
        decimal expectedFinalAmount = TotalAmount - DiscountAmount;
        // Final may exclude or include tax. For example, total 100, discount 10 and tax 9 accept a
        // final of 90 or 99 only.
        bool finalTransition = FinalAmount == expectedFinalAmount || FinalAmount == expectedFinalAmount + TaxAmount;
        // IsPrePaid is assigned before the settlement check because the check branches on it.
        IsPrePaid = isPrePaid;
        // Exact settlement example: final 99, paid 120, due 0, change 21 gives 120 = 120. A second
        // branch accepts overpayment with no change recorded, such as paid 120 with due, change
        // and refund all 0.
        bool settlementValid = IsPrePaid
            ? AmountPaid == FinalAmount && AmountDue == 0m && ChangeAmount == 0m
                && RefundDueAmount == 0m
            : AmountPaid + AmountDue == FinalAmount + ChangeAmount
                || (AmountDue == 0m && ChangeAmount == 0m && RefundDueAmount == 0m && AmountPaid > FinalAmount);
        // This is the part of the payment above the final amount, floored at zero; a refund may
        // not exceed it. For example, paid 120 on a final of 99 allows a refund of at most 21.
        decimal unexplainedChange = Math.Max(0m, AmountPaid - FinalAmount);
        // Discount above total, a final that matches neither form, an unbalanced settlement, or a
        // refund larger than change or overpayment all reject the whole summary.
        if (DiscountAmount > TotalAmount || !finalTransition || !settlementValid
            || RefundDueAmount > ChangeAmount || RefundDueAmount > unexplainedChange)
        {
            // The error names finalAmount even when another amount breaks the rule, because the
            // failure concerns the totals as a set.
            throw new ArgumentException("Summary monetary totals are inconsistent.", nameof(finalAmount));
        }

        Version = version;
        // The UTC check on creation runs first because the later ordering check compares against
        // CreatedAtUtc.
        CreatedAtUtc = PosBundleContractGuardV1.ValidateUtc(createdAtUtc, nameof(createdAtUtc));
        // A sparse update time keeps its genuine "no recorded update" meaning; a
        // supplied value must still be the same UTC instant form and an actual
        // chronological update time.
        UpdatedAtUtc = PosBundleContractGuardV1.ValidateOptionalUtc(updatedAtUtc, nameof(updatedAtUtc));
        // An equal update and creation time is allowed; only an update strictly earlier than
        // creation is rejected.
        if (UpdatedAtUtc is { } updatedAt && updatedAt < CreatedAtUtc)
        {
            throw new ArgumentException("Order update time cannot precede creation.", nameof(updatedAtUtc));
        }

        // The three work and gap flags are stored as given, and no rule in this constructor links
        // them to OrderType or to one another.
        HasOperationalWork = hasOperationalWork;
        KitchenGap = kitchenGap;
        DeliveryGap = deliveryGap;
    }

    public string SyncId { get; }

    public string? TableSyncId { get; }

    public string OrderNumber { get; }

    public string OrderType { get; }

    public string Status { get; }

    public decimal TotalAmount { get; }

    public decimal DiscountAmount { get; }

    public decimal TaxAmount { get; }

    public decimal FinalAmount { get; }

    public decimal AmountPaid { get; }

    public decimal AmountDue { get; }

    public decimal ChangeAmount { get; }

    public decimal RefundDueAmount { get; }

    public bool IsPrePaid { get; }

    public int Version { get; }

    public DateTimeOffset CreatedAtUtc { get; }

    public DateTimeOffset? UpdatedAtUtc { get; }

    public bool HasOperationalWork { get; }

    public bool KitchenGap { get; }

    public bool DeliveryGap { get; }
}

internal static class PosFloorContractValuesV1
{
    // These mirror the cloud contract values the order phases validate.
    internal static readonly IReadOnlySet<string> OrderTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "DineIn", "TakeAway", "Delivery",
    };

    internal static readonly IReadOnlySet<string> OrderStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "New", "Pending", "Processing", "InProgress", "Ready", "Delivered", "Completed",
        "Cancelled", "PartiallyPaid", "Paid", "PartiallyRefunded", "Refunded", "Merged",
        "Parked", "Verified", "Preparing", "HandedOver",
    };

    /// <summary>
    /// The sets below are not used by this summary; they only supply allowlisted values to other
    /// contracts in the namespace.
    /// </summary>
    internal static readonly IReadOnlySet<string> OrderItemStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Pending", "Paid", "Preparing", "Ready", "Served", "Cancelled",
    };

    internal static readonly IReadOnlySet<string> PreparationStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Pending", "ReadyForDelivery", "Delivered",
    };

    internal static readonly IReadOnlySet<string> PaymentStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Pending", "Processing", "Completed", "Failed", "Cancelled", "Reversed", "Refunded",
    };

    internal static readonly IReadOnlySet<string> RefundStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Pending", "Completed", "Failed",
    };
}
