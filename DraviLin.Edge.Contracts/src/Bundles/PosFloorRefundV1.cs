/*
 * Describes a refund and, when it is completed, how it maps back onto the original payments and
 * refunded items. The constructor runs each scalar through PosBundleContractGuardV1 and passes
 * both collections through the sort-unique helpers with their count caps. It then requires that
 * only a Completed refund carries allocations or items, and that a completed refund's allocations
 * sum exactly to its amount. The collections are assigned only after these checks.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorRefundV1
{
    public const int MaximumRefundedItemCount = 1024;
    public const int MaximumOriginalPaymentAllocationCount = 256;

    private const decimal MaximumMoney = 999_999_999.99m;
    /// <summary>
    /// Ordinal set of accepted refund method names. No two entries are equal even when case is
    /// ignored, so a case-insensitive lookup matches at most one.
    /// </summary>
    private static readonly IReadOnlySet<string> RefundMethods = new HashSet<string>(StringComparer.Ordinal)
    {
        "Cash",
        "CreditCard",
        "DebitCard",
        "MobilePayment",
        "GiftCard",
        "BankTransfer",
        "Check",
        "Credit",
        "Other",
        "Voucher",
        "CustomerAccount",
    };

    /// <summary>
    /// Maps any casing of an allowlisted method to its stored spelling: "cash" gives "Cash" and
    /// true, while an unknown or null value gives an empty string and false.
    /// </summary>
    public static bool TryNormalizeMethod(string value, out string method)
    {
        method = RefundMethods.FirstOrDefault(candidate => string.Equals(candidate, value, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
        return method.Length > 0;
    }

    public PosFloorRefundV1(
        string stableReadKey,
        decimal amount,
        string method,
        string status,
        string reason,
        string currency,
        DateTimeOffset refundDateUtc,
        ImmutableArray<PosFloorRefundOriginalPaymentAllocationV1> originalPaymentAllocations,
        ImmutableArray<string> refundedItemSyncIds)
    {
        StableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey, nameof(stableReadKey));
        Amount = PosBundleContractGuardV1.ValidatePositive(amount, MaximumMoney, nameof(amount));
        Method = PosBundleContractGuardV1.ValidateAllowlistedValue(method, RefundMethods, 32, nameof(method));
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(
            status,
            PosFloorContractValuesV1.RefundStatuses,
            20,
            nameof(status));
        Reason = PosBundleContractGuardV1.ValidateRequiredText(reason, 500, nameof(reason));
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        RefundDateUtc = PosBundleContractGuardV1.ValidateUtc(refundDateUtc, nameof(refundDateUtc));
        // Allocations go to SortUnique with the payment stable read key as the key selector and
        // MaximumOriginalPaymentAllocationCount as the cap, before the status rules below inspect
        // them.
        var allocations = PosBundleContractGuardV1.SortUnique(
            originalPaymentAllocations,
            MaximumOriginalPaymentAllocationCount,
            item => item.PaymentStableReadKey,
            nameof(originalPaymentAllocations));
        var items = PosBundleContractGuardV1.SortUniqueSyncIds(
            refundedItemSyncIds,
            MaximumRefundedItemCount,
            nameof(refundedItemSyncIds));
        // Status is compared ordinally with the exact text Completed. A completed refund of 30.00
        // passes with allocations of 20.00 and 10.00 but throws with 20.00 and 9.99. An empty
        // allocation list always throws.
        if (Status == "Completed" && (allocations.Length == 0 || allocations.Sum(item => item.Amount) != Amount))
        {
            throw new ArgumentException("Original payment allocations must exactly equal refund amount.", nameof(originalPaymentAllocations));
        }

        // Any other status must have neither allocations nor refunded items.
        if (Status != "Completed" && (!allocations.IsEmpty || !items.IsEmpty))
        {
            throw new ArgumentException("Non-completed refunds cannot carry projection effects.", nameof(originalPaymentAllocations));
        }

        OriginalPaymentAllocations = allocations;
        RefundedItemSyncIds = items;
    }

    public string StableReadKey { get; }
    public decimal Amount { get; }
    public string Method { get; }
    public string Status { get; }
    public string Reason { get; }
    public string Currency { get; }
    public DateTimeOffset RefundDateUtc { get; }
    [JsonInclude]
    public ImmutableArray<PosFloorRefundOriginalPaymentAllocationV1> OriginalPaymentAllocations { get; }
    [JsonInclude]
    public ImmutableArray<string> RefundedItemSyncIds { get; }
}

/// <summary>
/// One part of a refund's amount attributed to an earlier payment, identified by that payment's
/// stable read key. The amount goes through ValidatePositive with the same money ceiling the refund
/// uses.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorRefundOriginalPaymentAllocationV1
{
    private const decimal MaximumMoney = 999_999_999.99m;

    public PosFloorRefundOriginalPaymentAllocationV1(string paymentStableReadKey, decimal amount)
    {
        PaymentStableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(
            paymentStableReadKey,
            nameof(paymentStableReadKey));
        Amount = PosBundleContractGuardV1.ValidatePositive(amount, MaximumMoney, nameof(amount));
    }

    public string PaymentStableReadKey { get; }
    public decimal Amount { get; }
}
