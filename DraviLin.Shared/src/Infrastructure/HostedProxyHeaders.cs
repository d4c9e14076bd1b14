/*
 * Holds two HTTP header names, one for a client IP and one for a proxy key.
 */
namespace DraviLin.Shared.Infrastructure;

public static class HostedProxyHeaders
{
    public const string ClientIpHeaderName = "X-Priroza-Client-IP";
    public const string ProxyKeyHeaderName = "X-Priroza-Proxy-Key";
}
