/*
 * Item kinds numbered from 1, so the default value 0 names no member.
 */
namespace DraviLin.Shared.Enums;

public enum InventoryItemType
{
    Product = 1,
    Ingredient = 2,
    ProductVariant = 3
}
