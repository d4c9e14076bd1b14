/*
 * An immutable catalog campaign record that checks all of its state in the constructor, so a
 * constructed instance has already passed every rule. Each argument is normalized or bounded
 * through PosBundleContractGuardV1 helpers. Bad input throws ArgumentException or
 * ArgumentOutOfRangeException before the object is returned. Valid days and rules are stored in
 * sorted order, so the same content yields the same stored order whatever the input order was.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown properties in incoming JSON make deserialization fail instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(
    JsonUnmappedMemberHandling.Disallow)]
public sealed record PosCatalogCampaignV1
{
    public const int MaximumRuleCount = 256;
    public const int MaximumValidDayCount = 7;
    private const decimal MaximumMoney = 999_999_999.99m;
    private const int MaximumNameUtf8Bytes = 200;
    /// <summary>
    /// Ordinal comparison means the kind must match exactly, so "percentage" in lower case is
    /// rejected.
    /// </summary>
    private static readonly IReadOnlySet<string>
        CampaignKinds = new HashSet<string>(
            ["Percentage", "FixedAmount", "BuyXGetY", "FreeProduct"],
            StringComparer.Ordinal);
    private static readonly IReadOnlySet<string>
        EvaluationModes = new HashSet<string>(
            ["CloudOnly", "LocalDeterministic"],
            StringComparer.Ordinal);

    public PosCatalogCampaignV1(
        string syncId,
        string name,
        string kind,
        decimal discountValue,
        decimal? minimumOrderAmount,
        decimal? maximumDiscountAmount,
        int priority,
        bool isActive,
        bool isCurrentlyEffective,
        string evaluationMode,
        DateTimeOffset startAtUtc,
        DateTimeOffset endAtUtc,
        ImmutableArray<int> validIsoWeekDays,
        TimeSpan? validFromTime,
        TimeSpan? validToTime,
        int? usageLimit,
        int usageCount,
        int? usageLimitPerCustomer,
        bool autoApply,
        ImmutableArray<PosCatalogCampaignRuleV1> rules)
    {
        SyncId = PosBundleContractGuardV1.NormalizeSyncId(
            syncId,
            nameof(syncId));
        Name = PosBundleContractGuardV1.ValidateRequiredText(
            name,
            MaximumNameUtf8Bytes,
            nameof(name));
        Kind = PosBundleContractGuardV1.ValidateAllowlistedValue(
            kind,
            CampaignKinds,
            32,
            nameof(kind));
        // A Percentage discount of 150 fails the 100 cap, while the same value is accepted for
        // FixedAmount, which is bounded only by MaximumMoney.
        var maximumDiscount = Kind == "Percentage" ? 100m : MaximumMoney;
        DiscountValue = PosBundleContractGuardV1.ValidateNonNegative(
            discountValue,
            maximumDiscount,
            nameof(discountValue));
        // A null amount means no bound and skips validation entirely, so only supplied values are
        // range-checked.
        MinimumOrderAmount = minimumOrderAmount is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(
                minimumOrderAmount.Value,
                MaximumMoney,
                nameof(minimumOrderAmount));
        MaximumDiscountAmount = maximumDiscountAmount is null
            ? null
            : PosBundleContractGuardV1.ValidateNonNegative(
                maximumDiscountAmount.Value,
                MaximumMoney,
                nameof(maximumDiscountAmount));
        Priority = priority;
        IsActive = isActive;
        IsCurrentlyEffective = isCurrentlyEffective;
        EvaluationMode = PosBundleContractGuardV1.ValidateAllowlistedValue(
            evaluationMode,
            EvaluationModes,
            32,
            nameof(evaluationMode));
        StartAtUtc = PosBundleContractGuardV1.ValidateUtc(
            startAtUtc,
            nameof(startAtUtc));
        EndAtUtc = PosBundleContractGuardV1.ValidateUtc(
            endAtUtc,
            nameof(endAtUtc));
        // Equal start and end instants pass, because only an end strictly earlier than the start
        // is rejected.
        if (EndAtUtc < StartAtUtc)
        {
            throw new ArgumentException(
                "Campaign end cannot precede start.",
                nameof(endAtUtc));
        }

        var days = PosBundleContractGuardV1.MaterializeBounded(
            validIsoWeekDays,
            MaximumValidDayCount,
            nameof(validIsoWeekDays));
        // For [3, 1, 3], Distinct gives two values against a length of three, so the list fails;
        // [0] or [8] fails the ISO range of 1 to 7.
        if (days.Any(day => day is < 1 or > 7) ||
            days.Distinct().Count() != days.Length)
        {
            throw new ArgumentException(
                "Campaign valid days must be unique ISO weekdays.",
                nameof(validIsoWeekDays));
        }

        // Input [5, 1, 3] is stored as [1, 3, 5].
        ValidIsoWeekDays = [.. days.Order()];
        // Both time-of-day bounds must be supplied or both omitted, and each supplied one must lie
        // in [00:00, 24:00).
        if ((validFromTime is null) != (validToTime is null) ||
            !IsValidTimeOfDay(validFromTime) ||
            !IsValidTimeOfDay(validToTime))
        {
            throw new ArgumentException(
                "Campaign time-of-day bounds are inconsistent.",
                nameof(validFromTime));
        }

        ValidFromTime = validFromTime;
        ValidToTime = validToTime;
        // A supplied limit must be positive and must not be below the count, so limit 5 with count
        // 6 fails. With no limit, any non-negative count passes. A per-customer limit, when set,
        // must also be positive.
        if ((usageLimit is <= 0) ||
            usageCount < 0 ||
            (usageLimit is { } limit && usageCount > limit) ||
            usageLimitPerCustomer is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(usageLimit),
                "Campaign usage bounds are inconsistent.");
        }

        UsageLimit = usageLimit;
        UsageCount = usageCount;
        UsageLimitPerCustomer = usageLimitPerCustomer;
        AutoApply = autoApply;
        var materializedRules = PosBundleContractGuardV1.MaterializeBounded(
            rules,
            MaximumRuleCount,
            nameof(rules));
        // Rules must be unique by SyncId and also by StableDomainKey, so the sort below never
        // compares two rules with the same identity.
        PosBundleContractGuardV1.EnsureUnique(
            materializedRules,
            item => item.SyncId,
            nameof(rules));
        PosBundleContractGuardV1.EnsureUnique(
            materializedRules,
            item => item.StableDomainKey,
            nameof(rules));
        // LocalDeterministic campaigns may not carry usage limits or rules of the four listed
        // kinds. Such campaigns must use CloudOnly instead.
        if (EvaluationMode == "LocalDeterministic" &&
            (UsageLimit is not null ||
             UsageLimitPerCustomer is not null ||
             materializedRules.Any(rule => rule.Kind is
                 "CustomerType" or
                 "PaymentMethod" or
                 "MinimumAmount" or
                 "TableArea")))
        {
            throw new ArgumentException(
                "Unsupported or state-sensitive campaign rules require cloud evaluation.",
                nameof(evaluationMode));
        }

        // Sorting happens after validation. It uses ordinal order by StableDomainKey, with SyncId
        // as the tie-breaker.
        Rules = [.. materializedRules
            .OrderBy(item => item.StableDomainKey, StringComparer.Ordinal)
            .ThenBy(item => item.SyncId, StringComparer.Ordinal)];
    }

    public string SyncId { get; }

    public string Name { get; }

    public string Kind { get; }

    public decimal DiscountValue { get; }

    public decimal? MinimumOrderAmount { get; }

    public decimal? MaximumDiscountAmount { get; }

    public int Priority { get; }

    public bool IsActive { get; }

    public bool IsCurrentlyEffective { get; }

    public string EvaluationMode { get; }

    public DateTimeOffset StartAtUtc { get; }

    public DateTimeOffset EndAtUtc { get; }

    [JsonInclude]
    public ImmutableArray<int> ValidIsoWeekDays { get; }

    public TimeSpan? ValidFromTime { get; }

    public TimeSpan? ValidToTime { get; }

    public int? UsageLimit { get; }

    public int UsageCount { get; }

    public int? UsageLimitPerCustomer { get; }

    public bool AutoApply { get; }

    [JsonInclude]
    public ImmutableArray<PosCatalogCampaignRuleV1> Rules { get; }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, null is valid, and otherwise the value must be in
    /// [0, 1 day). For example, 23:59:59 passes and exactly 1.00:00:00 fails.
    /// </summary>
    private static bool IsValidTimeOfDay(TimeSpan? value) =>
        value is null || value.Value >= TimeSpan.Zero
            && value.Value < TimeSpan.FromDays(1);
}
