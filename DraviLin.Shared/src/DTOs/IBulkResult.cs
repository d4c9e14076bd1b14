namespace DraviLin.Shared.DTOs;

/// <summary>
/// Common interface for all bulk operation result types.
/// </summary>
public interface IBulkResult
{
    /// <summary>
    /// Success and Errors are set independently, so a result can carry errors while Success is
    /// still true.
    /// </summary>
    bool Success { get; set; }
    string? Message { get; set; }
    List<string>? Errors { get; set; }
}
