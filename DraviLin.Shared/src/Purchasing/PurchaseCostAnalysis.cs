/*
 * Builds a list of cost rows for purchased stock items, recipes and sale items from a catalog's
 * cost context, and returns nothing when that context is absent. Purchase history is reduced to
 * one entry per document and source, and each stock source gets its latest and previous unit cost
 * from it. Those stock rows feed the recipe rows by ingredient id. Both then feed the sale rows,
 * which copy a stock or recipe row and add a gross margin.
 */
namespace DraviLin.Shared.Purchasing;

public static class PurchaseCostAnalysis
{
    public static IReadOnlyList<PurchaseCostRow> Calculate(PurchaseDocumentCatalog catalog)
    {
        if (catalog.CostContext is not { } context)
            return [];

        var rows = new List<PurchaseCostRow>();
        var costs = new Dictionary<(PurchaseStockKind Kind, Guid Id), PurchaseCostRow>();
        // Keeps only the most recently posted entry per document, kind and source, so a reposted
        // document counts once, then orders each source's entries newest received first.
        var history = context.History
            .GroupBy(h => (h.DocumentId, h.Kind, h.SourceId))
            .Select(g => g.OrderByDescending(h => h.PostedAt).First())
            .GroupBy(h => (h.Kind, h.SourceId))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(h => h.ReceivedAt).ThenByDescending(h => h.PostedAt).ToArray());
        foreach (var source in catalog.Sources.Where(s => s.IsActive && !s.HasRecipe &&
            s.Kind != PurchaseStockKind.NonStock))
        {
            // Variants that use their product's stock and products whose variants hold separate
            // stock are skipped, so each stock pool gets at most one row.
            if (source.Kind == PurchaseStockKind.ProductVariant && source.UsesProductStock == true)
                continue;
            if (source.Kind == PurchaseStockKind.Product && source.HasVariants && !source.HasSharedVariantStock)
                continue;
            var entries = history.GetValueOrDefault((source.Kind, source.Id)) ?? [];
            var latest = entries.FirstOrDefault(h => h.UnitId == source.UnitId);
            // The previous cost is the next older entry with the same unit and tax basis as the
            // latest, so the two costs can be compared.
            var previous = latest is null ? null : entries
                .SkipWhile(h => h != latest)
                .Skip(1)
                .FirstOrDefault(h => h.UnitId == latest.UnitId && h.IncludesTax == latest.IncludesTax);
            // A zero or missing source cost counts only when the latest purchase was also zero;
            // otherwise the cost is null and reported as missing.
            var current = source.UnitCost is > 0 || latest?.UnitCost == 0 ? source.UnitCost : null;
            var row = new PurchaseCostRow(source.Kind.ToString(), source.Id, source.Name, source.UnitSymbol ?? "",
                previous?.UnitCost, current, Percent(previous?.UnitCost, current), null, null,
                current is null ? "Maliyet eksik" : latest is null ? "Maliyetin vergi temeli bilinmiyor" :
                latest.IncludesTax ? "Vergi maliyete dahil" : null, latest?.DocumentId, latest?.DocumentNumber, []);
            rows.Add(row);
            costs[(source.Kind, source.Id)] = row;
        }

        var recipeRows = new Dictionary<Guid, PurchaseCostRow>();
        foreach (var recipe in context.Recipes)
        {
            var parts = recipe.Components.Select(c => new PurchaseCostComponentResult(c.Name, c.BaseQuantity,
                costs.GetValueOrDefault((PurchaseStockKind.Ingredient, c.IngredientId))?.CurrentCost,
                c.BaseQuantity * costs.GetValueOrDefault((PurchaseStockKind.Ingredient, c.IngredientId))?.CurrentCost)).ToArray();
            // Every component needs a current cost and servings must be positive. For example, 2 ×
            // 1.50 + 0.5 × 4.00 = 5.00 over 2 servings gives 2.50 per serving.
            var complete = recipe.Servings > 0 && parts.Length > 0 && parts.All(p => p.Quantity >= 0 && p.Cost is not null);
            var previousParts = recipe.Components.Select(c => c.BaseQuantity * costs.GetValueOrDefault((PurchaseStockKind.Ingredient, c.IngredientId))?.PreviousCost).ToArray();
            // A previous recipe cost exists only when every component has a previous cost as well.
            decimal? previousCost = complete && previousParts.All(p => p is not null)
                ? previousParts.Sum(p => p!.Value) / recipe.Servings
                : null;
            decimal? currentCost = complete ? parts.Sum(p => p.Cost!.Value) / recipe.Servings : null;
            var issue = recipe.Components.Any(c => costs.GetValueOrDefault((PurchaseStockKind.Ingredient, c.IngredientId))?.Issue is not null);
            var row = new PurchaseCostRow("Recipe", recipe.Id, recipe.Name, "porsiyon", previousCost, currentCost,
                Percent(previousCost, currentCost), null, null, !complete ? "Bileşen maliyeti veya birim dönüşümü eksik" : issue ? "Vergi maliyete dahil" : null, null, null, parts);
            recipeRows[recipe.Id] = row;
            rows.Add(row);
        }

        foreach (var sale in context.Sales)
        {
            // A sale with a recipe id is priced from its recipe row; otherwise it uses the stock
            // row for its source kind and id.
            var row = sale.RecipeId is null
                ? costs.GetValueOrDefault((sale.SourceKind, sale.SourceId))
                : recipeRows.GetValueOrDefault(sale.RecipeId.Value);
            if (row is null)
            {
                rows.Add(new PurchaseCostRow(sale.Kind.ToString(), sale.Id, sale.Name, "", null, null, null, sale.NetPrice, null,
                    sale.RecipeId is null ? "Stok maliyeti eksik" : "Geçerli varsayılan reçete bulunamadı", null, null, []));
                continue;
            }
            var saleRow = row with
            {
                Kind = sale.Kind.ToString(), Id = sale.Id, Name = sale.Name, NetSalePrice = sale.NetPrice,
                GrossMarginPercent = row.Issue is not null || row.CurrentCost is null || sale.NetPrice <= 0 ? null :
                    decimal.Round((sale.NetPrice - row.CurrentCost.Value) / sale.NetPrice * 100, 2, MidpointRounding.AwayFromZero)
            };
            // Drops any earlier row with the same kind text and id, so repeated sales for one item
            // leave only the last.
            rows.RemoveAll(r => r.Kind == saleRow.Kind && r.Id == saleRow.Id);
            rows.Add(saleRow);
        }
        // Rows without a change percent sort after all others, and ties are broken by ordinal
        // name.
        return rows.OrderByDescending(r => r.ChangePercent ?? decimal.MinValue).ThenBy(r => r.Name, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Needs a positive base. For example, 4.00 to 5.00 gives 25.00, rounded to two places with
    /// halves away from zero.
    /// </summary>
    private static decimal? Percent(decimal? before, decimal? after) => before is > 0 && after is not null
        ? decimal.Round((after.Value - before.Value) / before.Value * 100, 2, MidpointRounding.AwayFromZero)
        : null;
}
