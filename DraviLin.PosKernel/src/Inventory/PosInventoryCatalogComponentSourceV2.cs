/*
 * Lists which catalog source an inventory component comes from.
 */
using DraviLin.Determinism;

namespace DraviLin.PosKernel.Inventory;

public enum PosInventoryCatalogComponentSourceV2
{
    Product = 0,
    ProductVariant = 1,
    RecipeIngredient = 2,
    ProductOptionIngredient = 3,
}
