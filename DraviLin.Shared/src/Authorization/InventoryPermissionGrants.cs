/*
 * Decides whether a held permission satisfies a required one. Grants compares a single pair of
 * keys, and HasGrant applies it across a permission map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Shared.Authorization;

/// <summary>
/// Cumulative inventory subgrants. Explicit grants remain exact; the legacy
/// product grant is the only granular key with an intentional superset.
/// </summary>
public static class InventoryPermissionGrants
{
    private static readonly HashSet<string> InventoryPermissions = new(StringComparer.Ordinal)
    {
        "Permissions.Inventory.View",
        "Permissions.Inventory.Adjust",
        "Permissions.Inventory.Count",
        "Permissions.Inventory.Purchasing",
        "Permissions.Inventory.CostView",
    };

    private static readonly HashSet<string> InventoryViewGrants = new(StringComparer.Ordinal)
    {
        "Permissions.Inventory.View",
        "Permissions.Inventory.Adjust",
        "Permissions.Inventory.Count",
        "Permissions.Inventory.Purchasing",
        "Permissions.Inventory.CostView",
        "CanManageProducts",
    };

    public static bool Grants(string grantedPermission, string requiredPermission)
    {
        if (string.Equals(grantedPermission, requiredPermission, StringComparison.Ordinal))
        {
            return true;
        }

        // Keys outside the inventory set are granted only by exact match, so CanManageProducts
        // never stands in for them.
        if (!InventoryPermissions.Contains(requiredPermission))
        {
            return false;
        }

        // CanManageProducts satisfies every inventory key, including Adjust and Purchasing.
        if (string.Equals(
                grantedPermission,
                "CanManageProducts",
                StringComparison.Ordinal))
        {
            return true;
        }

        // Only View is implied by any other inventory key. For example, a granted Count satisfies
        // a required View, but not a required Adjust.
        return string.Equals(
                requiredPermission,
                "Permissions.Inventory.View",
                StringComparison.Ordinal)
            && InventoryViewGrants.Contains(grantedPermission);
    }

    public static bool HasGrant(
        IEnumerable<KeyValuePair<string, bool>> permissions,
        string requiredPermission)
    {
        // Entries stored as false are ignored, so a key that is present but revoked grants
        // nothing.
        return permissions.Any(permission =>
            permission.Value && Grants(permission.Key, requiredPermission));
    }
}
