namespace DraviLin.Bridge.Services;

/// <summary>
/// Reason phrases that go with <see cref="StatusCodes"/> on the status line.
/// </summary>
internal static class HttpReasons
{
    internal const string Ok = "OK";
    internal const string BadRequest = "Bad Request";
    internal const string NotFound = "Not Found";
    internal const string RequestEntityTooLarge = "Payload Too Large";
    internal const string UnsupportedContentType = "Unsupported Media Type";
}
