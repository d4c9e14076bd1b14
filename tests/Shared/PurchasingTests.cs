/*
 * Tests the purchasing pipeline from line calculation to stock posting. Preview checks a document
 * against the catalog and yields stock effects plus a review hash; Balances is built from that
 * preview. The posting calculator then turns a receive request into stock and cost deltas, and is
 * refused when the request's review hash differs. The identity helpers give repeatable keys and
 * ids for documents, postings and payloads, and SupplierCardRules folds supplier names into keys
 * and derives card ids from them.
 */
using DraviLin.Shared.Purchasing;

namespace DraviLin.Tests.Shared;

public sealed class PurchaseDocumentPostingTests
{
    private const int BusinessId = 7;
    private static readonly Guid SourceId = Guid.Parse("11111111-1111-4111-8111-111111111111");
    private static readonly Guid UnitId = Guid.Parse("22222222-2222-4222-8222-222222222222");
    private static readonly Guid LineId = Guid.Parse("33333333-3333-4333-8333-333333333333");
    private static readonly Guid DocumentId = Guid.Parse("44444444-4444-4444-8444-444444444444");

    /// <summary>
    /// A single ingredient source showing 10 kg on hand; no documents are on file until a test adds
    /// one with a `with` copy.
    /// </summary>
    private static readonly PurchaseDocumentCatalog Catalog = new(
        BusinessId, "TRY", [],
        [new PurchaseDocumentStockSource(PurchaseStockKind.Ingredient, SourceId, "Un", UnitId, "kg", 10m, 5m, true, true)],
        []);

    // Four packs of 2.5 kg at 12.00 plus 20% tax: 10 kg in, costing 48.00 before tax.
    private static PurchaseDocumentPreviewRequest Document() => new(
        DocumentId, 0, Guid.Empty, "Invoice", "A-1", null, new DateOnly(2024, 5, 1),
        new PurchaseDocumentCalculationInput("TRY", "TRY", 1m, 0m, false,
        [
            new PurchaseDocumentLineInput(LineId, "Un 2.5 kg", PurchaseStockKind.Ingredient, SourceId, UnitId,
                4m, 0m, 2.5m, 12m, 0m, 20m, false, OriginalUnit: "paket"),
        ]),
        SupplierName: "Değirmen");

    /// <summary>
    /// Runs preview, balances and posting in that order on a fresh document, passing the preview's
    /// own review hash unless the caller supplies one; receivedKg is the amount received against
    /// the single line.
    /// </summary>
    private static (PurchaseDocumentPreview Preview, PurchaseDocumentPostingCalculation Posting) Post(decimal receivedKg, string? reviewSha = null)
    {
        var document = Document();
        var preview = PurchaseDocumentCatalogCalculator.Preview(Catalog, document);
        var balances = PurchaseDocumentCatalogCalculator.Balances(Catalog, preview);
        var request = new PurchaseDocumentPostRequest(document, reviewSha ?? preview.ReviewSha256,
            new DateTimeOffset(2024, 5, 1, 9, 0, 0, TimeSpan.Zero), [new PurchaseDocumentReceiveLine(LineId, receivedKg)]);
        return (preview, PurchaseDocumentPostingCalculator.Calculate(BusinessId, request, preview, balances));
    }

    [Fact]
    public void FullReceiptPostsStockAndCostFromTheReviewedPreview()
    {
        var (preview, posting) = Post(10m);

        Assert.True(preview.IsValid);
        var stock = Assert.Single(preview.StockEffects);
        // Stock goes from 10 to 20 kg, and the new unit cost is 48.00 / 10 kg = 4.80.
        Assert.Equal((10m, 10m, 20m, 4.8m), (stock.CurrentStock, stock.IncomingQuantity, stock.ResultingStock, stock.NewUnitCost));
        Assert.True(posting.IsValid);
        Assert.Equal("Posted", posting.Status);
        // The posting id comes from business, document and version 0, and the line id from the
        // posting id and document line id, so posting the same document again gives the same
        // effects hash.
        Assert.Equal(PurchaseDocumentIdentity.GetPostingId(BusinessId, DocumentId, 0), posting.PostingId);
        var line = Assert.Single(posting.Lines);
        Assert.Equal((10m, 48m, 10m, 20m), (line.QuantityDelta, line.CostDelta, line.StockBefore, line.StockAfter));
        Assert.Equal(PurchaseDocumentPostingCalculator.GetLineId(posting.PostingId, LineId), line.Id);
        Assert.Equal(Post(10m).Posting.EffectsSha256, posting.EffectsSha256);
    }

    [Fact]
    public void PartialReceiptProratesCostAndStaysPartiallyPosted()
    {
        // Receiving 4 of 10 kg posts 48.00 × 4 / 10 = 19.20 of cost and takes stock from 10 to 14,
        // leaving the document only partly posted.
        var (_, posting) = Post(4m);

        Assert.Equal("PartiallyPosted", posting.Status);
        var line = Assert.Single(posting.Lines);
        Assert.Equal((4m, 19.20m, 14m), (line.QuantityDelta, line.CostDelta, line.StockAfter));
    }

    [Fact]
    public void PostingRefusesAChangedReviewAndAnOverReceipt()
    {
        // A review hash other than the preview's is refused, and receiving 11 kg against 10
        // exceeds what remains.
        var changed = Post(10m, new string('0', 64)).Posting;
        Assert.False(changed.IsValid);
        Assert.Equal("review_changed", Assert.Single(changed.Issues).Code);

        var over = Post(11m).Posting;
        Assert.Equal("quantity_exceeds_remaining", Assert.Single(over.Issues).Code);
    }

    [Fact]
    public void PreviewRefusesAnUnknownSourceAndADuplicateDocument()
    {
        // Pointing the line at a source id the catalog does not hold is the only issue raised.
        var unknown = Document() with
        {
            Calculation = Document().Calculation with
            {
                Lines = [Document().Calculation.Lines[0] with { StockSourceId = Guid.NewGuid() }],
            },
        };
        Assert.Equal("stock_source_not_found",
            Assert.Single(PurchaseDocumentCatalogCalculator.Preview(Catalog, unknown).Issues).Code);

        // The stored key uses a lowercase, space-padded number and supplier name with no supplier
        // id, yet it matches the new document's A-1 and supplier name. The preview therefore
        // reports a duplicate and returns the stored document's id.
        var key = PurchaseDocumentIdentity.GetDocumentKey(BusinessId, Guid.Empty, "Invoice", " a-1", 2024, null, " değirmen");
        var stored = new PurchaseDocumentState(Guid.NewGuid(), 1, "Posted", key!, "Değirmen", Document(), []);
        var preview = PurchaseDocumentCatalogCalculator.Preview(Catalog with { Documents = [stored] }, Document());
        Assert.Equal("document_already_exists", Assert.Single(preview.Issues).Code);
        Assert.Equal(stored.Id, preview.ExistingDocumentId);
    }
}

public sealed class PurchaseDocumentCalculatorTests
{
    /// <summary>
    /// NonStock lines get no source or unit id; stock lines get fresh ones on every call.
    /// </summary>
    private static PurchaseDocumentLineInput Line(Guid id, decimal quantity, decimal price, PurchaseStockKind kind = PurchaseStockKind.Ingredient,
        decimal discount = 0m, decimal tax = 0m, bool inclusive = false, bool expense = false) =>
        new(id, "Kalem", kind, kind == PurchaseStockKind.NonStock ? null : Guid.NewGuid(),
            kind == PurchaseStockKind.NonStock ? null : Guid.NewGuid(), quantity, 0m, 1m, price, discount, tax, inclusive, expense);

    private static PurchaseDocumentCalculationResult Calculate(params PurchaseDocumentLineInput[] lines) =>
        PurchaseDocumentCalculator.Calculate(new PurchaseDocumentCalculationInput("TRY", "TRY", 1m, 0m, false, lines));

    [Fact]
    public void InclusiveTaxIsTakenOutAfterTheLineDiscount()
    {
        // Three at 10.00 less a 2.00 discount is 28.00 gross; with 20% included, net is 28.00 /
        // 1.2 = 23.333, rounded to 23.33, and tax is the 4.67 left over.
        var result = Calculate(Line(Guid.NewGuid(), 3m, 10m, discount: 2m, tax: 20m, inclusive: true));

        var line = Assert.Single(result.Lines);
        Assert.Equal((23.33m, 4.67m, 28.00m), (line.NetAmount, line.TaxAmount, line.GrossAmount));
        Assert.Equal((23.33m, 4.67m, 28.00m), (result.NetTotal, result.TaxTotal, result.GrossTotal));
    }

    [Fact]
    public void ExpenseIsSpreadOverStockLinesWithTheLeftoverCentToTheLowestId()
    {
        // The ids are listed out of order, so the lowest one sits at index 1.
        var ids = new[] { Guid.Parse("00000000-0000-4000-8000-000000000003"), Guid.Parse("00000000-0000-4000-8000-000000000001"),
            Guid.Parse("00000000-0000-4000-8000-000000000002") };
        // 0.10 of expense over three stock lines costing 1.00 each is 0.0333 apiece. Each line
        // gets 0.03, and the leftover 0.01 goes to the lowest id, giving it 0.04 and a base cost
        // of 1.04. The expense line itself gets nothing and has no unit cost.
        var result = Calculate(Line(ids[0], 1m, 1m), Line(ids[1], 1m, 1m), Line(ids[2], 1m, 1m),
            Line(Guid.NewGuid(), 1m, 0.10m, PurchaseStockKind.NonStock, expense: true));

        Assert.True(result.IsValid);
        Assert.Equal(new[] { 0.03m, 0.04m, 0.03m, 0m }, result.Lines.Select(line => line.AllocatedExpense).ToArray());
        Assert.Equal(1.04m, result.Lines[1].BaseCurrencyCost);
        Assert.Null(result.Lines[3].BaseUnitCost);
    }

    [Fact]
    public void InvalidInputComesBackAsIssuesWithoutLines()
    {
        // An expense with no stock line to carry it is refused.
        var expenseOnly = Calculate(Line(Guid.NewGuid(), 1m, 5m, PurchaseStockKind.NonStock, expense: true));
        Assert.Equal("expense_allocation_requires_cost", Assert.Single(expenseOnly.Issues).Code);

        var id = Guid.NewGuid();
        // A zero quantity, a repeated line id and a 6.00 discount on a 5.00 line each raise an
        // issue, reported in that order, and no lines come back.
        var bad = Calculate(Line(id, 0m, 5m), Line(id, 1m, 5m, discount: 6m));
        Assert.False(bad.IsValid);
        Assert.Empty(bad.Lines);
        Assert.Equal(new[] { "quantity_invalid", "line_identity_invalid", "discount_exceeds_line" }, bad.Issues.Select(issue => issue.Code).ToArray());
    }
}

public sealed class PurchaseDocumentIdentityTests
{
    private static readonly Guid Supplier = Guid.Parse("55555555-5555-4555-8555-555555555555");

    [Fact]
    public void DocumentKeyNormalizesTheNumberAndSeparatesYearsAndSuppliers()
    {
        // Surrounding spaces and letter case in the number leave the key unchanged, but the year
        // and the choice of supplier id over supplier name change it. A blank number gives no key,
        // and the Receipt type is refused.
        var key = PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Invoice", " inv-7 ", 2024, null);

        Assert.Equal(key, PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Invoice", "INV-7", 2024, null));
        Assert.NotEqual(key, PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Invoice", "INV-7", 2025, null));
        Assert.NotEqual(key, PurchaseDocumentIdentity.GetDocumentKey(7, Guid.Empty, "Invoice", "INV-7", 2024, null, "Tedarik"));
        Assert.Null(PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Invoice", "  ", 2024, null));
        Assert.Throws<ArgumentException>(() => PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Receipt", "INV-7", 2024, null));
    }

    [Fact]
    public void ElectronicIdAloneKeysTheDocument()
    {
        // With an electronic id, the supplier, type, number, year and name no longer affect the
        // key.
        var electronic = Guid.NewGuid();

        Assert.Equal(
            PurchaseDocumentIdentity.GetDocumentKey(7, Supplier, "Invoice", "INV-7", 2024, electronic),
            PurchaseDocumentIdentity.GetDocumentKey(7, Guid.Empty, "DeliveryNote", null, 2023, electronic, "Başka"));
    }

    [Fact]
    public void PostingIdAndPayloadHashAreStable()
    {
        // Posting ids repeat for the same inputs and change with the version, and long.MaxValue as
        // the version is refused. The payload hash ignores the order of properties.
        var document = Guid.NewGuid();

        Assert.Equal(PurchaseDocumentIdentity.GetPostingId(7, document, 3), PurchaseDocumentIdentity.GetPostingId(7, document, 3));
        Assert.NotEqual(PurchaseDocumentIdentity.GetPostingId(7, document, 3), PurchaseDocumentIdentity.GetPostingId(7, document, 4));
        Assert.Throws<ArgumentException>(() => PurchaseDocumentIdentity.GetPostingId(7, document, long.MaxValue));
        Assert.Equal(PurchaseDocumentIdentity.GetPayloadHash(new { A = 1, B = "ç" }), PurchaseDocumentIdentity.GetPayloadHash(new { B = "ç", A = 1 }));
    }
}

public sealed class SupplierCardRulesTests
{
    [Fact]
    public void NameKeyFoldsCaseMarksAndPunctuation()
    {
        // Turkish letters fold to plain letters, case is lowered, punctuation is dropped and runs
        // of spaces collapse. A hyphen separates like a space, and a name with nothing left gives
        // null.
        Assert.Equal("cicek gida ltd sti", SupplierCardRules.NameKey("  ÇİÇEK  Gıda Ltd. Şti. "));
        Assert.Equal(SupplierCardRules.NameKey("Çiçek Gıda"), SupplierCardRules.NameKey("cicek-gida"));
        Assert.Null(SupplierCardRules.NameKey("!!! "));
    }

    [Fact]
    public void AutomaticCardIdDependsOnBusinessAndNameKey()
    {
        // The id repeats for the same business and key and changes with the business; a blank key
        // is refused.
        var id = SupplierCardRules.AutomaticCardSyncId(7, "cicek gida");

        Assert.Equal(id, SupplierCardRules.AutomaticCardSyncId(7, "cicek gida"));
        Assert.NotEqual(id, SupplierCardRules.AutomaticCardSyncId(8, "cicek gida"));
        Assert.Throws<ArgumentException>(() => SupplierCardRules.AutomaticCardSyncId(7, " "));
    }
}
