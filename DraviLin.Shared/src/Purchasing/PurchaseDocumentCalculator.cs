/*
 * Validates a purchase document and computes, for each line, its net, discount share, tax,
 * allocated expense and stock cost, along with document totals. Calculate runs Validate first and
 * returns an empty result carrying every issue found. Only input with no issues reaches
 * CalculateValidated, which derives line nets, spreads the document discount and then the expense
 * pool with Allocate, and converts stock costs by the exchange rate. Issues raised during
 * calculation go into the same list and also produce an invalid result, and an OverflowException
 * from decimal arithmetic becomes a single range issue.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Shared.Purchasing;

public static class PurchaseDocumentCalculator
{
    public const int Version = 1;
    public const int MaximumLines = 500;
    /// <summary>
    /// These caps are applied both to inputs in Validate and to derived costs and totals in
    /// CalculateValidated.
    /// </summary>
    public static readonly decimal MaximumAmount = 999999999999.99m;
    public static readonly decimal MaximumQuantity = 999999999.999m;

    public static PurchaseDocumentCalculationResult Calculate(
        PurchaseDocumentCalculationInput input)
    {
        ArgumentNullException.ThrowIfNull(input, nameof(input));
        var issues = Validate(input);
        if (issues.Count > 0) return Invalid(issues);
        // The issues list is empty here; CalculateValidated appends its own findings to it.
        try { return CalculateValidated(input, issues); }
        catch (OverflowException) { return Invalid([new(null, "lines", "amount_out_of_range", "Belge miktarı veya tutarı desteklenen sınırı aşıyor.")]); }
    }
    private static PurchaseDocumentCalculationResult CalculateValidated(PurchaseDocumentCalculationInput input, List<PurchaseDocumentIssue> issues)
    {
        var lines = input.Lines;
        // A line's net is quantity times price minus the line discount; when prices include tax it
        // is divided by 1 + rate/100, then rounded to cents. Example: 2 × 59.00 at an inclusive
        // 18% gives 118 / 1.18 = 100.00.
        var net = lines.Select(line => Money((line.Quantity * line.UnitPrice - line.DiscountAmount) / (line.PricesIncludeTax ? decimal.One + line.TaxRate / 100m : decimal.One))).ToArray();
        var netTotal = net.Sum();
        // This check runs here rather than in Validate because the net total is only known after
        // calculation.
        if (input.DocumentDiscountNet > netTotal) return Invalid([new(null, "documentDiscountNet", "discount_exceeds_total", "Belge iskontosu net toplamı aşamaz.")]);
        var discounts = Allocate(input.DocumentDiscountNet, net, lines);
        var discounted = net.Select((amount, index) => amount - discounts[index]).ToArray();
        var taxes = lines.Select((line, index) => Money(discounted[index] * line.TaxRate / 100m)).ToArray();
        var costBasis = discounted.Select((amount, index) => amount + (input.IncludeTaxInCost ? taxes[index] : decimal.Zero)).ToArray();
        // Lines flagged AllocateToStock form the expense pool, and Validate allows that flag only
        // on non-stock lines. The pool is spread over stock lines in proportion to their cost
        // basis.
        var expenseWeights = lines.Select((line, index) => line.AllocateToStock ? costBasis[index] : decimal.Zero).ToArray();
        var stockWeights = lines.Select((line, index) => line.StockKind is PurchaseStockKind.NonStock ? decimal.Zero : costBasis[index]).ToArray();
        // Allocate skips zero weights, so without a costed stock line the expense would land on no
        // line.
        if (expenseWeights.Sum() > decimal.Zero && stockWeights.Sum() == decimal.Zero) return Invalid([new(null, "lines", "expense_allocation_requires_cost", "Gideri dağıtmak için maliyeti bulunan bir stok kalemi seçiniz.")]);
        var allocatedExpense = Allocate(expenseWeights.Sum(), stockWeights, lines);
        var calculated = new List<PurchaseDocumentCalculatedLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Base stock quantity includes free goods: (10 + 2) × 6 base units per unit = 72.
            var stockQuantity = line.StockKind is PurchaseStockKind.NonStock
                ? decimal.Zero
                : (line.Quantity + line.FreeQuantity) * line.BaseUnitsPerUnit;
            // Conversion can add decimals. For example, 1.5 × 0.3333 = 0.49995 fails the
            // three-decimal rule.
            if (stockQuantity > MaximumQuantity || decimal.Round(stockQuantity, 3) != stockQuantity)
                issues.Add(new(line.Id, "baseUnitsPerUnit", "stock_quantity_precision", "Temel stok miktarı en fazla üç ondalık basamakla ve stok sınırları içinde ifade edilmelidir."));
            var stockCost = line.StockKind is PurchaseStockKind.NonStock
                ? decimal.Zero
                : Money((costBasis[i] + allocatedExpense[i]) * input.ExchangeRate);
            // Example: 100.00 / 72 = 1.38888… becomes 1.3889. Non-stock lines have zero quantity
            // and get null.
            var unitCost = stockQuantity > 0m ? decimal.Round(stockCost / stockQuantity, 4, MidpointRounding.AwayFromZero) : (decimal?)null;
            // A null unit cost compares as false, so only stockCost is tested for those lines.
            if (stockCost > MaximumAmount || unitCost > MaximumAmount) issues.Add(new(line.Id, "unitPrice", "cost_out_of_range", "Kalem maliyeti desteklenen sınırı aşıyor."));
            calculated.Add(new(line.Id, stockQuantity, discounted[i], discounts[i], taxes[i], discounted[i] + taxes[i], allocatedExpense[i], stockCost, unitCost));
        }
        // Per-line issues are reported together, after every line has been checked.
        if (issues.Count > 0) return Invalid(issues);
        var subtotal = discounted.Sum();
        var tax = taxes.Sum();
        if (subtotal + tax > MaximumAmount) return Invalid([new(null, "lines", "total_out_of_range", "Belge toplamı desteklenen sınırı aşıyor.")]);
        return new(calculated.AsReadOnly(), subtotal, tax, subtotal + tax, Array.Empty<PurchaseDocumentIssue>());
    }

    /// <summary>
    /// Spreads amount over the weights to the exact cent. Each weighted line first gets its
    /// proportional share truncated to cents. The leftover cents then go one each to the largest
    /// truncated remainders, with ties broken by line Id so the outcome is repeatable. Example:
    /// 0.10 over three equal weights gives 0.03 each with 0.0033… left over, and the single spare
    /// cent goes to the lowest Id, giving 0.04, 0.03, 0.03. Zero-weight lines receive nothing.
    /// </summary>
    private static decimal[] Allocate(decimal amount, decimal[] weights, IReadOnlyList<PurchaseDocumentLineInput> lines)
    {
        var result = new decimal[weights.Length];
        // A zero amount returns all zeros before the total weight is ever used.
        if (amount == decimal.Zero) return result;
        var totalWeight = weights.Sum();
        var remainders = new List<(int Index, decimal Value)>();
        for (var i = 0; i < weights.Length; i++)
        {
            if (weights[i] == decimal.Zero) continue;
            var exact = amount * weights[i] / totalWeight;
            result[i] = decimal.Floor(exact * 100m) / 100m;
            remainders.Add((i, exact - result[i]));
        }
        // This is the count of cents lost to truncation. Rounding absorbs residue from the decimal
        // division.
        var remainingCents = (int)decimal.Round((amount - result.Sum()) * 100m);
        foreach (var value in remainders.OrderByDescending(static value => value.Value).ThenBy(value => lines[value.Index].Id).Take(remainingCents)) result[value.Index] += .01m;
        return result;
    }

    /// <summary>
    /// Collects every issue it finds rather than stopping at the first one.
    /// </summary>
    private static List<PurchaseDocumentIssue> Validate(PurchaseDocumentCalculationInput input)
    {
        var issues = new List<PurchaseDocumentIssue>();
        if (!IsCurrency(input.Currency) || !IsCurrency(input.BaseCurrency)) issues.Add(new(null, "currency", "currency_required", "Belge ve işletme para birimlerini seçiniz."));
        if (input.ExchangeRate <= 0m || input.ExchangeRate > 1000000m || decimal.Round(input.ExchangeRate, 8) != input.ExchangeRate ||
            (input.Currency == input.BaseCurrency && input.ExchangeRate != 1m))
            issues.Add(new(null, "exchangeRate", "exchange_rate_invalid", "Geçerli bir kur giriniz; aynı para biriminde kur 1 olmalıdır."));
        if (!IsMoney(input.DocumentDiscountNet)) issues.Add(new(null, "documentDiscountNet", "discount_invalid", "Belge iskontosu geçerli, negatif olmayan bir para tutarı olmalıdır."));
        // Per-line checks need a usable list, so a missing, empty or oversized list returns
        // immediately.
        if (input.Lines is null || input.Lines.Count == 0 || input.Lines.Count > MaximumLines)
        {
            issues.Add(new(null, "lines", "line_count_invalid", $"Belge 1 ile {MaximumLines} arasında kalem içermelidir."));
            return issues;
        }
        var ids = new HashSet<Guid>();
        foreach (var line in input.Lines)
        {
            if (line is null) { issues.Add(new(null, "lines", "line_required", "Belge kalemi boş olamaz.")); continue; }
            // The set flags the second and later uses of an Id. Unique Ids also keep the tie-break
            // in Allocate deterministic.
            if (line.Id == Guid.Empty || !ids.Add(line.Id)) Add(line, "id", "line_identity_invalid", "Her belge kaleminin ayrı ve geçerli bir kimliği olmalıdır.");
            if (string.IsNullOrWhiteSpace(line.Description) || line.Description.Length > 500) Add(line, "description", "description_required", "Kalem açıklaması 1–500 karakter olmalıdır.");
            if (line.OriginalUnit is null || line.OriginalUnit.Length > 100 || line.SupplierItemCode?.Length > 100 || line.Barcode?.Length > 100) Add(line, "originalUnit", "line_metadata_too_long", "Birim, tedarikçi kodu ve barkod en fazla 100 karakter olabilir.");
            if (!Enum.IsDefined(line.StockKind)) Add(line, "stockKind", "stock_kind_invalid", "Geçerli stok türünü seçiniz.");
            // Each quantity may be zero on its own as long as the sum is positive, so a line of
            // only free goods passes.
            if (line.Quantity < 0m || line.FreeQuantity < 0m || line.Quantity > MaximumQuantity || line.FreeQuantity > MaximumQuantity ||
                line.Quantity + line.FreeQuantity <= 0m || decimal.Round(line.Quantity, 6) != line.Quantity || decimal.Round(line.FreeQuantity, 6) != line.FreeQuantity)
                Add(line, "quantity", "quantity_invalid", "Kalemin toplam miktarı pozitif ve stok sınırları içinde olmalıdır.");
            if (line.UnitPrice < 0m || line.UnitPrice > MaximumAmount || decimal.Round(line.UnitPrice, 4) != line.UnitPrice)
                Add(line, "unitPrice", "unit_price_invalid", "Birim fiyatı negatif olamaz ve en fazla dört ondalık basamak içerebilir.");
            // The exceeds-line comparison runs only when quantity and price already lie in their
            // valid ranges.
            if (!IsMoney(line.DiscountAmount)) Add(line, "discountAmount", "discount_invalid", "Kalem iskontosu geçerli, negatif olmayan bir para tutarı olmalıdır.");
            else if (line.Quantity >= 0m && line.Quantity <= MaximumQuantity && line.UnitPrice >= 0m && line.UnitPrice <= MaximumAmount && line.DiscountAmount > line.Quantity * line.UnitPrice)
                Add(line, "discountAmount", "discount_exceeds_line", "İskonto kalem tutarını aşamaz.");
            if (line.TaxRate < 0m || line.TaxRate > 100m || decimal.Round(line.TaxRate, 4) != line.TaxRate) Add(line, "taxRate", "tax_rate_invalid", "Vergi oranı 0 ile 100 arasında olmalıdır.");
            if (line.BaseUnitsPerUnit <= 0m || line.BaseUnitsPerUnit > 1000000m || decimal.Round(line.BaseUnitsPerUnit, 6) != line.BaseUnitsPerUnit)
                Add(line, "baseUnitsPerUnit", "conversion_required", "Geçerli ambalaj/birim dönüşümünü giriniz.");
            // Stock lines need a source and a base unit and cannot be expense lines. Non-stock
            // lines must leave both fields unset.
            if (line.StockKind is not PurchaseStockKind.NonStock)
            {
                if ((line.StockSourceId is null || line.StockSourceId == Guid.Empty) || (line.BaseUnitId is null || line.BaseUnitId == Guid.Empty))
                    Add(line, "stockSourceId", "stock_source_required", "Kalemin stok kaynağını ve temel birimini seçiniz.");
                if (line.AllocateToStock) Add(line, "allocateToStock", "stock_line_cannot_be_expense", "Stok kalemi ayrıca dağıtılacak gider olarak işaretlenemez.");
            }
            else if (line.StockSourceId is not null || line.BaseUnitId is not null)
            {
                Add(line, "stockSourceId", "nonstock_source_invalid", "Stok dışı kalemde stok kaynağı seçilmez.");
            }
        }
        return issues;

        // Tags each issue with the Id of the line being checked.
        void Add(PurchaseDocumentLineInput line, string field, string code, string message) => issues.Add(new(line.Id, field, code, message));
    }
    /// <summary>
    /// Accepts exactly three uppercase ASCII letters.
    /// </summary>
    private static bool IsCurrency(string value) => value is not null && value.Length == 3 && value.All(c => c is >= 'A' and <= 'Z');
    /// <summary>
    /// Accepts values that are non-negative, no larger than MaximumAmount and have at most two
    /// decimals.
    /// </summary>
    private static bool IsMoney(decimal value) => value >= 0m && value <= MaximumAmount && Money(value) == value;
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The result has zero totals and no lines and carries only the issues.
    /// </summary>
    private static PurchaseDocumentCalculationResult Invalid(IReadOnlyList<PurchaseDocumentIssue> issues) => new(Array.Empty<PurchaseDocumentCalculatedLine>(), 0m, 0m, 0m, issues);
}
