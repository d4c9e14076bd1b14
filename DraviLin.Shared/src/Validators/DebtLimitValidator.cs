namespace DraviLin.Shared.Validators;

/// <summary>
/// Debt-limit rule for putting an order on a customer's account. The balance is what the customer
/// owes; the limit binds open-account customers only, and a limit of zero or less means none is set.
/// </summary>
public static class DebtLimitValidator
{
    public static bool CanPlaceOrder(bool isOpenAccount, decimal maxDebtLimit, decimal currentBalance, decimal orderAmount)
    {
        if (!isOpenAccount || maxDebtLimit <= 0m)
        {
            return true;
        }

        return currentBalance + orderAmount <= maxDebtLimit;
    }
}
