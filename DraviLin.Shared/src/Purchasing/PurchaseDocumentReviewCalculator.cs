/*
 * Turns a purchase document request into a stock preview: it prices the lines as entered, rebinds
 * each stock line to its resolved source, prices again, then projects each source's quantity after
 * posting. Issues found before the second pricing end the method early through WithIssue. Issues
 * found after it still allow a preview, but they leave the hash null; receipt notices are kept
 * apart and never affect the hash.
 */
namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentReviewCalculator
{
    /// <summary>
    /// resolutions is keyed by line id, and postedQuantities holds what each line has already
    /// booked; when receipts is null, no receipt link or lookalike check runs.
    /// </summary>
    public static PurchaseDocumentPreview Build(
        int businessId,
        PurchaseDocumentPreviewRequest request,
        IReadOnlyDictionary<Guid, PurchaseDocumentSourceResolution> resolutions,
        IReadOnlyDictionary<Guid, decimal> postedQuantities,
        string documentKey,
        IReadOnlyCollection<PurchaseDocumentReceiptCandidate>? receipts = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(businessId);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(resolutions);
        ArgumentNullException.ThrowIfNull(postedQuantities);

        var issues = new List<PurchaseDocumentIssue>();
        if (request.Calculation is null)
        {
            return WithIssue(new PurchaseDocumentCalculationResult(
                Array.Empty<PurchaseDocumentCalculatedLine>(), 0m, 0m, 0m,
                [new PurchaseDocumentIssue(null, "calculation", "calculation_required",
                    "Belge kalemleri ve tutar bilgileri gereklidir.")]));
        }

        // The lines are priced as submitted; an early return below shows this result.
        var result = PurchaseDocumentCalculator.Calculate(request.Calculation);
        if (!result.IsValid) return WithIssue(result);
        // A delivery note is looked up only when no line has a nonzero posted quantity, so a
        // document that has already moved stock is not matched to a receipt.
        PurchaseDocumentReceiptCandidate? lockedReceipt =
            receipts is not null && !postedQuantities.Values.Any(quantity => quantity != 0m)
                ? PurchaseDocumentReceiptLink.FindReceivedDeliveryNote(request, receipts)
                : null;

        var sourcedLines = new List<PurchaseDocumentLineInput>();
        foreach (var line in request.Calculation.Lines)
        {
            if (line.StockKind == PurchaseStockKind.NonStock)
            {
                sourcedLines.Add(line);
                continue;
            }
            // Stock lines are priced as non-stock with source and unit cleared, so the projection
            // loop below finds no lines.
            if (lockedReceipt is not null)
            {
                sourcedLines.Add(line with { StockKind = PurchaseStockKind.NonStock, StockSourceId = null, BaseUnitId = null });
                continue;
            }
            // A missing entry leaves resolution null, so the generic issue is used; an invalid
            // entry supplies its own.
            if (!resolutions.TryGetValue(line.Id, out var resolution) || !resolution.IsValid)
            {
                issues.Add(resolution?.Issue ?? new PurchaseDocumentIssue(line.Id, "stockSourceId",
                    "stock_source_not_found", "Seçilen stok kaynağı bulunamadı."));
                continue;
            }
            var source = resolution.Source;
            // The line is still rebound after this, so problems across all lines are gathered
            // before the early return.
            if (source.UnitId != line.BaseUnitId)
            {
                issues.Add(new PurchaseDocumentIssue(line.Id, "baseUnitId", "stock_unit_changed",
                    "Stok kaynağının birimi değişmiş; ambalaj dönüşümünü güncel birimle kontrol ediniz."));
            }
            sourcedLines.Add(line with
            {
                StockKind = source.Kind,
                StockSourceId = source.Id,
                BaseUnitId = source.UnitId
            });
        }
        // Returns the first pricing, because the rebound lines have not been priced yet.
        if (issues.Count > 0) return WithIssue(result);

        // This pricing yields the base quantities and base unit costs used below.
        result = PurchaseDocumentCalculator.Calculate(request.Calculation with { Lines = sourcedLines.AsReadOnly() });
        if (!result.IsValid) return WithIssue(result);
        var calculatedLines = result.Lines.ToDictionary(line => line.Id);
        var previews = new List<PurchaseDocumentStockPreview>();
        // Running balance per source. Example: stock 10, line A with base 5 and posted 2 gives
        // correction 3 and after 13; line B on the same source with base 4 and nothing posted
        // starts at 13 and ends at 17.
        var projected = new Dictionary<(PurchaseStockKind Kind, Guid Id), decimal>();
        foreach (var line in sourcedLines.Where(line => line.StockKind != PurchaseStockKind.NonStock))
        {
            // Reaching this loop means every stock line had a valid resolution, so these lookups
            // find their entries.
            var resolution = resolutions[line.Id];
            var source = resolution.Source;
            var calculated = calculatedLines[line.Id];
            var key = (source.Kind, source.Id);
            var before = projected.GetValueOrDefault(key, source.StockQuantity);
            var posted = postedQuantities.GetValueOrDefault(line.Id, 0m);
            var correction = calculated.BaseQuantity - posted;
            // && binds tighter than ||, so the posted-above-base check applies only to
            // non-corrections; a negative posted amount or one with more than three decimals is
            // always flagged.
            if (posted < 0 || !request.IsCorrection && posted > calculated.BaseQuantity || Math.Round(posted, 3) != posted)
                issues.Add(new PurchaseDocumentIssue(line.Id, "quantity", "quantity_below_posted",
                    "Belge miktarı ile önceki stok girişini kontrol ediniz."));
            // An out-of-range balance skips the line, so it gets no preview and no projected
            // value.
            if (before is < -999999999.999m or > 999999999.999m)
            {
                issues.Add(new PurchaseDocumentIssue(line.Id, "quantity", "stock_quantity_invalid",
                    "Stok kaynağının mevcut miktarı desteklenen sınırlar dışında."));
                continue;
            }
            var after = before + correction;
            // A correction that reduces stock below zero is flagged, yet the line is still
            // projected.
            if (request.IsCorrection && correction < 0 && after < 0)
            {
                issues.Add(new PurchaseDocumentIssue(line.Id, "quantity", "correction_stock_insufficient",
                    "Miktar düzeltmesi için mevcut stok yetersiz."));
            }
            if (after > 999999999.999m)
            {
                issues.Add(new PurchaseDocumentIssue(line.Id, "quantity", "resulting_stock_out_of_range",
                    "Giriş sonrası stok miktarı desteklenen sınırı aşıyor."));
            }
            // Stored even after an issue, so later lines on the same source chain from it.
            projected[key] = after;
            previews.Add(new PurchaseDocumentStockPreview(
                line.Id, source.Kind, source.Id, source.Name, source.UnitId!.Value, source.UnitSymbol,
                resolution.MatchedVariantId, resolution.ConfigurationSha256,
                before, correction, after, source.UnitCost, calculated.BaseUnitCost!.Value));
        }
        // Only the line-to-source binding enters the hash, not quantities or costs.
        var previewPayload = previews.Select(entry => new
        {
            entry.LineId,
            entry.StockKind,
            entry.StockSourceId,
            entry.UnitId,
            entry.MatchedVariantId,
            entry.ConfigurationSha256
        });
        // Any issue leaves the hash null; a linked receipt adds its id to the hashed payload.
        var requestHash = issues.Count == 0
            ? lockedReceipt is null
                ? PurchaseDocumentIdentity.GetPayloadHash(new
                {
                    businessId,
                    request,
                    hashVersion = 1,
                    previews = previewPayload
                })
                : PurchaseDocumentIdentity.GetPayloadHash(new
                {
                    businessId,
                    request,
                    hashVersion = 1,
                    previews = previewPayload,
                    receiptId = lockedReceipt.Id
                })
            : null;
        var receiptIssues = new List<PurchaseDocumentIssue>();
        if (lockedReceipt is not null)
            receiptIssues.Add(PurchaseDocumentReceiptLink.StockReceivedNotice(lockedReceipt));
        if (receipts is not null)
        {
            // The lookalike check uses the gross total from the second pricing.
            var lookalike = PurchaseDocumentReceiptLink.FindLookalike(request, result.GrossTotal, receipts);
            if (lookalike is not null) receiptIssues.Add(PurchaseDocumentReceiptLink.LookalikeNotice(lookalike));
        }
        return new PurchaseDocumentPreview(request, documentKey, null, requestHash, result, previews.AsReadOnly(), issues.AsReadOnly(),
            null, receiptIssues.Count == 0 ? null : receiptIssues.AsReadOnly());

        // Captures request, documentKey and issues; merges the collected issues with the
        // calculation's own, removes duplicates, and returns no previews and no hash.
        PurchaseDocumentPreview WithIssue(PurchaseDocumentCalculationResult result)
        {
            return new PurchaseDocumentPreview(request, documentKey, null, null, result, Array.Empty<PurchaseDocumentStockPreview>(),
                issues.Concat(result.Issues).Distinct().ToArray(), null, null);
        }
    }
}
