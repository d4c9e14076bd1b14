/*
 * Registers two named HttpClient configurations for one API, and each method returns the builder
 * so callers can chain further setup. Both turn off automatic redirects and redact the same two
 * headers in logged requests. Only the interactive client sets a timeout; the other keeps the
 * library default. Clients must be requested from the factory under ClientName or
 * InteractiveClientName for these settings to apply.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using DraviLin.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Bridge.Services;

internal static class RenbeVexApiHttpClientRegistration
{
    internal const string ClientName = "RenbeVexApi";
    internal const string InteractiveClientName = "RenbeVexApiInteractive";
    /// <summary>
    /// A request taking longer than 4 seconds on the interactive client is cancelled by HttpClient
    /// and surfaces as a TaskCanceledException.
    /// </summary>
    internal static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(4);

    internal static IHttpClientBuilder AddInteractiveTo(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddHttpClient(InteractiveClientName, client =>
        {
            client.Timeout = InteractiveTimeout;
        }).ConfigurePrimaryHttpMessageHandler(
            () => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            .RedactLoggedHeaders(["Authorization", "X-Bridge-Device-Token"]);
    }

    internal static IHttpClientBuilder AddTo(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        return services.AddHttpClient(ClientName)
            .ConfigurePrimaryHttpMessageHandler(
                () => new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            .RedactLoggedHeaders(["Authorization", "X-Bridge-Device-Token"]);
    }
}
