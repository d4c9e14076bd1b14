/*
 * String constants for POS cash movement types, with checks for support and direction.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgePosCashMovementTypesV1
{
    public const string Income = "Income";
    public const string CashIn = "CashIn";
    public const string Expense = "Expense";
    public const string CashOut = "CashOut";

    /// <summary>
    /// Matches are exact and case-sensitive: "income" or null yield false.
    /// </summary>
    public static bool IsSupported(string? value)
        => value is Income or CashIn or Expense or CashOut;

    /// <summary>
    /// Expense and CashOut count as decreases; unsupported values also return false.
    /// </summary>
    public static bool IsIncrease(string? value)
        => value is Income or CashIn;
}
