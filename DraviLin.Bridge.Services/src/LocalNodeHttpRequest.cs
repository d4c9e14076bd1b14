using System.Net;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Header ve request-target'tan ayristirilmis, bridge'e ozel loopback HTTP istegi.
/// </summary>
internal sealed record LocalNodeHttpRequest(
    string Method,
    string Path,
    string Query,
    IReadOnlyDictionary<string, string> Headers,
    IReadOnlySet<string> DuplicateHeaderNames,
    byte[] Body,
    IPAddress RemoteAddress)
{
    /// <summary>
    /// Request bodies are capped at 1 MiB (1,048,576 bytes).
    /// </summary>
    internal const int MaximumBodyBytes = 1024 * 1024;

    internal bool BodyTooLarge => Body.Length > MaximumBodyBytes;

    internal string? ContentType => GetHeader("Content-Type");

    /// <summary>
    /// The header's value, or null when it is absent. Header names match case-insensitively.
    /// </summary>
    internal string? GetHeader(string name)
        => Headers.TryGetValue(name, out var value) ? value : null;
}
