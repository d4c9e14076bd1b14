namespace DraviLin.Shared.Exceptions;

/// <summary>
/// Base class for all domain-specific exceptions.
/// Used for canonical error handling across the application.
/// </summary>
public abstract class DomainException : Exception
{
    /// <summary>
    /// Error code for programmatic error handling (e.g., "TABLE_OCCUPIED", "INVALID_ORDER_STATUS")
    /// </summary>
    public string ErrorCode { get; }

    /// <summary>
    /// HTTP status code to use for this error (400, 404, 409, etc.)
    /// </summary>
    public int HttpStatusCode { get; }

    /// <summary>
    /// Additional context/metadata about the error
    /// </summary>
    public Dictionary<string, object> Context { get; }

    /// <summary>
    /// Context starts empty and is filled by subclasses through WithContext after the base
    /// constructor has run.
    /// </summary>
    protected DomainException(
        string message,
        string errorCode,
        int httpStatusCode,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
        HttpStatusCode = httpStatusCode;
        Context = new Dictionary<string, object>();
    }

    /// <summary>
    /// Add context data to the exception
    /// </summary>
    public DomainException WithContext(string key, object value)
    {
        // Indexer assignment, so a repeated key overwrites the earlier value instead of throwing.
        Context[key] = value;
        // Returns this so calls can be chained.
        return this;
    }
}
