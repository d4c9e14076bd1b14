using System;

namespace DraviLin.Shared.DTOs;

/// <summary>
/// Holds the timing figures for one OperationType over the period from MeasurementPeriodStart to
/// MeasurementPeriodEnd. No field is computed here, so whoever fills the object must keep the
/// figures consistent with each other. For example, SuccessfulOperations plus FailedOperations
/// should equal TotalOperations, and ItemsPerSecond should be ItemsProcessed divided by the period
/// length in seconds, so 120 items over 60 seconds gives 2.0. With zero operations, the average,
/// minimum and maximum stay at 0, which the reader has to treat as "no data" and not as a real
/// timing of zero. A period of zero length cannot give a throughput, so the code that fills the
/// object should guard against it.
/// </summary>
public class PerformanceMetrics
{
    /// <summary>
    /// An empty string means no operation type was set.
    /// </summary>
    public string OperationType { get; set; } = string.Empty;
    
    /// <summary>
    /// Total number of operations performed
    /// </summary>
    public int TotalOperations { get; set; }
    
    /// <summary>
    /// Number of successful operations
    /// </summary>
    public int SuccessfulOperations { get; set; }
    
    /// <summary>
    /// Number of failed operations
    /// </summary>
    public int FailedOperations { get; set; }
    
    /// <summary>
    /// Average execution time in milliseconds
    /// </summary>
    public double AverageExecutionTimeMs { get; set; }
    
    /// <summary>
    /// Minimum execution time in milliseconds
    /// </summary>
    public double MinExecutionTimeMs { get; set; }
    
    /// <summary>
    /// Maximum execution time in milliseconds
    /// </summary>
    public double MaxExecutionTimeMs { get; set; }
    
    /// <summary>
    /// Number of items processed (for operations like printing, PDF generation, etc.)
    /// </summary>
    public int ItemsProcessed { get; set; }
    
    /// <summary>
    /// Number of items processed per second (throughput)
    /// </summary>
    public double ItemsPerSecond { get; set; }
    
    /// <summary>
    /// Start time of the measurement period
    /// </summary>
    public DateTime MeasurementPeriodStart { get; set; }
    
    /// <summary>
    /// End time of the measurement period
    /// </summary>
    public DateTime MeasurementPeriodEnd { get; set; }
}
