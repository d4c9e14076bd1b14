/*
 * Captures a purchase document's review before posting: the reviewed request, its key, any
 * existing document id, a SHA-256 review hash, the calculation, stock effects and issues.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentPreview(
    PurchaseDocumentPreviewRequest ReviewedRequest,
    string DocumentKey,
    Guid? ExistingDocumentId,
    string ReviewSha256,
    PurchaseDocumentCalculationResult Calculation,
    IReadOnlyList<PurchaseDocumentStockPreview> StockEffects,
    IReadOnlyList<PurchaseDocumentIssue> Issues,
    IReadOnlyList<PurchaseDocumentReceiptBalance>? CorrectionBalances = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PurchaseDocumentIssue>? Notices = null)
{
    /// <summary>
    /// Notices never affect validity, and a null Notices is left out of written JSON.
    /// </summary>
    public bool IsValid => Issues.Count == 0 && Calculation.IsValid;
}
