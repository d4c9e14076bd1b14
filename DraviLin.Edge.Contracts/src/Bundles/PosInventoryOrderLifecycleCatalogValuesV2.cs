/*
 * Declares the ordinal string constants of the order-lifecycle catalog bundle and groups them into
 * immutable sets. The sets cover entity kinds, stock item kinds, component sources and accepted
 * parent command types, and are visible only inside this assembly.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

public static class PosInventoryOrderLifecycleCatalogValuesV2
{
    public const string BundleType = "pos-inventory-order-lifecycle-catalog-v2";
    public const string Product = "Product"; public const string ProductVariant = "ProductVariant";
    public const string ProductOption = "ProductOption"; public const string Recipe = "Recipe";
    public const string Ingredient = "Ingredient"; public const string RecipeIngredient = "RecipeIngredient";
    public const string ProductOptionIngredient = "ProductOptionIngredient";
    /// <summary>
    /// Ordinal comparison makes every membership check case-sensitive, so "product" matches
    /// nothing. Recipe is an entity kind but not an item kind.
    /// </summary>
    internal static readonly ImmutableHashSet<string> EntityKinds = ImmutableHashSet.Create(StringComparer.Ordinal,
        Product, ProductVariant, ProductOption, Recipe);
    /// <summary>
    /// Ingredient is an item kind but not an entity kind. These three match the kinds a canonical
    /// stock head accepts.
    /// </summary>
    internal static readonly ImmutableHashSet<string> ItemKinds = ImmutableHashSet.Create(StringComparer.Ordinal,
        Product, ProductVariant, Ingredient);
    internal static readonly ImmutableHashSet<string> ComponentSources = ImmutableHashSet.Create(StringComparer.Ordinal,
        Product, ProductVariant, RecipeIngredient, ProductOptionIngredient);
    internal static readonly ImmutableHashSet<string> CanonicalParentCommandTypes = ImmutableHashSet.Create(StringComparer.Ordinal,
        "inventory.order-stock-lifecycle", "order.created", "order.item-added", "order.item-cancelled",
        "order.item-quantity-updated", "order.item-options-replaced", "order.menu-amended",
        "kitchen.item-workflow", "delivery.lifecycle", "order.item-status-changed", "order.refunded");
}
