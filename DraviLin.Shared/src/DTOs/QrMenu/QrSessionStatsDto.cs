/*
 * Carries QR session statistics: session counts per period, averages and two string-keyed count
 * maps.
 */
namespace DraviLin.Shared.DTOs.QrMenu;

public record QrSessionStatsDto
{
    public int ActiveSessions { get; set; }
    public int TodaySessions { get; set; }
    public int WeekSessions { get; set; }
    public int MonthSessions { get; set; }
    public int TotalSessions { get; set; }

    public double AvgSessionDuration { get; set; }
    public double AvgPageViews { get; set; }
    public double AvgProductViews { get; set; }
    public double ConversionRate { get; set; }

    /// <summary>
    /// Both maps start empty rather than null, so callers can enumerate them without null checks.
    /// </summary>
    public Dictionary<string, int> DeviceDistribution { get; set; } = new();
    public Dictionary<string, int> LanguageDistribution { get; set; } = new();
}
