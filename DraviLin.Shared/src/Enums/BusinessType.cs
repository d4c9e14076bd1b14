namespace DraviLin.Shared.Enums;

/// <summary>
/// Business type classification.
/// </summary>
public enum BusinessType
{
    /// <summary>General/other business type.</summary>
    General = 0,
    /// <summary>Restaurant or cafe operations.</summary>
    Restaurant = 1,
    /// <summary>Retail store operations.</summary>
    Retail = 2,
    /// <summary>Veterinary clinic operations.</summary>
    Veterinary = 3,
    /// <summary>Pet shop assortment and inventory.</summary>
    PetShop = 4,
    /// <summary>Salon or beauty business.</summary>
    Salon = 5,
}
