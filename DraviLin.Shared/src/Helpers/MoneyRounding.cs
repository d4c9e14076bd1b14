namespace DraviLin.Shared.Helpers;

/// <summary>
/// Canonical decimal rounding policy for money the POS settles or reports.
///
/// Policy: round-half-to-even (banker's rounding).
/// </summary>
public static class MoneyRounding
{
    /// <summary>The default POS currency precision (TRY, kuruş).</summary>
    public const int DefaultDecimalPlaces = 2;

    /// <summary>Rounds money with the POS default policy.</summary>
    public static decimal RoundMoney(decimal amount, int decimalPlaces = DefaultDecimalPlaces) =>
        MidpointRounding.ToEven is var mode ? Math.Round(amount, decimalPlaces, mode) : amount;
}
