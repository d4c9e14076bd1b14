using DraviLin.Shared.Models;

namespace DraviLin.Shared.Extensions;

/// <summary>
/// Extension methods for OrderItem manipulation.
/// </summary>
public static class OrderItemExtensions
{
    /// <summary>
    /// Gets the unique composite key for this order item.
    /// </summary>
    /// <param name="item">The order item.</param>
    /// <returns>A unique string key for this item.</returns>
    public static string GetItemKey(this OrderItem item)
    {
        // A positive Id is treated as saved and wins over every other key; zero or negative falls
        // through to the temporary keys.
        if (item.Id > 0)
            return item.Id.ToString();

        // For menu items, use menu instance ID as key
        if (item.MenuInstance.HasValue)
            return $"menu_{item.MenuInstance}_{item.ProductId.GetValueOrDefault()}";

        // For new items with temporary ID
        return $"new_{item.ClientSideId}";
    }

    /// <summary>
    /// Checks if two order items are equivalent (same product, same options).
    /// </summary>
    /// <param name="item1">First item.</param>
    /// <param name="item2">Second item.</param>
    /// <returns>True if items are equivalent.</returns>
    public static bool IsEquivalentTo(this OrderItem item1, OrderItem item2)
    {
        // Catches the same instance, including two null references, before any member is read.
        if (ReferenceEquals(item1, item2)) return true;
        
        // Saved items are equivalent when their IDs match
        if (item1.Id > 0 && item1.Id == item2.Id) return true;

        // Menu instances must match
        if (item1.Id == 0 && item1.MenuInstance.HasValue &&
            item1.MenuInstance == item2.MenuInstance &&
            item1.ProductId == item2.ProductId)
            return true;

        // For new items, check by temporary ID
        if (item1.Id == 0 && !item1.MenuInstance.HasValue &&
            item1.ClientSideId == item2.ClientSideId)
            return true;
        
        // Otherwise compare new items by content
        if (item1.Id == 0 && !item1.MenuInstance.HasValue && 
            item1.ProductId == item2.ProductId && 
            item1.ProductName == item2.ProductName &&
            item1.Notes == item2.Notes &&
            item1.ExtraCharge == item2.ExtraCharge &&
            OptionsMatch(item1.Options, item2.Options))
        {
             return true;
        }

        return false;
    }

    private static bool OptionsMatch(ICollection<OrderItemOption> options1, ICollection<OrderItemOption> options2)
    {
        // A null list and an empty list count as equal in any combination.
        if ((options1 == null || options1.Count == 0) && (options2 == null || options2.Count == 0)) return true;
        if (options1 == null || options2 == null || options1.Count != options2.Count) return false;
        
        // Both lists are ordered the same way, so options given in a different order still match
        // when they pair up one to one.
        var sorted1 = options1.OrderBy(o => o.ProductOptionId).ThenBy(o => o.ExtraPrice).ToList();
        var sorted2 = options2.OrderBy(o => o.ProductOptionId).ThenBy(o => o.ExtraPrice).ToList();
        
        // Count equality was already checked above, so indexing sorted2 stays in range.
        for (int i = 0; i < sorted1.Count; i++)
        {
            if (sorted1[i].ProductOptionId != sorted2[i].ProductOptionId || 
                sorted1[i].ExtraPrice != sorted2[i].ExtraPrice)
                return false;
        }
        return true;
    }
}
