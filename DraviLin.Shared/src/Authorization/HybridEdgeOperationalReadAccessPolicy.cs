using System;
using System.Linq;

namespace DraviLin.Shared.Authorization;

/// <summary>
/// The single server predicate for owner-boundary hybrid operational reads.
/// Screen bundles use safe screen entitlement while the tighter bundles protect
/// their named operational data.
/// </summary>
public static class HybridEdgeOperationalReadAccessPolicy
{
    /// <summary>
    /// Privileged callers bypass every bundle check, but has must be non-null even then; an unknown
    /// bundle name is denied.
    /// </summary>
    public static bool CanRead(string bundleType, bool privileged, Func<string, bool> has)
    {
        ArgumentNullException.ThrowIfNull(has);
        if (privileged) return true;

        return bundleType switch
        {
            // Same union used by the POS shell's online-floor entitlement.
            "pos-floor-screen-read-v1" =>
                has("CanViewOpenTables") || has("CanManageTableLayout")
                || has("CanViewKitchen") || has("CanViewDelivery")
                || has("CanViewBasicReports") || has("CanCreateNewOrder")
                || has("CanTakePayments"),
            // Live cash movement/Z/history remain cash-management surfaces.
            "pos-cash-read-v1" =>
                has("CanViewFinancialReports") || has("CanManageCashShift"),
            "pos-finance-read-v1" =>
                has("CanViewFinancialReports"),
            "pos-customer-read-v1" =>
                has("CanViewCustomerAccounts") || has("CanCreateNewOrder"),
            "pos-payments-read-v1" =>
                PermissionReadAccess.PaymentTypeReadPermissions.Any(has),
            "pos-payment-state-read-v1" =>
                has("CanViewFinancialReports") || has("CanTakePayments")
                || has("CanIssueRefund"),
            "pos-identity-settings-read-v1" =>
                has("CanViewBusinessSettings") || CanReadPrintPolicy(has),
            "pos-printer-settings-read-v1" =>
                has("Permissions.Printers.ViewStatus")
                || has("Permissions.Printers.Manage")
                || CanReadPrintPolicy(has),
            "pos-qr-menu-read-v1" =>
                has("Permissions.QrMenu.ViewSettings"),
            // The bundle intentionally resolves to the canonical coarse
            // Inventory View gate.
            "pos-stock-recipe-read-v1" =>
                has("Permissions.Inventory.View"),
            _ => false,
        };
    }

    /// <summary>
    /// Print policy is readable by anyone able to raise or reverse an order or trigger receipts.
    /// </summary>
    private static bool CanReadPrintPolicy(Func<string, bool> has) =>
        has("CanCreateNewOrder") || has("CanTakePayments")
        || has("CanCancelOrder") || has("CanIssueRefund")
        || has("Permissions.Printers.TriggerReceipts");
}
