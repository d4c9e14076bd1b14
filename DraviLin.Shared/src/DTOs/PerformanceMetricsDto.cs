/*
 * Groups database, cache and system metrics into one snapshot object; each section is created by
 * its initializer, so a freshly constructed instance has no null section.
 */
namespace DraviLin.Shared.DTOs;

public class PerformanceMetricsDto
{
    public DatabaseMetrics Database { get; set; } = new();
    public CacheMetrics Cache { get; set; } = new();
    public SystemMetrics System { get; set; } = new();
}

public class CacheMetrics
{
    public int TotalKeys { get; set; }
    public double HitRatioPercent { get; set; }
    public long ApproximateMemoryKB { get; set; }
}

public class SystemMetrics
{
    public DateTime Timestamp { get; set; }
    public string Environment { get; set; } = string.Empty;
}
