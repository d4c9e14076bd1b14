namespace DraviLin.Bridge.Services;

/// <summary>
/// Kapali nesne endpoint'leri tarafindan kullanilan protokol ustu red.
/// Envelope reason header'i icin bilinen kapali listedeki satirlardan biri secilir.
/// </summary>
internal sealed class LocalNodeHttpRequestRejectedException : Exception
{
    /// <summary>
    /// The constructor is private, so the status code and reason phrase are always set as a pair
    /// through the factories below. The exception message equals Error.
    /// </summary>
    private LocalNodeHttpRequestRejectedException(int statusCode, string reason, string error) : base(error)
    {
        StatusCode = statusCode;
        Reason = reason;
        Error = error;
    }

    internal int StatusCode { get; }

    internal string Reason { get; }

    internal string Error { get; }

    /// <summary>
    /// This maps to 400 with its standard reason phrase.
    /// </summary>
    internal static LocalNodeHttpRequestRejectedException BadRequest(string error) =>
        new(400, "Bad Request", error);

    /// <summary>
    /// This maps to 413 for oversized input.
    /// </summary>
    internal static LocalNodeHttpRequestRejectedException PayloadTooLarge(string error) =>
        new(413, "Payload Too Large", error);
}
