/*
 * An order counts as settled when nothing is due and either something was paid or nothing was
 * owed.
 */
namespace DraviLin.PosKernel;

public static class PosOrderSettlement
{
    public static bool IsFinanciallySettled(
        decimal finalAmount,
        decimal amountPaid,
        decimal amountDue)
    {
        return amountDue <= 0m
            && (amountPaid > 0m || finalAmount <= 0m);
    }
}
