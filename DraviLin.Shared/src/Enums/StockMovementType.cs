namespace DraviLin.Shared.Enums;

/// <summary>
/// Stock movement types
/// </summary>
public enum StockMovementType
{
    /// <summary>
    /// The numbers are stored, so changing one would change how existing movements are read.
    /// </summary>
    Purchase = 0,  // Purchase/Stock entry
    Usage = 1,     // Used in recipes
    Waste = 2,     // Waste/spoilage
    Adjustment = 3, // Stock adjustment
    Sale = 4,      // Sale
    Return = 5,    // Return to stock
    Production = 6, // Finished product production
    Transfer = 7   // Transfer between locations
}
