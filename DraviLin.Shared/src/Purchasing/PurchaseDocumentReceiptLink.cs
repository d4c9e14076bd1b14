/*
 * Looks among earlier processed purchase documents for one that the current request repeats. For
 * an invoice it finds a delivery note from the same supplier with the same normalized number in
 * the same year. For a document with no number, no electronic document id and no correction flag,
 * it finds one with the same date, supplier and recomputed gross total. Both searches sort matches
 * by Id and take the first, so candidate order does not matter, and the Notice methods turn a
 * match into a user-facing issue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraviLin.Shared.Purchasing;

public sealed record PurchaseDocumentReceiptCandidate(
    Guid Id,
    string Status,
    PurchaseDocumentPreviewRequest Input);

public static class PurchaseDocumentReceiptLink
{
    public const string StockReceivedCode = "stock_received_by_delivery_note";
    public const string LookalikeCode = "document_lookalike";

    public static PurchaseDocumentReceiptCandidate? FindReceivedDeliveryNote(
        PurchaseDocumentPreviewRequest request,
        IEnumerable<PurchaseDocumentReceiptCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(candidates);
        // Normalizing first means a blank or whitespace-only number counts as missing and skips
        // the search.
        var number = Normalize(request.DocumentNumber);
        if (request.DocumentType != "Invoice" || number is null)
        {
            return null;
        }

        return candidates
            .Where(candidate => candidate.Id != request.DocumentId
                && IsProcessed(candidate.Status)
                && candidate.Input.DocumentType == "DeliveryNote"
                && Normalize(candidate.Input.DocumentNumber) == number
                && candidate.Input.DocumentDate.Year == request.DocumentDate.Year
                && SameSupplier(candidate.Input, request))
            .OrderBy(candidate => candidate.Id)
            .FirstOrDefault();
    }

    public static PurchaseDocumentReceiptCandidate? FindLookalike(
        PurchaseDocumentPreviewRequest request,
        decimal grossTotal,
        IEnumerable<PurchaseDocumentReceiptCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(candidates);
        if (request.IsCorrection
            || Normalize(request.DocumentNumber) is not null
            || request.ElectronicDocumentId.HasValue)
        {
            return null;
        }

        return candidates
            .Where(candidate =>
            {
                if (candidate.Id == request.DocumentId
                    || !IsProcessed(candidate.Status)
                    || candidate.Input.DocumentDate != request.DocumentDate
                    || !SameSupplier(candidate.Input, request)
                    || candidate.Input.Calculation is null)
                {
                    return false;
                }

                // The candidate's gross total is recomputed from its stored calculation input; a
                // candidate whose calculation is invalid does not match, and the totals must be
                // exactly equal.
                var result = PurchaseDocumentCalculator.Calculate(candidate.Input.Calculation);
                return result is { IsValid: true } && result.GrossTotal == grossTotal;
            })
            .OrderBy(candidate => candidate.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// A null delivery note number leaves a gap in the message instead of failing.
    /// </summary>
    public static PurchaseDocumentIssue StockReceivedNotice(PurchaseDocumentReceiptCandidate deliveryNote) =>
        new(
            null,
            "documentType",
            StockReceivedCode,
            $"Bu malın stoğu {deliveryNote.Input.DocumentNumber?.Trim()} numaralı irsaliyeyle girildi; fatura stok eklemez, yalnız kaydedilir. Fiyat farkı varsa irsaliyeyi düzeltin.");

    public static PurchaseDocumentIssue LookalikeNotice(PurchaseDocumentReceiptCandidate document) =>
        new(
            null,
            "document",
            LookalikeCode,
            $"Bu tedarikçinin {document.Input.DocumentDate:dd.MM.yyyy} tarihli, aynı tutarlı bir belgesi zaten işlendi. " +
            "Aynı malsa bu belgeyi stoklara işlemeyin; başka bir alışsa onaylayıp devam edin.");

    /// <summary>
    /// Corrected documents count as processed, alongside fully and partially posted ones.
    /// </summary>
    private static bool IsProcessed(string status) =>
        status is "Posted" or "PartiallyPosted" or "Corrected";

    private static bool SameSupplier(
        PurchaseDocumentPreviewRequest left,
        PurchaseDocumentPreviewRequest right)
    {
        // When either side has a supplier id, the ids decide, so an id against an empty id does
        // not match; names are compared only when both ids are empty.
        if (left.SupplierId != Guid.Empty || right.SupplierId != Guid.Empty)
        {
            return left.SupplierId == right.SupplierId;
        }

        var leftName = Normalize(left.SupplierName);
        return leftName is not null && leftName == Normalize(right.SupplierName);
    }

    /// <summary>
    /// NFC composition, trimming and invariant upper-casing make equal-looking strings compare
    /// equal; empty results become null, so two blank names do not match.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Normalize(NormalizationForm.FormC).Trim().ToUpperInvariant();
        return string.IsNullOrEmpty(normalized) ? null : normalized;
    }
}
