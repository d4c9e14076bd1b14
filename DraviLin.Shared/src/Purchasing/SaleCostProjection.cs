/*
 * Describes how a sale's consumed quantity was costed against stock lots.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record SaleCostAllocation(
    string LotKind,
    string LotId,
    Guid? PricePostingId,
    decimal Quantity,
    decimal UnitCost,
    bool TaxBasisKnown);

public sealed record SaleConsumptionCost(
    int Version,
    string Method,
    decimal Quantity,
    decimal UncostedQuantity,
    IReadOnlyList<SaleCostAllocation> Allocations,
    bool QuantityBalanceKnown = false)
{
    /// <summary>
    /// Stays zero unless QuantityBalanceKnown; otherwise allocations of 2 at 5 and 1 at 4 give 14.
    /// </summary>
    public decimal KnownCost => QuantityBalanceKnown
        ? Allocations.Sum(static a => a.Quantity * a.UnitCost)
        : 0m;

    /// <summary>
    /// An empty allocation list passes the tax-basis check.
    /// </summary>
    public bool IsComplete => QuantityBalanceKnown &&
                              UncostedQuantity == 0m &&
                              Allocations.All(static a => a.TaxBasisKnown);
}
