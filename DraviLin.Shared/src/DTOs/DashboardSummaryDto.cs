/*
 * Shapes today's dashboard figures: revenue and order counts with change percentages, average
 * basket value, new customers, a weekly revenue series, and the top products and categories.
 */
namespace DraviLin.Shared.DTOs;

public class DashboardSummaryDto
{
    public decimal TotalRevenueToday { get; set; }
    /// <summary>
    /// Change percentages are double, while money values are decimal.
    /// </summary>
    public double TotalRevenueChangePercentage { get; set; }

    public int TotalOrdersToday { get; set; }
    public double TotalOrdersChangePercentage { get; set; }

    public decimal AverageBasketValueToday { get; set; }
    public int NewCustomersToday { get; set; }

    public List<DailyRevenueDto> WeeklyRevenueTrend { get; set; } = new();

    public List<ProductSummaryDto> TopSellingProductsToday { get; set; } = new();
    public List<CategorySummaryDto> TopRevenueCategoriesToday { get; set; } = new();
}

public class DailyRevenueDto
{
    /// <summary>
    /// DayOrDate is a plain string label, not a DateTime, so this type implies no date parsing.
    /// </summary>
    public string? DayOrDate { get; set; }
    public decimal Revenue { get; set; }
}

public class ProductSummaryDto
{
    public string? ProductName { get; set; }
    public decimal QuantitySold { get; set; }
    public decimal TotalRevenue { get; set; }
}

public class CategorySummaryDto
{
    public string? CategoryName { get; set; }
    public decimal TotalRevenue { get; set; }
}
