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
    IPAddress RemoteAddress);
