namespace DraviLin.Shared.DTOs;

/// <summary>
/// Request DTO for AI-powered report insights generation.
/// </summary>
public class ReportInsightsRequest
{
    /// <summary>
    /// Start date of the report period.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// End date of the report period.
    /// </summary>
    public DateTime EndDate { get; set; }

    /// <summary>
    /// Type of report being analyzed (e.g., "sales", "performance", "comprehensive").
    /// Default: "comprehensive".
    /// </summary>
    public string ReportType { get; set; } = "comprehensive";
}

/// <summary>
/// Response DTO for AI-powered report insights.
/// </summary>
public class ReportInsightsResponse
{
    /// <summary>
    /// List of AI-generated insights and recommendations.
    /// </summary>
    public List<InsightCard> Insights { get; set; } = new();

    /// <summary>
    /// Executive summary of the report analysis.
    /// </summary>
    public string Summary { get; set; } = "";

    /// <summary>
    /// Timestamp when insights were generated.
    /// </summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Total number of insights generated.
    /// </summary>
    public int TotalInsights { get; set; }
}
