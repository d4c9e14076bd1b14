/*
 * Records for one page of historical sale rows with their costs, plus two summaries (Current and
 * Previous) of row counts and optional gross profit.
 */
namespace DraviLin.Shared.Purchasing;

public sealed record HistoricalSaleCostSummary(
    int TotalCount,
    int CostedCount,
    int MissingCount,
    decimal? GrossProfit);

public sealed record HistoricalSaleCostPage(
    DateTimeOffset AsOf,
    string Currency,
    DateOnly From,
    DateOnly To,
    int Page,
    int PageSize,
    HistoricalSaleCostSummary Current,
    HistoricalSaleCostSummary Previous,
    decimal? ProfitDifference,
    IReadOnlyList<HistoricalSaleCostRow> Rows);
