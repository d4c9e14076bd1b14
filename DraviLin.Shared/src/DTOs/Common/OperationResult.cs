namespace DraviLin.Shared.DTOs.Common;

/// <summary>
/// Representing the result of an operation.
/// </summary>
public class OperationResult
{
    /// <summary>
    /// Success and Message are set independently; ErrorCode is optional even when Success is false.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
}

/// <summary>
/// Representing the result of an operation with data.
/// </summary>
/// <typeparam name="T">The type of the data.</typeparam>
public class OperationResult<T> : OperationResult
{
    /// <summary>
    /// Data may be null even on success, since T is nullable.
    /// </summary>
    public T? Data { get; set; }
}
