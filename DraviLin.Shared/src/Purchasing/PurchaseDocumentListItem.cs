/*
 * Immutable summary row for listing purchase documents, with an optional gross total and a
 * revision counter.
 */
using System;

namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentListItem(
    Guid Id,
    string SupplierName,
    string? DocumentNumber,
    string DocumentType,
    DateOnly DocumentDate,
    string Currency,
    decimal? GrossTotal,
    string Status,
    long Revision,
    DateTime UpdatedAt);
