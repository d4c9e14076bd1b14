using System.Diagnostics.CodeAnalysis;

namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Calculated amounts for one purchase-document line.
/// </summary>
[SuppressMessage(
    "Minor Code Smell",
    "S3244:Root-level types should not be placed in namespaces",
    Justification = """
    `Minor Code Smell`: `S3244:Root-level types should not be placed in namespaces` is acceptable because Purchasing V1 contracts are imported as namespace-scoped root types; namespace plus `I<Domain><Operation>` file name identifies the type.
    """)]
[SuppressMessage(
    "Blocker Vulnerability",
    "S4487:Unread \"private\" fields should be removed",
    Justification = """
    `Blocker Vulnerability`: `S4487:Unread "private" fields should be removed` is acceptable because C# non-observable private records keep init-backed fields behind accessors that raise diagnostics outside this unread-field guard.
    """)]
public sealed record PurchaseDocumentCalculatedLine(
    [property: NonDiagnostic("Identifier", "PurchaseDocumentCalculatedLine id is copied from input without case transformation.")] Guid Id,
    [property: BaseQty("line.baseQuantity", "Converted purchase quantity in the document base scale.")] decimal BaseQuantity,
    [property: DocCcy("line.net", "Line net amount before document discount and tax.")] decimal NetAmount,
    [property: DocCcy("line.documentDiscountShare", "Document-level discount share allocated to the line.")] decimal DocumentDiscountShare,
    [property: DocCcy("line.tax", "Line tax amount after document discount allocation.")] decimal TaxAmount,
    [property: DocCcy("line.gross", "Line gross amount including tax.")] decimal GrossAmount,
    [property: DocCcy("line.allocatedExpense", "Document expense allocated proportionally by net amount.")] decimal AllocatedExpense,
    [property: BaseCcy("line.baseCurrencyCost", "Gross line cost plus allocated expense converted by the authoritative document exchange rate.")] decimal BaseCurrencyCost,
    [property: BaseCcyCost("line.baseUnitCost", "Present only when BaseQuantity is greater than zero; otherwise evidence issue purchaseDocument.baseUnitCost.divideByZero is emitted.")] decimal? BaseUnitCost);

/// <summary>
/// Purchasing document calculation result with lines, totals, and issues.
/// </summary>
[SuppressMessage(
    "Minor Code Smell",
    "S3244:Root-level types should not be placed in namespaces",
    Justification = """
    `Minor Code Smell`: `S3244:Root-level types should not be placed in namespaces` is acceptable because Purchasing V1 contracts are imported as namespace-scoped root types; namespace plus `I<Domain><Operation>` file name identifies the type.
    """)]
public sealed record PurchaseDocumentCalculationResult(
    IReadOnlyList<PurchaseDocumentCalculatedLine> Lines,
    [DocCcyTotal("result.netTotal", "Sum of calculated line net amounts in document currency.")] decimal NetTotal,
    [DocCcyTotal("result.taxTotal", "Sum of calculated line tax amounts in document currency.")] decimal TaxTotal,
    [DocCcyTotal("result.grossTotal", "Sum of calculated line gross amounts in document currency.")] decimal GrossTotal,
    IReadOnlyList<PurchaseDocumentIssue> Issues)
{
    /// <summary>
    /// True when no calculation issue was produced.
    /// </summary>
    [EvidenceProperty("Boolean", "result.isValid", "True when Issues is empty; false when PricingInvariantViolation or cost.divideByZero is emitted.")]
    public bool IsValid => Issues.Count == 0;
}
