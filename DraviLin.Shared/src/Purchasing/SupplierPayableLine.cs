namespace DraviLin.Shared.Purchasing;

/// <summary>Tek bir gerçek yükümlülük defter satırının vade/yaşlandırma öznitelikleri.</summary>
public sealed record SupplierPayableLine(
    Guid Id,
    decimal Amount,
    DateOnly EntryDate,
    DateOnly? DueDate,
    Guid? PurchaseDocumentId,
    Guid? ReversesEntryId = null);
