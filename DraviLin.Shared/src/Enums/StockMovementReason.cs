/*
 * Reasons for a stock movement. Manual is 0, so it is the enum's default value.
 */
namespace DraviLin.Shared.Enums;

public enum StockMovementReason
{
    Manual = 0,
    Purchase = 1,
    Recipe = 2,
    Expired = 3,
    Damaged = 4,
    Lost = 5,
    Inventory = 6,
    Correction = 7,
    Other = 8,
}
