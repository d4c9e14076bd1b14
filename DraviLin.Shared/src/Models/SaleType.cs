/*
 * Enumerates sale kinds with explicit integer values from zero to three.
 */
namespace DraviLin.Shared.Models
{
    public enum SaleType
    {
        Table = 0,
        TakeAway = 1,
        Pickup = 2,
        Wholesale = 3
    }
}
