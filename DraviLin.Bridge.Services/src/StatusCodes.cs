namespace DraviLin.Bridge.Services;

/// <summary>
/// HTTP status codes written by the local-node host.
/// </summary>
internal static class StatusCodes
{
    internal const int Ok = 200;
    internal const int Status200OK = Ok;
    internal const int BadRequest = 400;
    internal const int NotFound = 404;
    internal const int RequestEntityTooLarge = 413;
    internal const int UnsupportedContentType = 415;
}
