using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Günlük satış raporu DTO (PosModels.cs'deki DailySalesReport'tan farklı, daha detaylı)
/// </summary>
public class DailySalesReportDto
{
    /// <summary>
    /// Carries a time component; consumers that group or compare by day have to use Date.Date.
    /// </summary>
    public DateTime Date { get; set; }
    public decimal TotalSales { get; set; }
    public decimal TotalDiscount { get; set; }
    public int OrderCount { get; set; }
    public decimal AverageOrderValue { get; set; }
    
    // Ödeme yöntemleri — kural: Cash + Card + Other = GROSS TotalSales (refund'lar
    // VAR olan orijinal kayda dokunmadan ayrı gösterilir).
    public decimal CashPaymentTotal { get; set; }
    /// <summary>
    /// Cash satışların "kasaya HİÇ sayılmamış" portion'ı
    /// (Order.DrawAmount == 0). Cash hareketlerden (DrawService) DrawAmount yazıldıkça
    /// kademeli düşer: döndürülmüş orderler artık bu bucket'tan çıkar.
    /// </summary>
    public decimal UndrawnCashPaymentTotal { get; set; }
    /// <summary>
    /// Card, Cash and Other together are meant to equal gross TotalSales. Refunds, reversals and
    /// customer-account collections are reported in their own buckets and are not part of this sum.
    /// </summary>
    public decimal CardPaymentTotal { get; set; }
    public decimal OtherPaymentTotal { get; set; }
    /// <summary>
    /// Keyed by payment type name. Refund details stored under the "İade" name can appear here
    /// alongside the real payment types.
    /// </summary>
    public Dictionary<string, decimal> PaymentTypes { get; set; } = new();

    // Refund toplamı. Refund kayıtları PaymentDetails'te
    // PaymentTypeName == "İade" ile yaşar; raporda ButtonType bazlı dökümü için.
    // TotalSales bu refund'lardan ETKİLENMEZ — TotalSales = orijinal sales half.
    public decimal RefundTotal { get; set; }
    /// <summary>
    /// Counts refund records, not orders, so it can differ from the number of orders that were
    /// refunded.
    /// </summary>
    public int RefundCount { get; set; }

    // Payment-reversal cash-flow cancellations. Stored as
    // negative details, so they naturally reduce CashPaymentTotal while staying
    // outside Cash+Card+Other=GROSS. Keep them visible separately for cash
    // reports/review; do not subtract them from TotalSales.
    public decimal ReversalTotal { get; set; }
    /// <summary>
    /// ReversalTotal holds the sum of negative details, so it is zero or below. ReversalCount
    /// counts those details.
    /// </summary>
    public int ReversalCount { get; set; }

    // Beyaz Masa'da müşteriye ödetilmiş tahsilatlar (staff collection Kasaya Ver
    // flow'una sokulmaz). PosOrder.Account + paid/closed non-cancelled order
    // toplamı; self-consistency için Card/Other'dan ayrı kova. Fiyattan düşmez.
    public decimal CustomerAccountPaymentTotal { get; set; }
    /// <summary>
    /// Counts only orders whose payments went to the customer account. The amount itself sits in
    /// CustomerAccountPaymentTotal, not in Card or Other.
    /// </summary>
    public int CustomerAccountPaymentOrderCount { get; set; }

    /// <summary>
    /// Stored complimentary/free OrderDetail lines in the report scope. These
    /// remain counted inside SalesTotal/ProductSales/stock assumptions; this is
    /// audit intelligence, not a revenue correction.
    /// </summary>
    public int ComplimentaryLineCount { get; set; }

    /// <summary>
    /// Personnel-meal list value sold at price 0 (sum of Quantity * UnitPrice
    /// over complimentary lines). Display/audit only — TotalSales already
    /// includes these lines unchanged; do NOT subtract this from revenue.
    /// </summary>
    public decimal ComplimentaryListValue { get; set; }

    /// <summary>
    /// Guest-derived metric — mutfak-müdürü / "davetli" informational value.
    /// MANUAL / multi-person-table basis. Value/value/GNS/cost/passive/EOD/
    /// drawer views must NEVER read this member; it exists only so the shared
    /// DailySalesReportDto keeps one shape for every consumer (the web
    /// dashboard/report deserialize it). Always <c>0</c> — no human/customer
    /// guest data exists. Do NOT sum into any currency field; neither guest
    /// field is itself monetary value.
    /// <remarks>Kanon: INVARIANT — Guest-derived DTO members are reserved/info-only.
    /// Value/value_ex_vat/GNS/cost/passive/EOD/settlement views must NEVER read them;
    /// the shared DTO keeps the shape so web consumers deserialize. Always <c>0</c>
    /// (no confirmed human guest data). Do NOT sum into any currency field.</remarks>
    /// </summary>
    public int GuestCount { get; set; }

    /// <summary>Guest-derived metric — always <c>0</c>; see <see cref="GuestCount"/>.</summary>
    /// <remarks>Kanon: INVARIANT — reserved/info-only; never feeds Value/GNS/cost/passive/EOD.</remarks>
    public int GuestCountedOrderCount { get; set; }

    /// <summary>Guest-derived metric — always <c>0</c>; see <see cref="GuestCount"/>.</summary>
    /// <remarks>Kanon: INVARIANT — reserved/info-only; never feeds Value/GNS/cost/passive/EOD.</remarks>
    public decimal AveragePerGuest { get; set; }

    // Detaylı raporlar
    public List<HourlySalesReport> HourlySales { get; set; } = new();
    /// <summary>
    /// Category and product rows cover the same scope as TotalSales. Complimentary lines stay
    /// included.
    /// </summary>
    public List<CategorySalesReport> CategorySales { get; set; } = new();
    public List<ProductSalesReport> TopProducts { get; set; } = new();
    /// <summary>
    /// Uses the shared MvUserSalesSummary model from DraviLin.Shared.Models rather than a DTO in
    /// this namespace.
    /// </summary>
    public List<MvUserSalesSummary> StaffPerformance { get; set; } = new();
    /// VAT-rate breakdown: one row per distinct TaxRate across
    /// stored PosOrderDetail lines in scope, ascending by Rate. Pin-independent:
    /// driven by per-line TaxRate, independent of CurrentTaxRate setting.
    public List<VatBreakdownRow> VatBreakdown { get; set; } = new();
}

/// Per-rate VAT bucket. Invariant: Σ TaxBase = TotalSales − TaxAmountTotal
/// (KKEG-gated reports — only KKEG-accepted stored tax rates are eligible).
public class VatBreakdownRow
{
    /// <summary>
    /// Rows are built from each line's own stored rate. The same rate on different lines merges
    /// into one row, and a rate change later does not move past rows.
    /// </summary>
    public decimal Rate { get; set; }      // 0, 1, 10, 20 — whatever PosOrderDetail.TaxRate carries
    /// <summary>
    /// Example: 2 × 50 at rate 10 gives TaxBase 100.
    /// </summary>
    public decimal TaxBase { get; set; }   // sum of Quantity * UnitPrice over matching lines
    /// <summary>
    /// Same example: 100 × 10 / 100 gives TaxAmount 10. The rate is a percent value, not a
    /// fraction.
    /// </summary>
    public decimal TaxAmount { get; set; } // sum of Quantity * UnitPrice * TaxRate/100
}

/// <summary>
/// Aggregate report for stored complimentary/free order lines. This is a
/// read-only report and does not change sales totals, stock deductions,
/// engineering margins, or payment records.
/// </summary>
public class ComplimentaryReportDto
{
    /// <summary>
    /// Counts stored lines. TotalQuantity sums their quantities, so 3 lines of quantity 2 give 3
    /// and 6.
    /// </summary>
    public int TotalLineCount { get; set; }
    public decimal TotalQuantity { get; set; }
    public decimal TotalListValue { get; set; }
    /// <summary>
    /// These rows break down the same lines as the totals above, so the per-row LineCount and
    /// ListValue add up to the totals.
    /// </summary>
    public List<ComplimentaryReportUserRow> ByUser { get; set; } = new();
    public List<ComplimentaryReportProductRow> ByProduct { get; set; } = new();
}

public class ComplimentaryReportUserRow
{
    /// <summary>
    /// Null groups lines that carry no user. Those lines still count toward the totals.
    /// </summary>
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public int LineCount { get; set; }
    public decimal Quantity { get; set; }
    public decimal ListValue { get; set; }
}

public class ComplimentaryReportProductRow
{
    /// <summary>
    /// Null groups lines that carry no product.
    /// </summary>
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public int LineCount { get; set; }
    public decimal Quantity { get; set; }
    public decimal ListValue { get; set; }
}

/// <summary>
/// Aylık satış raporu DTO
/// </summary>
public class MonthlySalesReportDto
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    public decimal TotalSales { get; set; }
    public int OrderCount { get; set; }
    public decimal AverageOrderValue { get; set; }
    /// <summary>
    /// Relative to the previous month. When the previous month has no sales, the value depends on
    /// how the producer handles division by zero.
    /// </summary>
    public decimal Growth { get; set; } // Önceki aya göre büyüme oranı
    public List<DailySalesReport> DailySales { get; set; } = new();
    public List<CategorySalesReport> CategorySales { get; set; } = new();
    public List<ProductSalesReport> TopProducts { get; set; } = new();
    public Dictionary<string, decimal> PaymentMethodDistribution { get; set; } = new();
}

/// <summary>
/// Ürün satış raporu DTO
/// </summary>
public class ProductSalesReportDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<ProductSalesReport> Products { get; set; } = new();
    public List<CategorySalesReport> Categories { get; set; } = new();
    /// <summary>
    /// DateTime keys compare by ticks, so two times on the same calendar day become two separate
    /// entries unless the producer truncates them to the date.
    /// </summary>
    public Dictionary<DateTime, int> DailySalesQuantity { get; set; } = new(); // Tarih -> Satış adedi
    public int TotalProducts { get; set; }
    public decimal TotalQuantitySold { get; set; }
    public decimal TotalSales { get; set; }
    /// <summary>
    /// Read-only alias. Serializers can write it out, but it is never read back, so only
    /// TotalQuantitySold carries the value into the object.
    /// </summary>
    public decimal TotalQuantity => TotalQuantitySold; // Backward compatibility
    public List<ProductSalesReport> TopSellingProducts { get; set; } = new();
    public List<ProductSalesReport> LowestSellingProducts { get; set; } = new();
}

/// <summary>
/// Kategori satış raporu DTO
/// </summary>
public class CategorySalesReportDto
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<CategorySalesReport> Categories { get; set; } = new();
    /// <summary>
    /// Keyed by DateTime despite the name. Values are decimal sales amounts.
    /// </summary>
    public Dictionary<DateTime, decimal> DailySalesByCategoryId { get; set; } = new();
    public int TotalCategories { get; set; }
    public decimal TotalSales { get; set; }
}

/// <summary>
/// Rapor dışa aktarma DTO
/// </summary>
public class ReportExportDto
{
    public string? ReportType { get; set; }
    /// <summary>
    /// Set to the UTC time when the object is constructed. A deserialized payload overwrites it
    /// with the sender's value.
    /// </summary>
    public DateTime GeneratedDate { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Plain string with no validation here, so the casing of the format name must match whatever
    /// the producer checks.
    /// </summary>
    public string? Format { get; set; } // PDF, Excel, CSV
    public string? FileName { get; set; }
    /// <summary>
    /// Null until a file has been produced.
    /// </summary>
    public byte[]? FileContent { get; set; }
    public string? ContentType { get; set; }
}

/// <summary>
/// Rapor doğrulama sonucu DTO
/// </summary>
public class ReportVerificationResultDto
{
    public string? ReportType { get; set; }
    public DateTime TestDate { get; set; }
    public bool IsValid { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// Keyed by the name of the checked figure. Each entry records its own match result next to the
    /// overall IsValid.
    /// </summary>
    public Dictionary<string, VerificationDetail> Details { get; set; } = new();

    public class VerificationDetail
    {
        /// <summary>
        /// Typed as object, so after JSON deserialization the runtime type depends on the
        /// serializer and is not the original type.
        /// </summary>
        public object? Expected { get; set; }
        public object? Actual { get; set; }
        public bool Matches { get; set; }
        public string? Message { get; set; }
    }
}

/// <summary>
/// Aylık satış raporu öğesi DTO
/// </summary>
public class MonthlySalesReportItem
{
    public int Month { get; set; }
    public string MonthName { get; set; } = string.Empty;
    public decimal TotalSales { get; set; }
    public int OrderCount { get; set; }
}

/// <summary>
/// Rapor isteği için temel DTO
/// </summary>
public class ReportRequestBase
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string ReportType { get; set; } = string.Empty;
    /// <summary>
    /// Used when the request leaves the format unset. The value is case-sensitive wherever it is
    /// compared as an ordinal string.
    /// </summary>
    public string Format { get; set; } = "Pdf";
}

/// <summary>
/// Rapor oluşturma sonucu
/// </summary>
public class ReportGenerationResult
{
    public bool Success { get; set; }
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, never null, so callers can read Length without a null check even
    /// when Success is false.
    /// </summary>
    public byte[] FileContent { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = string.Empty;
}

/// <summary>
/// End of day rapor DTO'su
/// </summary>
public class EndOfDayReportRequest : ReportRequestBase
{
    /// <summary>
    /// Null requests the report without a per-user filter.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Cash Register rapor verisi DTO'su
/// </summary>
public class CashRegisterReportData
{
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Z Report rapor verisi DTO'su
/// </summary>
public class ZReportData
{
    public string ReportId { get; set; } = string.Empty;
    public decimal TotalSales { get; set; }
    public decimal TotalCash { get; set; }
    public decimal TotalCreditCard { get; set; }
    public decimal TotalOther { get; set; }
    public int TotalOrders { get; set; }
    public DateTime ReportDateTime { get; set; }
}

/// <summary>
/// Test sonucu DTO'su
/// </summary>
public class TestResultDto
{
    public string TestName { get; set; } = string.Empty;
    public bool Passed { get; set; }
    public string Expected { get; set; } = string.Empty;
    public string Actual { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// Payment Type Summary DTO
/// </summary>
public class PaymentTypeSummaryDto
{
    public string PaymentTypeName { get; set; } = string.Empty;
    public int TransactionCount { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// The shown code does not link CommissionAmount and NetAmount to TotalAmount. The producer
    /// fills all three.
    /// </summary>
    public decimal CommissionRate { get; set; }
    public decimal CommissionAmount { get; set; }
    public decimal NetAmount { get; set; }
}

/// <summary>
/// Stock Movements Summary DTO
/// </summary>
public class StockMovementsSummaryDto
{
    public int BusinessId { get; set; }
    public DateTime MovementDate { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public string MovementType { get; set; } = string.Empty;
    public string UnitSymbol { get; set; } = string.Empty;
    public int MovementCount { get; set; }
    public decimal TotalIncoming { get; set; }
    public decimal TotalOutgoing { get; set; }
    public decimal TotalQuantity { get; set; }
    public decimal TotalCost { get; set; }
    /// <summary>
    /// Null when the cost cannot be averaged, for example when the group has no costed movements.
    /// </summary>
    public decimal? AvgUnitCost { get; set; }
    public DateTime FirstMovement { get; set; }
    public DateTime LastMovement { get; set; }
}

/// <summary>
/// Ingredient Stock Summary DTO
/// </summary>
public class IngredientStockSummaryDto
{
    public int BusinessId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? UnitName { get; set; }
    public string? UnitSymbol { get; set; }
    public decimal CostPerUnit { get; set; }
    public decimal StockQuantity { get; set; }
    public decimal MinStockAlert { get; set; }
    public string StockStatus { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool StockTrackingEnabled { get; set; }
    public int? DefaultSupplierId { get; set; }
    public string? DefaultSupplierName { get; set; }
    public decimal StockValue { get; set; }
    /// <summary>
    /// The 30d members cover a trailing 30-day window counted by the producer, not the calendar
    /// month.
    /// </summary>
    public int MovementCount30d { get; set; }
    public decimal TotalIncoming30d { get; set; }
    public decimal TotalOutgoing30d { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Recipe Cost Analysis DTO
/// </summary>
public class MvRecipeCostAnalysisDto
{
    public int BusinessId { get; set; }
    public int RecipeId { get; set; }
    public string RecipeName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ProductId { get; set; }
    public string? ProductName { get; set; }
    public decimal? ProductPrice { get; set; }
    public string? CategoryName { get; set; }
    /// <summary>
    /// Int serving size. CostPerServing is filled separately by the producer, not derived here.
    /// </summary>
    public int ServingSize { get; set; }
    public int? PrepTimeMinutes { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public string? Version { get; set; }
    public decimal TotalCost { get; set; }
    public decimal CostPerServing { get; set; }
    public decimal SalePrice { get; set; }
    public decimal GrossProfit { get; set; }
    public decimal ProfitMarginPercent { get; set; }
    public string ProfitCategory { get; set; } = string.Empty;
    public decimal CostMultiplier { get; set; }
    public int IngredientCount { get; set; }
    public decimal TotalIngredientCost { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Supplier Purchase Summary DTO
/// </summary>
public class SupplierPurchaseSummaryDto
{
    public int BusinessId { get; set; }
    public int SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public bool IsActive { get; set; }
    public int TotalPurchaseCount { get; set; }
    public decimal TotalPurchaseAmount { get; set; }
    public decimal TotalQuantityPurchased { get; set; }
    public int UniqueIngredientCount { get; set; }
    public decimal AvgPurchaseAmount { get; set; }
    public DateTime? FirstPurchaseDate { get; set; }
    public DateTime? LastPurchaseDate { get; set; }
    /// <summary>
    /// The 30d and 90d figures are rolling windows. CurrentMonth figures cover the calendar month,
    /// so the two kinds can differ on the same day.
    /// </summary>
    public int PurchaseCount30d { get; set; }
    public decimal PurchaseAmount30d { get; set; }
    public int PurchaseCount90d { get; set; }
    public decimal PurchaseAmount90d { get; set; }
    public decimal CurrentMonthAmount { get; set; }
    public int CurrentMonthCount { get; set; }
    public string PerformanceCategory { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Summary Statistics for Report Summary Dashboard DTO
/// </summary>
public class ReportSummaryStatsDto
{
    public int TotalCount { get; set; }
    public decimal TotalValue { get; set; }
    public Dictionary<string, int> CountByCategory { get; set; } = new();
    public Dictionary<string, decimal> ValueByCategory { get; set; } = new();
}
