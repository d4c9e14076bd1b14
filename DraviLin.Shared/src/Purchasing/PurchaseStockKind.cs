/*
 * Enumerates purchase stock kinds. Its converter writes each kind to JSON by name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Purchasing;

[JsonConverter(typeof(JsonStringEnumConverter<PurchaseStockKind>))]
public enum PurchaseStockKind
{
    NonStock = 0,
    Ingredient = 1,
    Product = 2,
    ProductVariant = 3
}
