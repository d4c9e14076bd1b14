/*
 * Enums recording whether a kitchen line was printed and which title its paper carries.
 */
namespace DraviLin.Bridge.Services
{
    internal enum KitchenLineHistory
    {
        NeverPrinted = 0,
        Printed = 1,
        Unknown = 2,
    }

    internal enum KitchenPaperTitle
    {
        None = 0,
        Copy = 1,
        Reprint = 2,
    }
}
