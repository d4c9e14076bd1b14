/*
 * Immutable records carrying purchase document calculation input, meaning header currency,
 * exchange rate and discount settings with a list of lines, plus an issue record for reporting
 * problems.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentLineInput(
    Guid Id,
    string Description,
    PurchaseStockKind StockKind,
    Guid? StockSourceId,
    Guid? BaseUnitId,
    decimal Quantity,
    decimal FreeQuantity,
    decimal BaseUnitsPerUnit,
    decimal UnitPrice,
    decimal DiscountAmount,
    decimal TaxRate,
    bool PricesIncludeTax,
    bool AllocateToStock = false,
    string OriginalUnit = "",
    string? SupplierItemCode = null,
    string? Barcode = null);

public sealed record PurchaseDocumentCalculationInput(
    string Currency,
    string BaseCurrency,
    decimal ExchangeRate,
    decimal DocumentDiscountNet,
    bool IncludeTaxInCost,
    IReadOnlyList<PurchaseDocumentLineInput> Lines);

/// <summary>
/// LineId is nullable, so an issue need not be tied to any single line.
/// </summary>
public sealed record PurchaseDocumentIssue(
    Guid? LineId,
    string Field,
    string Code,
    string Message);
