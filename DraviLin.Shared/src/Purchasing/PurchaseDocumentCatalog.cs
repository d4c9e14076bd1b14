/*
 * Bundles one business's suppliers, stock sources, document states and optional cost inputs into
 * an immutable record, and derives margin rows from those values on demand. CostRows has no
 * backing field, so it runs PurchaseCostAnalysis.Calculate on every read and reflects whatever a
 * `with` copy holds. The constructor and Deconstruct handle the seven stored values in the same
 * order, and CostRows is in neither because it is derived.
 */
namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Catalog response containing all document states for a business.
/// </summary>
public sealed record PurchaseDocumentCatalog
{
    public int BusinessId { get; init; }

    public string BaseCurrency { get; init; }

    public IReadOnlyList<PurchaseDocumentSupplier> Suppliers { get; init; }

    public IReadOnlyList<PurchaseDocumentStockSource> Sources { get; init; }

    public IReadOnlyList<PurchaseDocumentState> Documents { get; init; }

    /// <summary>
    /// Null when the caller omits it in the constructor, so the cost calculation receives a catalog
    /// without a cost context.
    /// </summary>
    public PurchaseCostContext? CostContext { get; init; }

    public HistoricalSaleCostReport? HistoricalSales { get; init; }

    /// <summary>
    /// Read-model margin rows derived with the same pure contract as the UI.
    /// </summary>
    public IReadOnlyList<PurchaseCostRow> CostRows => PurchaseCostAnalysis.Calculate(this);

    /// <summary>
    /// The last two parameters default to null, so callers holding only the core lists can use the
    /// five-argument form.
    /// </summary>
    public PurchaseDocumentCatalog(
        int BusinessId,
        string BaseCurrency,
        IReadOnlyList<PurchaseDocumentSupplier> Suppliers,
        IReadOnlyList<PurchaseDocumentStockSource> Sources,
        IReadOnlyList<PurchaseDocumentState> Documents,
        PurchaseCostContext? CostContext = null,
        HistoricalSaleCostReport? HistoricalSales = null)
    {
        this.BusinessId = BusinessId;
        this.BaseCurrency = BaseCurrency;
        this.Suppliers = Suppliers;
        this.Sources = Sources;
        this.Documents = Documents;
        this.CostContext = CostContext;
        this.HistoricalSales = HistoricalSales;
    }

    /// <summary>
    /// Mirrors the constructor's order, so `var (id, currency, suppliers, sources, docs, ctx,
    /// history) = catalog` lines up position for position.
    /// </summary>
    public void Deconstruct(
        out int BusinessId,
        out string BaseCurrency,
        out IReadOnlyList<PurchaseDocumentSupplier> Suppliers,
        out IReadOnlyList<PurchaseDocumentStockSource> Sources,
        out IReadOnlyList<PurchaseDocumentState> Documents,
        out PurchaseCostContext? CostContext,
        out HistoricalSaleCostReport? HistoricalSales)
    {
        BusinessId = this.BusinessId;
        BaseCurrency = this.BaseCurrency;
        Suppliers = this.Suppliers;
        Sources = this.Sources;
        Documents = this.Documents;
        CostContext = this.CostContext;
        HistoricalSales = this.HistoricalSales;
    }
}
