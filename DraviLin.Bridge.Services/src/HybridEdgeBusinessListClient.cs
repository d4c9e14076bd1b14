using System.Net.Http;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The HTTP client for the cloud's business-wide lists, such as the offline roster leases of the
/// business devices. Each client made from it points at the configured cloud API and carries this
/// Bridge's device token, so callers send relative paths only.
/// </summary>
internal static class HybridEdgeBusinessListClient
{
    internal const string HttpClientName = "RenbeVexHybridEdgeBusinessList";
    private const int MaximumDeviceTokenLength = 256;

    internal static Uri OfflineRosterLeaseUri() => new(HybridEdgeOfflineRosterLeaseV1.Path, UriKind.Relative);

    internal static IHttpClientBuilder AddTo(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The configuration is read on every CreateClient, so a re-pairing takes effect at once. An
        // unusable API URL or token leaves the client without a base address, and a send fails.
        return services
            .AddHttpClient(HttpClientName, static (provider, client) =>
            {
                var configuration = provider.GetRequiredService<ConfigurationService>().GetConfiguration();
                if (TryResolveApiBaseUri(configuration.ApiUrl, out var baseUri)
                    && HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(configuration.DeviceToken, MaximumDeviceTokenLength))
                {
                    client.BaseAddress = baseUri;
                    client.DefaultRequestHeaders.TryAddWithoutValidation("X-Bridge-Device-Token", configuration.DeviceToken);
                }
            })
            .RedactLoggedHeaders(["X-Bridge-Device-Token"])
            .ConfigurePrimaryHttpMessageHandler(static () => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false
            });
    }

    /// <summary>
    /// Absolute https without user info; plain http only on loopback.
    /// </summary>
    private static bool TryResolveApiBaseUri(string? value, out Uri baseUri)
    {
        baseUri = null!;
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || parsed.Scheme == Uri.UriSchemeHttp
                && !(parsed.IsLoopback || parsed.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)))
            return false;
        baseUri = new Uri(parsed.GetLeftPart(UriPartial.Authority));
        return true;
    }
}
