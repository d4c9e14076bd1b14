/*
 * Holds one previewed line's effect on stock: current, incoming and resulting quantities, plus its
 * previous and new unit cost.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentStockPreview(
    Guid LineId, PurchaseStockKind StockKind, Guid StockSourceId, string Name,
    Guid UnitId, string UnitSymbol, Guid? MatchedVariantId, string ConfigurationSha256,
    decimal CurrentStock, decimal IncomingQuantity, decimal ResultingStock,
    decimal? PreviousUnitCost, decimal NewUnitCost);
