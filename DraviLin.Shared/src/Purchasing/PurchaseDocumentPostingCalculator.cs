/*
 * Turns a reviewed purchase post request into stock receipt effects. Calculate validates the
 * input, requires the request to match the reviewed preview by hash, and sends corrections to the
 * correction calculator. It checks the stored balances against the preview, gets per-line
 * quantities and costs from the receipt calculator, and chains lines on the same stock source
 * through a running total. It then groups lines by source and derives the posting id, line ids and
 * an effects hash. Every failure returns an empty posting id, no effects and the issues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentPostingCalculator
{
    public static PurchaseDocumentPostingCalculation Calculate(int businessId, PurchaseDocumentPostRequest request,
        PurchaseDocumentPreview preview, IReadOnlyList<PurchaseDocumentReceiptBalance> balances)
    {
        // A negative revision or long.MaxValue is rejected as an expected revision.
        if (businessId <= 0 || request?.Document is null || request.Document.DocumentId == Guid.Empty
            || request.Document.ExpectedRevision is < 0 or long.MaxValue || request.ReceivedAt == default || preview is null || balances is null)
            return Invalid("document", "posting_input_invalid", "Belge işleme bilgileri geçersiz.");
        if (!preview.IsValid)
        {
            // Preview and calculation issues are merged, and Distinct drops repeats under the
            // issue type's equality.
            var issues = preview.Issues.Concat(preview.Calculation.Issues).Distinct().ToArray();
            return new(Guid.Empty, null, null, null, Array.Empty<PurchaseDocumentIncomingEffect>(), Array.Empty<PurchaseDocumentIncomingSource>(), issues);
        }
        // The review hash must be 64 characters and equal the one sent back, and the document must
        // hash the same as the reviewed request, so only what was reviewed can post.
        if (preview.ReviewSha256 is null || preview.ReviewSha256.Length != 64
            || request.ReviewSha256 != preview.ReviewSha256
            || PurchaseDocumentIdentity.GetPayloadHash(request.Document) != PurchaseDocumentIdentity.GetPayloadHash(preview.ReviewedRequest))
            return Invalid("reviewSha256", "review_changed", "Belgenin güncel stok ve maliyet etkisini kontrol ediniz.");
        // Corrections get the full result from the correction calculator once the review check
        // passes.
        if (request.Document.IsCorrection) return PurchaseDocumentCorrectionCalculator.Calculate(businessId, request, preview, balances);

        var lines = preview.Calculation.Lines.ToDictionary(l => l.Id);
        var stock = preview.StockEffects.ToDictionary(l => l.LineId);
        // Together with the loop below, this allows exactly one balance per stock line, with no
        // nulls and no repeated line ids.
        if (balances.Count != stock.Count || balances.Any(b => b is null)
            || balances.Select(b => b.LineId).Distinct().Count() != balances.Count)
            return Invalid("document", "receipt_balance_invalid", "Belgenin kayıtlı kalem bilgilerini kontrol ediniz.");
        // The preview's incoming quantity must equal the unposted remainder; with BaseQuantity 10
        // and PostedBaseQuantity 4, the preview must show 6.
        foreach (var balance in balances)
            if (!stock.TryGetValue(balance.LineId, out var preserved) || !lines.TryGetValue(balance.LineId, out var line)
                || balance.BaseQuantity != line.BaseQuantity || balance.BaseCurrencyCost != line.BaseCurrencyCost
                || preserved.IncomingQuantity != balance.BaseQuantity - balance.PostedBaseQuantity)
                return Invalid("document", "receipt_balance_changed", "Belgenin alınan miktarı veya maliyeti değişmiş; güncel kaydı kontrol ediniz.");

        var receipt = PurchaseDocumentReceiptCalculator.Calculate(balances, request.Lines);
        if (!receipt.IsValid) return new(Guid.Empty, null, null, null, Array.Empty<PurchaseDocumentIncomingEffect>(), Array.Empty<PurchaseDocumentIncomingSource>(), receipt.Issues);

        var postingId = PurchaseDocumentIdentity.GetPostingId(businessId, request.Document.DocumentId, request.Document.ExpectedRevision);
        var amounts = receipt.Effects.ToDictionary(e => e.LineId);
        // TryAdd keeps the first CurrentStock seen for each source, and each line then starts from
        // the total the previous line left.
        var source = new Dictionary<(PurchaseStockKind Kind, Guid Id), decimal>();
        foreach (var effect in preview.StockEffects) source.TryAdd((effect.StockKind, effect.StockSourceId), effect.CurrentStock);
        var incoming = new List<PurchaseDocumentIncomingEffect>();
        // Effects follow the order of the request's lines, and lines with no receipt effect are
        // skipped.
        foreach (var input in request.Document.Calculation.Lines)
            if (amounts.TryGetValue(input.Id, out var amount))
            {
                var stockLine = stock[input.Id];
                var key = (stockLine.StockKind, stockLine.StockSourceId);
                var before = source[key];
                // Example: a source at 5 gets +3 from one line and +2 from the next, giving
                // before/after values of 5→8 and then 8→10.
                if (before is < -999_999_999.999m or > 999_999_999.999m)
                    return Invalid("quantity", "stock_quantity_invalid", "Stok kaynağının mevcut miktarı desteklenen sınırlar dışında.");
                var after = before + amount.Quantity;
                // After a receipt, only the upper bound is checked.
                if (after > 999_999_999.999m)
                    return Invalid("quantity", "resulting_stock_invalid", "Giriş sonrası stok miktarı desteklenen sınırı aşıyor.");
                source[key] = after;
                incoming.Add(new(GetLineId(postingId, input.Id), input.Id, stockLine.StockKind, stockLine.StockSourceId,
                    stockLine.UnitId, amount.Quantity, amount.Cost, stockLine.NewUnitCost, before, after));
            }
        // The unit cost is weighted by quantity: 3 at 10 and 2 at 15 gives 60/5 = 12.0000.
        // StockBefore and StockAfter span the whole group because lines are added in chain order.
        var sources = incoming.GroupBy(l => (l.StockKind, l.StockSourceId, l.BaseUnitId)).Select(g =>
            new PurchaseDocumentIncomingSource(g.Key.StockKind, g.Key.StockSourceId, g.Key.BaseUnitId, g.Sum(l => l.QuantityDelta),
                g.Sum(l => l.CostDelta), decimal.Round(g.Sum(l => l.UnitCost * l.QuantityDelta) / g.Sum(l => l.QuantityDelta), 4, MidpointRounding.AwayFromZero),
                g.First().StockBefore, g.Last().StockAfter)).OrderBy(s => s.StockKind).ThenBy(s => s.StockSourceId).ToArray();
        var requestHash = PurchaseDocumentIdentity.GetPayloadHash(request);
        var effectsHash = ComputeEffectsHash(businessId, request.Document.DocumentId, request.Document.ExpectedRevision, postingId, requestHash, incoming);
        // A line with no effect this time adds 0. The document is Posted only if every line then
        // reaches its full base quantity.
        var becomesPosted = balances.All(b => b.PostedBaseQuantity + (amounts.GetValueOrDefault(b.LineId)?.Quantity ?? 0m) == b.BaseQuantity);
        return new(postingId, requestHash, effectsHash, becomesPosted ? "Posted" : "PartiallyPosted", incoming, sources, Array.Empty<PurchaseDocumentIssue>());
    }

    /// <summary>
    /// The lines are sorted by LineId, so their order does not change the hash. StockBefore and
    /// StockAfter are not part of it.
    /// </summary>
    public static string ComputeEffectsHash(int businessId, Guid documentId, long expectedRevision, Guid postingId, string payloadHash, IReadOnlyList<PurchaseDocumentIncomingEffect> lines)
        => PurchaseDocumentIdentity.GetPayloadHash(new
        {
            V = 1, BusinessId = businessId, PostingId = postingId, DocumentId = documentId, ExpectedRevision = expectedRevision,
            Payload = payloadHash, Lines = lines.OrderBy(l => l.LineId).Select(l => new
            {
                l.Id, l.LineId, l.StockKind, l.StockSourceId, l.BaseUnitId, l.QuantityDelta, l.CostDelta, l.UnitCost
            })
        });

    /// <summary>
    /// The id is derived from the posting id and the line id under a fixed name, so the same pair
    /// gives the same id.
    /// </summary>
    public static Guid GetLineId(Guid postingId, Guid lineId)
        => DraviLin.Determinism.DeterministicUuidV8.Create("purchase-document.posting-line/v1", JsonSerializer.SerializeToUtf8Bytes(new[] { postingId, lineId }));

    /// <summary>
    /// Every rejection has this shape: an empty id, null hashes and status, and one issue naming
    /// the field.
    /// </summary>
    private static PurchaseDocumentPostingCalculation Invalid(string field, string code, string message)
        => new(Guid.Empty, null, null, null, Array.Empty<PurchaseDocumentIncomingEffect>(), Array.Empty<PurchaseDocumentIncomingSource>(),
            [new PurchaseDocumentIssue(null, field, code, message)]);
}
