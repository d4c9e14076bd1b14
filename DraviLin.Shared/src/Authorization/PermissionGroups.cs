namespace DraviLin.Shared.Authorization;

/// <summary>
/// Owner grants include each prerequisite view its actions need, e.g. Manage Subscription alongside
/// View Subscription.
/// </summary>
public static class PermissionGroups
{
    /// <summary>
    /// Maximal permission grant for the Admin / Owner role. Keep in sync
    /// with <see cref="PermissionTemplates.All"/> when adding new keys.
    /// </summary>
    public static readonly string[] AdminPermissions =
    {
        "CanManageEmployees",
        "CanViewAuditLogs",
        "CanManageProducts",
        "CanManageCategories",
        "Permissions.Inventory.View",
        "Permissions.Inventory.Adjust",
        "Permissions.Inventory.Count",
        "Permissions.Inventory.Purchasing",
        "Permissions.Inventory.CostView",
        "CanManageTableLayout",
        // Business settings
        "CanViewBusinessSettings",
        "CanManageBusinessSettings",
        "CanManageCurrencySettings",
        "CanManageRevenueCenters",
        "CanManagePaymentTypes",
        "CanManageBusinessHours",
        "CanManageAdvancedSettings",
        // Finance
        "CanViewBasicReports",
        "CanViewAdvancedReports",
        "CanManageExpenses",
        "CanViewFinancialReports",
        // Printing & statuses
        "Permissions.Printers.Manage",
        "Permissions.Printers.ViewStatus",
        // Subscription
        "CanViewSubscription",
        "CanManageSubscription",
        // Multi-branch
        "Permissions.Branches.Manage",
        "Permissions.Branches.Switch",
    };
}
