namespace DraviLin.Shared.DTOs;

/// <summary>
/// Database figures of the performance metrics. Nothing in this program reads its fields, so none are held.
/// </summary>
public class DatabaseMetrics
{
}
