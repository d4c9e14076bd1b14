/*
 * Maps each action permission to the view permission it depends on. Apply adds any missing view
 * grants to a caller's permission map. Grants follows that chain for a single key.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.Authorization;

/// <summary>
/// The single view prerequisite graph. CanViewOpenTables is the canonical view
/// for every open-table action.
/// </summary>
public static class PermissionDependencies
{
    /// <summary>
    /// Each action names exactly one view, but a view may itself be an action, as in Adjust →
    /// CostView → View.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RequiredViews =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["CanCreateNewOrder"] = "CanViewOpenTables",
            ["Permissions.Printers.TriggerReceipts"] = "CanViewOpenTables",
            ["CanTakePayments"] = "CanViewOpenTables",
            ["CanIssueRefund"] = "CanViewOpenTables",
            ["CanCancelOrder"] = "CanViewOpenTables",
            ["CanGiveComplimentary"] = "CanViewOpenTables",
            ["CanMoveTable"] = "CanViewOpenTables",
            ["CanManageKitchen"] = "CanViewKitchen",
            ["CanManageDelivery"] = "CanViewDelivery",
            ["Permissions.Inventory.Adjust"] =
                "Permissions.Inventory.CostView",
            ["Permissions.Inventory.Count"] =
                "Permissions.Inventory.View",
            ["Permissions.Inventory.Purchasing"] =
                "Permissions.Inventory.CostView",
            ["Permissions.Inventory.CostView"] =
                "Permissions.Inventory.View",
            ["CanManageBusinessSettings"] = "CanViewBusinessSettings",
            ["CanManageBusinessHours"] = "CanViewBusinessSettings",
            ["CanManageAdvancedSettings"] = "CanViewBusinessSettings",
            ["CanManageSubscription"] = "CanViewSubscription",
            ["Permissions.Printers.Manage"] = "Permissions.Printers.ViewStatus",
            ["Permissions.QrMenu.ManageSettings"] = "Permissions.QrMenu.ViewSettings",
            ["Permissions.QrMenu.ManageThemes"] = "Permissions.QrMenu.ViewSettings",
            ["Permissions.QrMenu.ManageQrCodes"] = "Permissions.QrMenu.ViewSettings",
            ["CanApproveCashDifference"] = "CanViewFinancialReports",
            ["CanManageExpenses"] = "CanViewFinancialReports",
            ["CanManageCustomerBalance"] = "CanViewCustomerAccounts",
        };

    public static void Apply(
        IDictionary<string, bool> permissions,
        bool tableWorkflowAvailable)
    {
        // The pass repeats until nothing is added, so chained views are filled in whatever order
        // the dictionary yields its entries. It terminates because values only move from missing
        // or false to true over a fixed set of keys.
        bool changed;
        do
        {
            changed = false;
            foreach (var (action, view) in RequiredViews)
            {
                // Without a table workflow, CanViewOpenTables is never added. The dependent action
                // grants are left exactly as they are.
                if (view == "CanViewOpenTables"
                    && !tableWorkflowAvailable)
                {
                    continue;
                }

                if (!permissions.TryGetValue(action, out var granted) || !granted)
                {
                    continue;
                }
                if (!permissions.TryGetValue(view, out var hasView) || !hasView)
                {
                    // This writes into the caller's dictionary, adding the key if it is absent or
                    // turning false into true.
                    permissions[view] = true;
                    changed = true;
                }
            }
        }
        while (changed);
    }

    /// <summary>
    /// Transitively resolves a granted page/capability key to its required
    /// view. Terminates on malformed cycles without treating an action or a
    /// role-name string as an implicit grant.
    /// </summary>
    public static bool Grants(string action, string requiredView)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Example: for Adjust with View required, Adjust leads to CostView, which is no match, and
        // CostView leads to View, which returns true. An action that equals requiredView does not
        // match itself.
        while (seen.Add(action) && RequiredViews.TryGetValue(action, out var view))
        {
            if (view == requiredView) return true;
            action = view;
        }

        return false;
    }
}
