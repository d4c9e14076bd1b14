using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>Accepted partial-collection mode of the exact canonical payment type.</summary>
public static class PosPaymentCollectionModesV1
{
    /// <summary>No partial external collection.</summary>
    public const string OnlineOnly = "online-only";

    /// <summary>Manual partial-collection record is permitted.</summary>
    public const string ManualExternalRecord = "manual-external-record";

    /// <summary>Provider-integrated partial collection.</summary>
    public const string ProviderIntegrated = "provider-integrated";

    /// <summary>Whether the value is one of the supported collection modes.</summary>
    public static bool IsSupported(string? value) =>
        value is OnlineOnly or ManualExternalRecord or ProviderIntegrated;
}

/// <summary>
/// Sparse exact-center policy override and already-effective value, independently validated.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosPaymentRevenueCenterPolicyV1
{
    /// <summary>
    /// This is the largest amount with two decimal places that the policy accepts for any minimum
    /// or maximum.
    /// </summary>
    private static readonly decimal MaximumMoney = 999_999_999.99m;

    /// <summary>Explicit revenue-center source stable ID; never global identity or tenant scope.</summary>
    public string RevenueCenterStableSyncId { get; }

    /// <summary>Exact center custom commission percentage, or no override.</summary>
    public decimal? CustomCommissionRate { get; }

    /// <summary>Already effective exact-center or canonical-type commission percentage.</summary>
    public decimal EffectiveCommissionRate { get; }

    /// <summary>Exact center minimum partial amount, or no override.</summary>
    public decimal? CustomMinimumAmount { get; }

    /// <summary>Exact center maximum partial amount, or no override.</summary>
    public decimal? CustomMaximumAmount { get; }

    /// <summary>Already effective exact-center or canonical-type minimum amount.</summary>
    public decimal? EffectiveMinimumAmount { get; }

    /// <summary>Already effective exact-center or canonical-type maximum amount.</summary>
    public decimal? EffectiveMaximumAmount { get; }

    /// <summary>Creates and independently validates one sparse revenue-center policy.</summary>
    public PosPaymentRevenueCenterPolicyV1(
        string revenueCenterStableSyncId,
        decimal? customCommissionRate,
        decimal effectiveCommissionRate,
        decimal? customMinimumAmount,
        decimal? customMaximumAmount,
        decimal? effectiveMinimumAmount,
        decimal? effectiveMaximumAmount)
    {
        RevenueCenterStableSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(
            revenueCenterStableSyncId, nameof(revenueCenterStableSyncId));
        // Commission rates are percentages, so they are capped at 100; a rate of 0 is allowed.
        CustomCommissionRate = ValidateOptionalDecimal(customCommissionRate, 100m, nameof(customCommissionRate));
        EffectiveCommissionRate = ValidateDecimal(effectiveCommissionRate, 100m, nameof(effectiveCommissionRate));
        CustomMinimumAmount = ValidateOptionalDecimal(customMinimumAmount, MaximumMoney, nameof(customMinimumAmount));
        CustomMaximumAmount = ValidateOptionalDecimal(customMaximumAmount, MaximumMoney, nameof(customMaximumAmount));
        EffectiveMinimumAmount = ValidateOptionalDecimal(
            effectiveMinimumAmount, MaximumMoney, nameof(effectiveMinimumAmount));
        EffectiveMaximumAmount = ValidateOptionalDecimal(
            effectiveMaximumAmount, MaximumMoney, nameof(effectiveMaximumAmount));

        // Lifted decimal comparisons are false when either side is null, so a missing bound never
        // counts as inconsistent; only two present bounds with minimum above maximum fail.
        if (CustomMinimumAmount > CustomMaximumAmount ||
            EffectiveMinimumAmount > EffectiveMaximumAmount)
        {
            throw new ArgumentException("Revenue-center payment amount bounds are inconsistent.");
        }
    }

    internal void ValidateEffectiveValues(PosCatalogPaymentTypeV1 source)
    {
        // Each effective value must equal its override, or the catalog value when there is no
        // override. For example, a null custom rate with a catalog rate of 2.5 requires an
        // effective rate of 2.5. A null effective minimum matches only when both the override and
        // the catalog minimum are null.
        if (EffectiveCommissionRate != (CustomCommissionRate ?? source.CommissionRate) ||
            EffectiveMinimumAmount != (CustomMinimumAmount ?? source.MinimumAmount) ||
            EffectiveMaximumAmount != (CustomMaximumAmount ?? source.MaximumAmount))
        {
            throw new ArgumentException("Revenue-center effective payment policy does not match its overrides.");
        }
    }

    /// <summary>
    /// Null means no override and passes through unchanged; only present values are range-checked.
    /// </summary>
    private static decimal? ValidateOptionalDecimal(decimal? value, decimal maximum, string parameterName) =>
        value is null ? null : ValidateDecimal(value.Value, maximum, parameterName);

    private static decimal ValidateDecimal(decimal value, decimal maximum, string parameterName)
    {
        // Rounding toward zero to two places leaves a value unchanged only when its scale is at
        // most two. So 1.25 passes and 1.255 fails, and a trailing zero such as 1.250 also passes
        // because decimal equality ignores scale.
        if (value < 0m || value > maximum || decimal.Round(value, 2, MidpointRounding.ToZero) != value)
        {
            throw new ArgumentOutOfRangeException(
                parameterName, "The payment policy decimal must be nonnegative with scale at most two.");
        }

        return value;
    }
}
