/*
 * Decides whether a user may issue a command type. A business owner always may; anyone else needs
 * the command's required permission or an accepted alternative. The two customer balance commands
 * also need the balance permission, or a narrow payment substitute for it.
 */
namespace DraviLin.Edge.Contracts.Transport;

public static class HybridEdgeCommandUserGrantsV1
{
    public const string CustomerBalancePermission = "CanManageCustomerBalance";
    public const string CashShiftPermission = "CanManageCashShift";
    public const string OrderTakingPermission = "CanCreateNewOrder";
    public const string PaymentPermission = "CanTakePayments";
    public const string ReceiptPrintPermission = "CanTriggerReceipts";

    private static readonly string[] OrderTakingAlternative = new[] { OrderTakingPermission };
    private static readonly string[] CashShiftAlternative = new[] { CashShiftPermission };
    private static readonly string[] OrderOrPaymentAlternatives = new[]
        { OrderTakingPermission, PaymentPermission };

    /// <summary>
    /// Example: customer.created requiring CanViewCustomerAccounts passes for a user who holds only
    /// CanCreateNewOrder.
    /// </summary>
    public static bool AllowsRequired(string commandType, string requiredPermission,
        Func<string, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);
        return has(requiredPermission) ||
               Alternatives(commandType, requiredPermission).Any(has);
    }

    /// <summary>
    /// Only the two balance commands add a second requirement; every other command type returns
    /// null.
    /// </summary>
    public static string? AdditionalPermission(string commandType) =>
        (commandType == "customer.balance-adjusted" ||
                commandType == "customer.balance-transferred") ? CustomerBalancePermission : null;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a balance adjustment whose type is null or "Debit" may
    /// use CanTakePayments instead of CanManageCustomerBalance. Transfers and other adjustment
    /// types have no substitute.
    /// </summary>
    public static bool HasAdditional(string commandType, string? balanceAdjustmentType,
        Func<string, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);
        var additional = AdditionalPermission(commandType);
        return additional is null || has(additional) ||
               commandType == "customer.balance-adjusted" &&
               balanceAdjustmentType is null or "Debit" && has(PaymentPermission);
    }

    /// <summary>
    /// has is checked before the owner shortcut, so a null delegate throws even for owners.
    /// </summary>
    public static bool Allows(string commandType, string requiredPermission, bool isBusinessOwner,
        Func<string, bool> has, string? balanceAdjustmentType = null)
    {
        ArgumentNullException.ThrowIfNull(has);
        return isBusinessOwner ||
               AllowsRequired(commandType, requiredPermission, has) &&
               HasAdditional(commandType, balanceAdjustmentType, has);
    }

    /// <summary>
    /// Matches the exact command and permission pair with ordinal string equality. Unmatched pairs
    /// get an empty list, which leaves only the required permission.
    /// </summary>
    private static IReadOnlyList<string> Alternatives(string commandType,
        string requiredPermission) =>
        (commandType, requiredPermission) switch
        {
            ("customer.created", "CanViewCustomerAccounts") => OrderTakingAlternative,
            ("cash-shift.lifecycle", "CanManageExpenses") =>
                CashShiftAlternative,
            ("receipt.print-requested", ReceiptPrintPermission) =>
                OrderOrPaymentAlternatives,
            _ => Array.Empty<string>()
        };
}
