/*
 * Positional records carrying purchase cost data: stock history lines, recipe components, recipes,
 * and sale items.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts;

namespace DraviLin.Shared.Purchasing;

/// <summary>
/// UnitCost may include tax or not, as the IncludesTax flag records.
/// </summary>
public sealed record PurchaseCostHistory(Guid DocumentId, string DocumentNumber, Guid SupplierId, string Action, PurchaseStockKind Kind, Guid SourceId, Guid UnitId, decimal UnitCost, decimal QuantityDelta, DateTimeOffset ReceivedAt, DateTimeOffset PostedAt, bool IncludesTax);
/// <summary>
/// BaseQuantity is nullable, so a component can carry no quantity.
/// </summary>
public sealed record PurchaseCostComponent(Guid IngredientId, string Name, decimal? BaseQuantity);
public sealed record PurchaseCostRecipe(Guid Id, Guid ProductId, string Name, string Version, int Servings, IReadOnlyList<PurchaseCostComponent> Components);
/// <summary>
/// RecipeId is nullable, while SourceKind and SourceId always name a stock source.
/// </summary>
public sealed record PurchaseCostSale(PurchaseStockKind Kind, Guid Id, string Name, decimal NetPrice, PurchaseStockKind SourceKind, Guid SourceId, Guid? RecipeId);
