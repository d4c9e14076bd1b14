/*
 * Bundles a purchase document's identity, expected revision, supplier, document details and
 * calculation input for a preview.
 */
namespace DraviLin.Shared.Purchasing;

using System.Text.Json.Serialization;

/// <summary>
/// A null SupplierName is left out of serialized JSON.
/// </summary>
public sealed record PurchaseDocumentPreviewRequest(
    Guid DocumentId, long ExpectedRevision,
    Guid SupplierId, string DocumentType, string DocumentNumber,
    Guid? ElectronicDocumentId, DateOnly DocumentDate,
    PurchaseDocumentCalculationInput Calculation,
    DateOnly? ExchangeRateDate = null, bool IsCorrection = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SupplierName = null);
