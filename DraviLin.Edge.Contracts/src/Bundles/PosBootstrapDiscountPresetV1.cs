namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Represents one closed discount preset embedded in a POS bootstrap bundle.
/// </summary>
public sealed record PosBootstrapDiscountPresetV1
{
    /// <summary>Defines the percentage discount type.</summary>
    public const string PercentType = "Percent";

    /// <summary>Defines the amount discount type.</summary>
    public const string AmountType = "Amount";

    /// <summary>Defines the maximum absolute amount.</summary>
    public const decimal MaximumAmount = 1_000_000m;

    /// <summary>
    /// Initializes a validated discount preset.
    /// </summary>
    /// <param name="name">The validated display name.</param>
    /// <param name="type">The <c>Percent</c> or <c>Amount</c> type.</param>
    /// <param name="value">The positive two-decimal value.</param>
    public PosBootstrapDiscountPresetV1(string name, string type, decimal value)
    {
        Name = PosBootstrapBusinessListText.ValidateName(name, nameof(name));
        // Type matching is ordinal and case-sensitive, so "percent" or "amount" is rejected.
        if (!string.Equals(type, PercentType, StringComparison.Ordinal) &&
            !string.Equals(type, AmountType, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The discount type is outside the v1 contract.",
                nameof(type));
        }
        // A percent preset is capped at 100, so 100.00 is allowed but 100.01 is not; an amount
        // preset is capped at MaximumAmount.
        var maximum = string.Equals(type, PercentType, StringComparison.Ordinal)
            ? 100m
            : MaximumAmount;
        // Values with more than two decimal places are rejected rather than
        // rounded.
        if (value <= 0m || value > maximum || decimal.Round(value, 2) != value)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "The discount value is outside the v1 contract bounds.");
        }
        // Type is stored only after the value passes, so a rejected preset never exposes a partly
        // set state.
        Type = type;
        Value = value;
    }

    /// <summary>Gets the validated display name.</summary>
    public string Name { get; }

    /// <summary>Gets the closed discount type.</summary>
    public string Type { get; }

    /// <summary>Gets the positive discount value.</summary>
    public decimal Value { get; }
}
