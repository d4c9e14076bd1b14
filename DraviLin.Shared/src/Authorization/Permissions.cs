/*
 * Defines the permission strings the application checks as string constants in two forms: bare
 * codes such as "CanManageProducts" and dotted codes such as "Permissions.Inventory.Adjust".
 * ResolveHybridTransportPermission turns the bare inventory codes and "CanTriggerReceipts" into
 * their dotted values and returns any other input unchanged. GetAllPermissions uses reflection to
 * collect every const string declared in the class, so a new constant appears there with no
 * further registration. All members are static and hold no state, so they can be called in any
 * order.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Shared.Authorization;

public static class Permissions
{
    // Operations Permissions
    public const string CanViewOpenTables = "CanViewOpenTables";
    /// <summary>
    /// For the bare codes the value equals the member name, so ResolveHybridTransportPermission
    /// returns them as they are.
    /// </summary>
    public const string CanViewCustomerAccounts = "CanViewCustomerAccounts";
    public const string CanManageCustomerBalance = "CanManageCustomerBalance";
    public const string CanViewKitchen = "CanViewKitchen";
    public const string CanViewDelivery = "CanViewDelivery";
    public const string CanViewNotifications = "CanViewNotifications";
    public const string CanCreateNewOrder = "CanCreateNewOrder";
    public const string CanTakePayments = "CanTakePayments";
    public const string CanCancelOrder = "CanCancelOrder";
    /// <summary>
    /// Although it sits with the operations codes, this value uses the dotted super-admin form, and
    /// ResolveHybridTransportPermission has no arm for the text "CanPurgeOrders", so that bare text
    /// comes back unchanged instead of becoming this value.
    /// </summary>
    public const string CanPurgeOrders = "Permissions.SuperAdmin.PurgeOrders";
    public const string CanIssueRefund = "CanIssueRefund";
    public const string CanMoveTable = "CanMoveTable";
    public const string CanManageKitchen = "CanManageKitchen";
    public const string CanManageDelivery = "CanManageDelivery";
    public const string CanManagePlatformOrders = "CanManagePlatformOrders";
    public const string CanApproveCashDifference = "CanApproveCashDifference";
    public const string CanAddManualLineItem = "CanAddManualLineItem";
    public const string CanGiveComplimentary = "CanGiveComplimentary";

    // Catalog Permissions
    public const string CanManageProducts = "CanManageProducts";
    public const string CanManageCategories = "CanManageCategories";

    // Inventory Permissions
    public const string CanViewInventory = "Permissions.Inventory.View";
    /// <summary>
    /// The inventory values differ from their member names, so a bare code like
    /// "CanAdjustInventory" matches none of these values until ResolveHybridTransportPermission
    /// maps it to "Permissions.Inventory.Adjust"; a new inventory constant needs its own arm there
    /// before its bare form resolves.
    /// </summary>
    public const string CanAdjustInventory = "Permissions.Inventory.Adjust";
    public const string CanCountInventory = "Permissions.Inventory.Count";
    public const string CanManagePurchasing = "Permissions.Inventory.Purchasing";
    public const string CanViewInventoryCosts = "Permissions.Inventory.CostView";

    // Employees Permissions
    public const string CanManageEmployees = "CanManageEmployees";

    // Audit Logs Permissions
    public const string CanViewAuditLogs = "CanViewAuditLogs";
    public const string CanManageAuditLogs = "CanManageAuditLogs";

    // Setup Permissions
    public const string CanManageTableLayout = "CanManageTableLayout";
    public const string CanViewBusinessSettings = "CanViewBusinessSettings";
    public const string CanManageBusinessSettings = "CanManageBusinessSettings";
    public const string CanManageCurrencySettings = "CanManageCurrencySettings";
    public const string CanManageRevenueCenters = "CanManageRevenueCenters";
    public const string CanManagePaymentTypes = "CanManagePaymentTypes";
    public const string CanManageBusinessHours = "CanManageBusinessHours";
    public const string CanManageAdvancedSettings = "CanManageAdvancedSettings";

    // Reports Permissions
    public const string CanViewBasicReports = "CanViewBasicReports";
    public const string CanViewAdvancedReports = "CanViewAdvancedReports";

    // Finance Permissions
    public const string CanManageExpenses = "CanManageExpenses";
    public const string CanViewFinancialReports = "CanViewFinancialReports";
    public const string CanManageCashShift = "CanManageCashShift";

    // Subscription Permissions
    public const string CanViewSubscription = "CanViewSubscription";
    public const string CanManageSubscription = "CanManageSubscription";

    // Branch Permissions
    public const string CanManageBranches = "Permissions.Branches.Manage";
    /// <summary>
    /// Branch codes are dotted only, and the resolver has no arm for them, so passing
    /// "CanSwitchBranches" yields that same bare text, not this value.
    /// </summary>
    public const string CanSwitchBranches = "Permissions.Branches.Switch";

    // Super Admin Permissions
    public const string CanManageTenants = "Permissions.SuperAdmin.ManageTenants";
    public const string CanAccessSuperAdminDashboard = "Permissions.SuperAdmin.AccessDashboard";
    public const string CanViewSystemLogs = "Permissions.SuperAdmin.ViewSystemLogs";
    public const string CanManageSystemSettings = "Permissions.SuperAdmin.ManageSystemSettings";
    public const string CanPerformSystemMaintenance = "Permissions.SuperAdmin.PerformSystemMaintenance";

    // Admin UI Permissions
    public const string CanViewAdminPages = "Permissions.Admin.ViewAdminPages";

    // Printer Permissions
    public const string CanManagePrinters = "Permissions.Printers.Manage";
    /// <summary>
    /// Of the printer codes, only the receipt trigger has a bare-to-dotted arm in
    /// ResolveHybridTransportPermission; "CanManagePrinters" and "CanViewPrinterStatus" pass
    /// through it unchanged.
    /// </summary>
    public const string CanViewPrinterStatus = "Permissions.Printers.ViewStatus";
    public const string CanTriggerReceipts = "Permissions.Printers.TriggerReceipts";

    // First-class Gift Card platform capability
    public const string CanManageGiftCards = "CanManageGiftCards";

    // First-class Installments / Taksit platform capability
    public const string CanManageInstallments = "CanManageInstallments";

    // First-class Service Packages / Stored-Value Packages platform capability
    public const string CanManageServicePackages = "CanManageServicePackages";

    // First-class Staff Schedule / Staff Shift platform capability
    public const string CanManageStaffSchedules = "CanManageStaffSchedules";

    // First-class Reservation / Appointment platform capability
    public const string CanManageReservations = "CanManageReservations";

    // First-class Pet / Veterinary Record platform capability
    public const string CanManagePetRecords = "CanManagePetRecords";

    // First-class QR Menu / Digital Catalog permission strings
    public const string CanViewQrMenuSettings = "Permissions.QrMenu.ViewSettings";
    /// <summary>
    /// The QR menu codes exist only in dotted form with no bare mapping, so callers must use these
    /// values directly.
    /// </summary>
    public const string CanManageQrMenuSettings = "Permissions.QrMenu.ManageSettings";
    public const string CanManageQrMenuThemes = "Permissions.QrMenu.ManageThemes";
    public const string CanManageQrCodes = "Permissions.QrMenu.ManageQrCodes";
    public const string CanViewQrMenuAnalytics = "Permissions.QrMenu.ViewAnalytics";

    /// <summary>
    /// Maps a local permission code to the remote server enforcement string.
    /// The local inventory codes and the receipt trigger code are mapped to their
    /// server permission strings; every other code is returned unchanged.
    /// </summary>
    public static string ResolveHybridTransportPermission(string permission) => permission switch
    {
        "CanViewInventory" => CanViewInventory,
        "CanAdjustInventory" => CanAdjustInventory,
        "CanCountInventory" => CanCountInventory,
        "CanManagePurchasing" => CanManagePurchasing,
        "CanViewInventoryCosts" => CanViewInventoryCosts,
        "CanTriggerReceipts" => CanTriggerReceipts,
        _ => permission
    };

    /// <summary>
    /// Builds a new list on each call from the values of the constants, not their field names; for
    /// example, the entry for CanViewInventory is "Permissions.Inventory.View". A value shared by
    /// two constants would appear twice because nothing removes duplicates, and the order is
    /// whatever reflection returns, not a sort.
    /// </summary>
    public static List<string> GetAllPermissions()
    {
        // IsLiteral together with !IsInitOnly selects const fields only, so a static readonly
        // string added here would be left out; the type check skips any non-string constant, and
        // GetValue(null) works because const fields belong to the type rather than to an instance.
        return typeof(Permissions)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
            .Select(f => (string)f.GetValue(null)!)
            .ToList();
    }
}
