namespace DraviLin.Shared.Enums;

/// <summary>
/// Stock movement type string constants.
/// Parallel to enum StockMovementType.
/// </summary>
public static class MovementTypes
{
    /// <summary>
    /// Each text must equal the StockMovementType member name so that Enum.Parse round trips work.
    /// </summary>
    public const string Purchase = "Purchase";
    public const string Usage = "Usage";
    public const string Waste = "Waste";
    public const string Adjustment = "Adjustment";
    public const string Sale = "Sale";
    public const string Return = "Return";
    public const string Production = "Production";
    public const string Transfer = "Transfer";
}
