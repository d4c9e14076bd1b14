/*
 * Registers a named HTTP client for offline capability lease calls and returns its builder so
 * callers can chain further configuration.
 */
using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOfflineCapabilityLeaseCloudHttpClientRegistrationV2
{
    internal static IHttpClientBuilder AddTo(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Logging masks the values of the four device and lease headers, and the primary handler
        // neither follows redirects nor keeps cookies, so redirect responses reach the caller
        // unchanged.
        return services
            .AddHttpClient(
                "RenbeVexHybridEdgeOfflineCapabilityLeasesV2",
                static client =>
                {
                    // With an infinite timeout the client never cancels a request on its own; any
                    // time limit must come from a cancellation token or handler.
                    client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                })
            .RedactLoggedHeaders(
            [
                "X-Bridge-Device-Token",
                "X-RenbeVex-Edge-Local-Device-Id",
                "X-RenbeVex-Edge-Principal-Lease",
                "X-RenbeVex-Managed-Lan-Session-Id"
            ])
            .ConfigurePrimaryHttpMessageHandler(static () => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            });
    }
}
