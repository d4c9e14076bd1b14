namespace DraviLin.Shared.Enums;

// Revenue center an order is booked against.
public enum RevenueCenterType
{
    /// <summary>
    /// DineIn and Takeaway duplicate Table and TakeAway under other numbers.
    /// </summary>
    Table = 1,
    TakeAway = 2,
    Delivery = 3,
    Bar = 4,
    Catering = 5,
    Online = 6,
    Banquet = 7,
    Kitchen = 8,
    Retail = 9,
    Other = 10,
    DineIn = 11,
    Takeaway = 12
}
