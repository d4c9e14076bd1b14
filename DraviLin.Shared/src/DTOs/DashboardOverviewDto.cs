/*
 * Bundles sales, table and order summaries into one dashboard snapshot; the init-only setters fix
 * every value when the object is created.
 */
using DraviLin.Shared.DTOs.Tables.Responses;

namespace DraviLin.Shared.DTOs;

public sealed class DashboardOverviewDto
{
    /// <summary>
    /// The null! defaults only quiet nullable analysis, so whoever creates the object must set all
    /// three sections.
    /// </summary>
    public DashboardSalesSummaryDto Sales { get; init; } = null!;
    public DashboardTableSummaryDto Tables { get; init; } = null!;
    public DashboardOrderSummaryDto Orders { get; init; } = null!;
    /// <summary>
    /// Defaults to the UTC time of construction unless the initializer sets it.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.UtcNow;
}

public sealed class DashboardSalesSummaryDto
{
    public decimal TotalRevenue { get; init; }
    public int OrderCount { get; init; }
    public decimal AverageOrderValue { get; init; }
}

public sealed class DashboardTableSummaryDto
{
    public int ActiveTablesCount { get; init; }
    public int AvailableTablesCount { get; init; }
    public List<TableBoardTableDto> ActiveTables { get; init; } = new();
}

public sealed class DashboardOrderSummaryDto
{
    public int PendingOrdersCount { get; init; }
    public List<DashboardRecentOrderDto> RecentOrders { get; init; } = new();
}
