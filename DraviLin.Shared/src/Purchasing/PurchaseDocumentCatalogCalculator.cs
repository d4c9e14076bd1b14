/*
 * Checks a purchase-document preview request against the business catalog and, when nothing is
 * wrong, resolves each stock line's source and hands off to
 * `PurchaseDocumentReviewCalculator.Build` for the reviewed preview. Line totals are computed
 * first, and their issues end the preview on their own. Identity, revision, status, correction,
 * supplier, date, type, currency and duplicate-key issues are then gathered together so one
 * preview can report them all. `Balances` then gives the receipt balances for a preview: the
 * stored ones for corrections and partially posted documents, or new ones built from the preview's
 * stock effects.
 */
using System.Collections.Immutable;

namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentCatalogCalculator
{
    public static PurchaseDocumentPreview Preview(
        PurchaseDocumentCatalog catalog,
        PurchaseDocumentPreviewRequest request,
        IReadOnlyCollection<PurchaseDocumentReceiptCandidate>? receipts = null)
    {
        // A missing calculation returns an empty zero-total calculation, and the same single issue
        // is placed both inside that calculation and in the preview's issue list.
        if (request.Calculation is null)
        {
            var missing = new[] { new PurchaseDocumentIssue(null, "calculation", "calculation_required", "Belge kalemlerini belirtiniz.") };
            return new(request, null, null, null, new([], 0, 0, 0, missing), [], missing);
        }
        var issues = new List<PurchaseDocumentIssue>();
        void Add(string field, string code, string message) => issues.Add(new(null, field, code, message));
        var calculation = PurchaseDocumentCalculator.Calculate(request.Calculation);
        // `Stop` keeps the computed calculation but leaves out the key, the existing document and
        // the stock effects.
        PurchaseDocumentPreview Stop(IReadOnlyList<PurchaseDocumentIssue> errors) => new(request, null, null, null, calculation!, [], errors);
        if (!calculation.IsValid) return Stop(calculation.Issues);
        // Throws if the catalog holds two documents with the same id; a null result means the
        // request is for a new document.
        var current = catalog.Documents.SingleOrDefault(d => d.Id == request.DocumentId);
        if (request.DocumentId == Guid.Empty || request.ExpectedRevision < 0 || request.ExpectedRevision == long.MaxValue)
            Add("documentId", "document_identity_invalid", "Belge kimliği veya sürümü geçersiz.");
        // A new document counts as revision 0, so its request must expect 0; a stored revision of
        // 3 with an expected revision of 2 reports `document_revision_changed`.
        if ((current?.Revision ?? 0) != request.ExpectedRevision)
            Add("expectedRevision", "document_revision_changed", "Belge başka bir ekranda güncellendi; son kaydı kontrol ediniz.");
        if (!request.IsCorrection && current?.Status is "Posted" or "Corrected")
            Add("document", "document_already_posted", "Bu belgenin stok girişi tamamlanmış.");
        if (request.IsCorrection)
        {
            // A correction is allowed only for a Posted or Corrected document; a new or unposted
            // one fails here.
            if (current?.Status is not ("Posted" or "Corrected"))
                Add("document", "correction_requires_posted_document", "Düzeltme için stok girişi tamamlanmış belgeyi açınız.");
            else
            {
                var original = current.Input;
                if (original.SupplierId != request.SupplierId ||
                    original.SupplierName != request.SupplierName ||
                    original.DocumentType != request.DocumentType ||
                    original.DocumentNumber != request.DocumentNumber ||
                    original.DocumentDate != request.DocumentDate ||
                    original.ElectronicDocumentId != request.ElectronicDocumentId ||
                    original.Calculation.BaseCurrency != request.Calculation.BaseCurrency)
                    Add("document", "correction_identity_changed", "Düzeltmede belge kimliği ve tedarikçi değiştirilemez.");
                // The correction must keep exactly the stored line ids, and each line must keep
                // its stock kind, stock source and base unit; only quantities and prices may
                // differ.
                var originals = original.Calculation.Lines.ToDictionary(l => l.Id);
                if (originals.Count != request.Calculation.Lines.Count ||
                    request.Calculation.Lines.Any(l => !originals.TryGetValue(l.Id, out var old) ||
                        old.StockKind != l.StockKind || old.StockSourceId != l.StockSourceId || old.BaseUnitId != l.BaseUnitId))
                    Add("lines", "correction_sources_changed", "Düzeltmede mevcut kalemlerin miktar ve fiyatlarını değiştiriniz; stok kaynağı değiştirilemez.");
            }
        }
        // For a partially posted document, both payload hashes are taken with the revision
        // cleared, so the request must match the stored input in every other field.
        if (current?.Status == "PartiallyPosted" &&
            PurchaseDocumentIdentity.GetPayloadHash(current.Input with { ExpectedRevision = 0 }) !=
            PurchaseDocumentIdentity.GetPayloadHash(request with { ExpectedRevision = 0 }))
            Add("document", "partial_document_changed", "Kısmen işlenmiş belgenin yalnız kalan miktarını işleyiniz.");
        if (request.SupplierName?.Length > 200)
            Add("supplierName", "supplier_name_invalid", "Tedarikçi adı en fazla 200 karakter olabilir.");
        // An empty supplier id skips the catalog lookup, which leaves the free-text supplier name
        // to identify the supplier.
        if (request.SupplierId != Guid.Empty && catalog.Suppliers.All(s => s.Id != request.SupplierId))
            Add("supplierId", "supplier_not_found", "Geçerli bir tedarikçi seçiniz.");
        // Years before 1900, such as the default date's year 1, count as not entered.
        if (request.DocumentDate.Year < 1900) Add("documentDate", "document_date_required", "Belge tarihini giriniz.");
        if (request.DocumentType is not ("Invoice" or "DeliveryNote" or "CreditNote"))
            Add("documentType", "document_type_invalid", "Belge türünü seçiniz.");
        if (request.Calculation.BaseCurrency != catalog.BaseCurrency)
            Add("baseCurrency", "base_currency_changed", "İşletmenin güncel para birimini kullanınız.");
        // A foreign-currency document needs a rate date; a null date also fails the pattern.
        if (request.Calculation.Currency != catalog.BaseCurrency && request.ExchangeRateDate is not { Year: >= 1900 })
            Add("exchangeRateDate", "exchange_rate_date_required", "Kullanılan kurun tarihini giriniz.");
        string? key = null;
        try
        {
            key = PurchaseDocumentIdentity.GetDocumentKey(
                catalog.BusinessId, request.SupplierId, request.DocumentType,
                request.DocumentNumber, request.DocumentDate.Year, // Fiscal year isolation.
                request.ElectronicDocumentId, request.SupplierName);
        }
        catch (ArgumentException)
        {
            // An invalid document number returns at once with only this issue, dropping any issues
            // gathered above.
            return Stop([new(null, "documentNumber", "document_number_invalid", "Belge numarası geçersiz.")]);
        }
        // The document's own id is excluded, so reopening it does not count as a duplicate; a null
        // key skips the check.
        var duplicate = key is null ? null : catalog.Documents.SingleOrDefault(d => d.Id != request.DocumentId && d.DocumentKey == key);
        if (duplicate is not null) Add("documentNumber", "document_already_exists", "Bu belge daha önce eklenmiş; mevcut belgeyi açınız.");
        // The key and the duplicate's id are returned with the issues so the caller can point to
        // the existing document.
        if (issues.Count > 0) return Stop(issues) with { DocumentKey = key, ExistingDocumentId = duplicate?.Id };
        // Sources are keyed by kind and id together, so a product and another kind may share an
        // id.
        var sources = catalog.Sources.ToDictionary(s => (s.Kind, s.Id));
        var resolutions = new Dictionary<Guid, PurchaseDocumentSourceResolution>();
        foreach (var line in request.Calculation.Lines.Where(static l => l.StockKind != PurchaseStockKind.NonStock))
        {
            // A line without a source id is looked up as `Guid.Empty`; when that fails, the line's
            // resolution carries only an issue instead of a resolved source.
            if (!sources.TryGetValue((line.StockKind, line.StockSourceId ?? Guid.Empty), out var source))
                resolutions[line.Id] = new(null, null, null, new(line.Id, "stockSourceId", "stock_source_not_found", "Stok kaynağı bulunamadı."));
            else
                resolutions[line.Id] = PurchaseDocumentStockSourceResolver.Resolve(
                    line.Id, source, source.ParentProductId is { } parent ? sources.GetValueOrDefault((PurchaseStockKind.Product, parent)) : null);
        }
        // Posted base quantity per line from the stored document; empty for a new document.
        var balances = current?.Balances.ToDictionary(b => b.LineId, b => b.PostedBaseQuantity) ?? [];
        // Caller-supplied receipts take the place of candidates built from every catalog document.
        var duplicateCandidates = receipts ?? catalog.Documents
            .Select(d => new PurchaseDocumentReceiptCandidate(d.Id, d.Status, d.Input)).ToArray();
        var review = PurchaseDocumentReviewCalculator.Build(
            catalog.BusinessId, request, resolutions, balances, key, duplicateCandidates);
        // A correction preview carries the stored balances so the correction calculator can
        // confirm they have not changed since the preview.
        return request.IsCorrection
            ? review with { CorrectionBalances = current!.Balances }
            : review;
    }

    public static IReadOnlyList<PurchaseDocumentReceiptBalance> Balances(
        PurchaseDocumentCatalog catalog,
        PurchaseDocumentPreview preview)
    {
        var current = catalog.Documents.SingleOrDefault(d => d.Id == preview.ReviewedRequest.DocumentId);
        // Corrections and partially posted documents keep their stored balances.
        if (preview.ReviewedRequest.IsCorrection || current?.Status == "PartiallyPosted")
            return current.Balances;
        // Otherwise there is one new balance per line with a stock effect, holding the line's base
        // quantity and base-currency cost, with zeros in the other two positions.
        var stockIds = preview.StockEffects.Select(static e => e.LineId).ToHashSet();
        return preview.Calculation.Lines.Where(l => stockIds.Contains(l.Id))
            .Select(l => new PurchaseDocumentReceiptBalance(l.Id, l.BaseQuantity, 0, l.BaseCurrencyCost, 0)).ToArray();
    }
}
