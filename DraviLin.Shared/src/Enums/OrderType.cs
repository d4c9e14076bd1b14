namespace DraviLin.Shared.Enums;

/// <summary>
/// Order type enum
/// </summary>
public enum OrderType
{
    /// <summary>Restoran İçi - Dining in the restaurant</summary>
    DineIn = 0,

    /// <summary>Paket Servis - Takeaway order</summary>
    TakeAway,

    /// <summary>Kurye ile Eve - Home delivery order</summary>
    Delivery
}
