/*
 * Builds the posting calculation for correcting a posted document. It first confirms that the
 * balances used by the preview still match the stored balances. It then checks that each stock
 * line's requested quantity equals the change between the corrected quantity and the quantity
 * already posted. Accepted lines become per-line effects and per-source summaries with
 * deterministic posting and effects hashes. Any failed check returns `Rejected`, which carries one
 * issue and no effects.
 */
namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentCorrectionCalculator
{
    public static PurchaseDocumentPostingCalculation Calculate(
        int businessId,
        PurchaseDocumentPostRequest request,
        PurchaseDocumentPreview preview,
        IReadOnlyList<PurchaseDocumentReceiptBalance> balances)
    {
        // A preview made without correction balances, or balances whose hash has changed since the
        // preview, are rejected.
        if (preview.CorrectionBalances is null ||
            PurchaseDocumentIdentity.GetPayloadHash(preview.CorrectionBalances) !=
                PurchaseDocumentIdentity.GetPayloadHash(balances))
            return Rejected("correction_baseline_changed", "Düzeltilecek belgenin güncel kaydını kontrol ediniz.");
        var current = balances.ToDictionary(b => b.LineId);
        var calculated = preview.Calculation.Lines.ToDictionary(l => l.Id);
        // The request needs exactly one entry per preview stock effect, with no repeated line id.
        if (request.Lines.Count != preview.StockEffects.Count ||
            request.Lines.Select(l => l.LineId).Distinct().Count() != request.Lines.Count)
            return Rejected("correction_lines_invalid", "Düzeltme bütün stok kalemlerini birlikte içermelidir.");
        var requested = request.Lines.ToDictionary(l => l.LineId, l => l.BaseQuantity);
        // The posting id depends only on business, document and expected revision, so the same
        // correction yields the same id.
        var postingId = PurchaseDocumentIdentity.GetPostingId(businessId,
            request.Document.DocumentId, request.Document.ExpectedRevision);
        var effects = new List<PurchaseDocumentIncomingEffect>();
        foreach (var effect in preview.StockEffects)
        {
            // For example, a corrected quantity of 12 with 10 already posted needs a request and a
            // preview effect of exactly 2. A negative change is refused when the resulting stock
            // would be negative, while a zero change passes.
            if (!current.TryGetValue(effect.LineId, out var old) ||
                !calculated.TryGetValue(effect.LineId, out var line) ||
                !requested.TryGetValue(effect.LineId, out var quantity) ||
                quantity != effect.IncomingQuantity ||
                // The full request owns the line; the preview supplies the
                // already validated stock source and resulting stock checks.
                quantity != line.BaseQuantity - old.PostedBaseQuantity ||
                effect.ResultingStock < 0 && quantity < 0)
                return Rejected("correction_quantity_changed", "Düzeltmenin stok farkını yeniden kontrol ediniz.");
            // The cost change is the line's corrected base-currency cost minus the cost already
            // posted.
            effects.Add(new(
                PurchaseDocumentPostingCalculator.GetLineId(postingId, effect.LineId), effect.LineId,
                effect.StockKind, effect.StockSourceId, effect.UnitId, quantity,
                line.BaseCurrencyCost - old.PostedCost, effect.NewUnitCost,
                effect.CurrentStock, effect.ResultingStock));
        }
        // At least one line must change its quantity or its cost.
        if (effects.All(l => l.QuantityDelta == 0 && l.CostDelta == 0))
            return Rejected("correction_has_no_effect", "Miktar veya maliyet üzerinde bir değişiklik yapınız.");
        // Summaries are grouped by kind, source and unit. Unit cost is the group's total corrected
        // cost over its total corrected quantity, rounded to 4 places, so 100 and 50 over 3 and 3
        // gives 25.0000. Stock before comes from the first effect in preview order and stock after
        // from the last.
        var summaries = effects.GroupBy(l => (l.StockKind, l.StockSourceId, l.BaseUnitId))
            .Select(g => new
            {
                g.Key.StockKind, g.Key.StockSourceId, g.Key.BaseUnitId,
                Quantity = g.Sum(l => l.QuantityDelta), CostDelta = g.Sum(l => l.CostDelta),
                BaseCurrencyCost = decimal.Round(g.Sum(l => calculated[l.LineId].BaseCurrencyCost) /
                    g.Sum(l => calculated[l.LineId].BaseQuantity), 4, MidpointRounding.AwayFromZero),
                StockBefore = g.First().StockBefore, StockAfter = g.Last().StockAfter,
            })
            .OrderBy(s => s.StockKind).ThenBy(s => s.StockSourceId)
            .Select(s => new PurchaseDocumentIncomingSource(s.StockKind, s.StockSourceId, s.BaseUnitId,
                s.Quantity, s.CostDelta, s.BaseCurrencyCost, s.StockBefore, s.StockAfter)).ToArray();
        var payload = PurchaseDocumentIdentity.GetPayloadHash(request);
        // The effects hash ties the effects to the business, document, revision, posting id and
        // request payload hash.
        var effectsHash = PurchaseDocumentPostingCalculator.ComputeEffectsHash(businessId,
            request.Document.DocumentId, request.Document.ExpectedRevision, postingId, payload, effects);
        return new(postingId, payload, effectsHash, "Corrected", effects, summaries, []);
    }

    /// <summary>
    /// A rejection has an empty posting id, null hashes and no effects, and its single issue is
    /// filed under "document".
    /// </summary>
    internal static PurchaseDocumentPostingCalculation Rejected(string code, string message) => new(
        Guid.Empty, null, null, null,
        [], [], [new(null, "document", code, message)]);
}
