/*
 * Enumerates stock movement kinds with explicit integer values from zero to six.
 */
namespace DraviLin.Shared.Models
{
    public enum InventoryMovementType
    {
        Purchase = 0,
        Sale = 1,
        Adjustment = 2,
        Waste = 3,
        Transfer = 4,
        Production = 5,
        Return = 6
    }
}
