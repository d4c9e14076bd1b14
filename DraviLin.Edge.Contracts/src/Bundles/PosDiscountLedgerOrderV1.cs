/*
 * Builds an immutable, self-checking discount ledger snapshot for a point-of-sale order, along
 * with a tax line record and the guard helpers both use. The constructor validates each scalar,
 * caps and materializes the manual and campaign entry lists, and checks entry identities. It then
 * sorts the entries into a fixed order and finally cross-checks the money totals against the live
 * entries. Any failed check throws an ArgumentException or ArgumentOutOfRangeException, so an
 * instance exists only once every check has passed.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// System.Text.Json fails deserialization when the payload carries a property this record does not
/// map.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountLedgerOrderV1
{
    /// <summary>
    /// These caps are handed to MaterializeBounded, which enforces the list size limits.
    /// </summary>
    public const int MaximumManualEntryCount = 128, MaximumCampaignEntryCount = 128;
    public PosDiscountLedgerOrderV1(
        string orderStableSyncId,
        int version,
        string status,
        string currency,
        decimal totalAmount,
        decimal manualDiscountAmount,
        decimal campaignDiscountAmount,
        decimal taxAmount,
        decimal finalAmount,
        decimal tenderPaidTotal,
        decimal amountDue,
        decimal changeAmount,
        ImmutableArray<PosDiscountManualEntryV1> manualDiscounts,
        ImmutableArray<PosDiscountCampaignEntryV1> campaignDiscounts)
    {
        // Order matters here: ValidateFinancialState reads the assigned properties, including the
        // sorted lists, so it must run last.
        OrderStableSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            orderStableSyncId, nameof(orderStableSyncId));
        if (version <= 0) throw new ArgumentOutOfRangeException(nameof(version));
        Version = version;
        Status = PosBundleContractGuardV1.ValidateAllowlistedValue(
            status, PosDiscountLedgerContractGuardV1.OrderStatuses,
            64, nameof(status));
        Currency = PosBundleContractGuardV1.ValidateCurrency(currency, nameof(currency));
        // Passing false makes TotalAmount at least 0.01, while every other amount may be zero.
        TotalAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(totalAmount, nameof(totalAmount), false);
        ManualDiscountAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(manualDiscountAmount, nameof(manualDiscountAmount));
        CampaignDiscountAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(campaignDiscountAmount, nameof(campaignDiscountAmount));
        TaxAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(taxAmount, nameof(taxAmount));
        FinalAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(finalAmount, nameof(finalAmount));
        TenderPaidTotal = PosDiscountLedgerContractGuardV1.ValidateMoney(tenderPaidTotal, nameof(tenderPaidTotal));
        AmountDue = PosDiscountLedgerContractGuardV1.ValidateMoney(amountDue, nameof(amountDue));
        ChangeAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(changeAmount, nameof(changeAmount));
        var manuals = PosBundleContractGuardV1.MaterializeBounded(
            manualDiscounts, MaximumManualEntryCount, nameof(manualDiscounts));
        var campaigns = PosBundleContractGuardV1.MaterializeBounded(
            campaignDiscounts, MaximumCampaignEntryCount, nameof(campaignDiscounts));
        // Identity checks run on the unsorted input; sorting later does not change the set of ids.
        ValidateLedgerIdentity(manuals);
        PosBundleContractGuardV1.EnsureUnique(
            campaigns,
            campaign => campaign.CampaignStableSyncId,
            nameof(campaignDiscounts));
        // Nulls are filtered out, so several campaigns may lack a SourceOperationId, but non-null
        // ids must differ.
        PosDiscountLedgerContractGuardV1.EnsureUniqueOptional(
            campaigns.Select(campaign => campaign.SourceOperationId),
            nameof(campaignDiscounts));
        // Sorting by time, then ordinal source id, gives the same order whatever order the entries
        // arrived in.
        ManualDiscounts = manuals.OrderBy(item => item.AppliedAtUtc)
            .ThenBy(item => item.SourceOperationId, StringComparer.Ordinal).ToImmutableArray();
        CampaignDiscounts = campaigns.OrderBy(item => item.CampaignStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        ValidateFinancialState();
    }

    public string OrderStableSyncId { get; }

    public int Version { get; }

    public string Status { get; }

    public string Currency { get; }

    public decimal TotalAmount { get; } 

    public decimal ManualDiscountAmount { get; } 

    public decimal CampaignDiscountAmount { get; }

    public decimal TaxAmount { get; }

    public decimal FinalAmount { get; }

    public decimal TenderPaidTotal { get; }

    public decimal AmountDue { get; }

    public decimal ChangeAmount { get; }

    [JsonInclude]
    public ImmutableArray<PosDiscountManualEntryV1> ManualDiscounts { get; }

    [JsonInclude]
    public ImmutableArray<PosDiscountCampaignEntryV1> CampaignDiscounts { get; }

    /// <summary>
    /// Init-only and not examined by the constructor; the property is left out of JSON output when
    /// it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PosDiscountLedgerTaxLineV1>? TaxLines { get; init; }

    /// <summary>
    /// Non-null source ids must be unique, non-null reversal ids must be unique, and no id may
    /// appear in both sets. For example, entry A with source "x" and entry B with reversal "x"
    /// throws.
    /// </summary>
    private static void ValidateLedgerIdentity(
        ImmutableArray<PosDiscountManualEntryV1> manuals)
    {
        var sources = manuals.Select(item => item.SourceOperationId).OfType<string>().ToArray();
        var reversals = manuals.Select(item => item.ReversalSourceOperationId)
            .OfType<string>().ToArray();
        PosDiscountLedgerContractGuardV1.EnsureUniqueOptional(sources, nameof(ManualDiscounts));
        PosDiscountLedgerContractGuardV1.EnsureUniqueOptional(reversals, nameof(ManualDiscounts));
        if (sources.Intersect(reversals, StringComparer.Ordinal).Any())
            throw new ArgumentException("Discount source and reversal identities must be disjoint.", nameof(manuals));
    }

    /// <summary>
    /// Only non-reversed entries count toward the totals. Example: with FinalAmount 90 and
    /// TenderPaidTotal 100, expectedDue is 0 and expectedChange is 10. With 50 tendered instead,
    /// due is 40 and change is 0.
    /// </summary>
    private void ValidateFinancialState()
    {
        var liveManuals = ManualDiscounts.Where(item => !item.IsReversed).ToArray();
        var manualTotal = PosDiscountLedgerContractGuardV1.RoundMoney(liveManuals.Sum(item => item.Amount));
        var campaignTotal = PosDiscountLedgerContractGuardV1.RoundMoney(
            CampaignDiscounts.Where(item => !item.IsReversed).Sum(item => item.Amount));
        var expectedDue = PosDiscountLedgerContractGuardV1.RoundMoney(
            Math.Max(0m, FinalAmount - TenderPaidTotal));
        var expectedChange = TenderPaidTotal > FinalAmount
            ? PosDiscountLedgerContractGuardV1.RoundMoney(TenderPaidTotal - FinalAmount) : 0m;
        // Any number of reversed manual entries may exist, but at most one manual entry may be
        // live, and the combined discounts may not exceed TotalAmount.
        if (liveManuals.Length > 1
            || manualTotal != ManualDiscountAmount
            || campaignTotal != CampaignDiscountAmount
            || ManualDiscountAmount + CampaignDiscountAmount > TotalAmount
            || AmountDue != expectedDue
            || ChangeAmount != expectedChange)
            throw new ArgumentException("The discount order financial ledger is inconsistent.");
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountLedgerTaxLineV1
{
    /// <summary>
    /// A null percentage is accepted, and a non-null one must lie in 0 to 100 inclusive, with no
    /// scale check. A zero TotalAmount is allowed.
    /// </summary>
    public PosDiscountLedgerTaxLineV1(decimal totalAmount, decimal? taxPercentage)
    {
        TotalAmount = PosDiscountLedgerContractGuardV1.ValidateMoney(totalAmount, nameof(totalAmount));
        if (taxPercentage is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(taxPercentage), "A line's KDV rate must be within [0, 100].");
        TaxPercentage = taxPercentage;
    }

    public decimal TotalAmount { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? TaxPercentage { get; }
}

internal static class PosDiscountLedgerContractGuardV1
{
    /// <summary>
    /// Inclusive upper bound shared by every ValidateMoney call.
    /// </summary>
    private const decimal MaximumMoney = 9_999_999.99m;

    /// <summary>
    /// Status matching is ordinal and case-sensitive, so "paid" is rejected while "Paid" is
    /// accepted.
    /// </summary>
    internal static readonly IReadOnlySet<string> OrderStatuses = new HashSet<string>(StringComparer.Ordinal)
    { "New", "Pending", "Processing", "InProgress", "Parked", "Verified", "Preparing",
      "Ready", "Delivered", "PartiallyPaid", "Paid", "Completed" };
    /// <summary>
    /// Comparing against the rounded value rejects extra decimals. For example, 1.005 rounds to
    /// 1.00 and fails, while 1.50 equals 1.5 as a decimal and passes.
    /// </summary>
    internal static decimal ValidateMoney(decimal value, string parameterName, bool allowZero = true)
    {
        if (value < (allowZero ? 0m : .01m) || value > MaximumMoney || value != RoundMoney(value))
            throw new ArgumentOutOfRangeException(parameterName, "Money must be bounded and have scale at most two.");
        return value;
    }
    /// <summary>
    /// "Amount" requires a null percent. "Percent" requires a value above 0 and up to 100 with at
    /// most four decimals, so 12.5 passes and 12.34567 throws. Any other type string throws.
    /// </summary>
    internal static string ValidateDiscount(string discountType, decimal? percentValue, out decimal? normalizedPercent)
    {
        normalizedPercent = null;
        if (string.Equals(discountType, "Amount", StringComparison.Ordinal) && percentValue is null) return discountType;
        if (string.Equals(discountType, "Percent", StringComparison.Ordinal) && percentValue is > 0 and <= 100 &&
            percentValue == RoundPercent(percentValue.Value)) { normalizedPercent = percentValue; return discountType; }
        throw new ArgumentException("The discount type and percent value are inconsistent.", nameof(discountType));
    }
    /// <summary>
    /// Null passes through unchanged, and a non-null value must satisfy the canonical sync id rule.
    /// </summary>
    internal static string? ValidateOptionalOperationId(string? value, string parameterName) =>
        value is null ? null : PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(value, parameterName);
    internal static string? ValidateOptionalSha256(string? value, string parameterName) =>
        value is null ? null : PosSignedPaymentContractGuardV1.ValidateSha256(value, parameterName);
    /// <summary>
    /// Null is allowed, but non-null text must be non-empty, within maximumLength, free of leading
    /// or trailing whitespace, and free of control characters.
    /// </summary>
    internal static string? ValidateOptionalText(string? value, int maximumLength, string parameterName)
    {
        if (value is not null && (value.Length is 0 || value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) || value.Any(char.IsControl)))
            throw new ArgumentException("Optional discount text is not canonical.", parameterName);
        return value;
    }
    /// <summary>
    /// The offset must be exactly zero. A +03:00 value naming the same instant is still rejected.
    /// </summary>
    internal static DateTimeOffset ValidateUtc(DateTimeOffset value, string parameterName) =>
        value == default || value.Offset != TimeSpan.Zero || value.Ticks <= 0
            ? throw new ArgumentException("A positive UTC timestamp is required.", parameterName) : value;
    /// <summary>
    /// Nulls are removed before counting, so only duplicated non-null values, compared ordinally,
    /// throw.
    /// </summary>
    internal static void EnsureUniqueOptional(IEnumerable<string> values, string parameterName)
    {
        var materialized = values.Where(value => value is not null).ToArray();
        if (materialized.Distinct(StringComparer.Ordinal).Count() != materialized.Length)
            throw new ArgumentException("Optional discount identities must be unique.", parameterName);
    }
    /// <summary>
    /// Uses banker's rounding, so 2.345 becomes 2.34 and 2.355 becomes 2.36.
    /// </summary>
    internal static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.ToEven);
    private static decimal RoundPercent(decimal value) => Math.Round(value, 4, MidpointRounding.ToEven);
}
