/*
 * Holds one purchasing document's stored state: identity, revision, status, key, supplier name,
 * the request it was built from, optional receipt balances and the receipt time. The constructor
 * and Deconstruct take and return the same eight values in the same order. The naming-rule
 * suppression lets their parameters carry the properties' PascalCase names.
 */
using System.Diagnostics.CodeAnalysis;

namespace DraviLin.Shared.Purchasing;

/// <summary>
/// Durable purchasing document state with monotonic revision.
/// </summary>
[SuppressMessage(
    "Style",
    "IDE1006:Naming Styles",
    Justification = "These property names are part of the agreed JSON read-model contract.")]
public sealed record PurchaseDocumentState
{
    public Guid Id { get; init; }

    /// <summary>
    /// Stored exactly as given; nothing in this record compares it with any earlier value.
    /// </summary>
    public long Revision { get; init; }

    public string Status { get; init; }

    public string DocumentKey { get; init; }

    public string SupplierName { get; init; }

    public PurchaseDocumentPreviewRequest Input { get; init; }

    /// <summary>
    /// Original mutable receipt allocation balances captured before returns or
    /// stock issues. When empty (pre-v330 fixtures) returns fall back to the
    /// legacy net-received proration.
    /// </summary>
    public IReadOnlyList<PurchaseDocumentReceiptBalance>? Balances { get; init; }

    /// <summary>
    /// Null unless the caller passes a time, since the constructor defaults it.
    /// </summary>
    public DateTimeOffset? ReceivedAt { get; init; }

    /// <summary>
    /// Balances has no default even though it is nullable, so every caller must pass it, even as
    /// null. ReceivedAt may be omitted.
    /// </summary>
    public PurchaseDocumentState(
        Guid Id,
        long Revision,
        string Status,
        string DocumentKey,
        string SupplierName,
        PurchaseDocumentPreviewRequest Input,
        IReadOnlyList<PurchaseDocumentReceiptBalance>? Balances,
        DateTimeOffset? ReceivedAt = null)
    {
        this.Id = Id;
        this.Revision = Revision;
        this.Status = Status;
        this.DocumentKey = DocumentKey;
        this.SupplierName = SupplierName;
        this.Input = Input;
        // Null and an empty list are kept as distinct values; this record does not turn one into
        // the other.
        this.Balances = Balances;
        this.ReceivedAt = ReceivedAt;
    }

    public void Deconstruct(
        out Guid Id,
        out long Revision,
        out string Status,
        out string DocumentKey,
        out string SupplierName,
        out PurchaseDocumentPreviewRequest Input,
        out IReadOnlyList<PurchaseDocumentReceiptBalance>? Balances,
        out DateTimeOffset? ReceivedAt)
    {
        Id = this.Id;
        Revision = this.Revision;
        Status = this.Status;
        DocumentKey = this.DocumentKey;
        SupplierName = this.SupplierName;
        Input = this.Input;
        Balances = this.Balances;
        ReceivedAt = this.ReceivedAt;
    }
}
