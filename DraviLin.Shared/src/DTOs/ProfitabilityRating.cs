namespace DraviLin.Shared.DTOs;

/// <summary>
/// A rating for recipe or menu item profitability.
/// </summary>
public enum ProfitabilityRating
{
    /// <summary>Very poor profitability. Recommended for review or removal.</summary>
    VeryPoor = 1,

    /// <summary>Poor profitability. Action is recommended.</summary>
    Poor = 2,

    /// <summary>Fair profitability. Performance is acceptable.</summary>
    Fair = 3,

    /// <summary>Good profitability. Performance is strong.</summary>
    Good = 4,

    /// <summary>Excellent profitability. Performance is very strong.</summary>
    Excellent = 5
}
