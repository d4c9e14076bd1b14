/*
 * Posts a signed receipt's canonical JSON to the configured cloud API, using the headers of the
 * reconciliation's acquisition request, and maps the answer to a publish result. Statuses 401, 403
 * and 409 become Rejected. Other non-success statuses, transport failures and unreadable bodies
 * become DeliveryUnknown, which leaves open whether the cloud kept the receipt. A 200 or 202 body
 * yields the decoded authority envelope, a completion, or a pending activation.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Sends a signed branch reconciliation receipt to the cloud under the principal lease the
/// reconciliation ran under. The cloud answers with its authority envelope for the proposed epoch
/// (base64 <c>authorityEnvelope</c>), with a disposition when the reconciliation is complete or
/// its activation pending, or refuses the receipt.
/// </summary>
internal sealed class HybridEdgeBranchReconciliationReceiptPublisher : IHybridEdgeBranchReconciliationReceiptPublisher
{
    internal const string ReceiptPath = "/api/bridge/hybrid-edge/branch-authority/reconciliation-receipts";
    /// <summary>
    /// Response bodies are read through a bounded reader capped at 65,536 bytes.
    /// </summary>
    private const int MaximumResponseBytes = 65_536;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ConfigurationService _configurationService;

    public HybridEdgeBranchReconciliationReceiptPublisher(
        IHttpClientFactory httpClientFactory,
        ConfigurationService configurationService)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _configurationService = configurationService ?? throw new ArgumentNullException(nameof(configurationService));
    }

    public async Task<HybridEdgeBranchReconciliationPublishResult> PublishAsync(
        HybridEdgeBranchReconciliationReceiptV1 receipt,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        ArgumentNullException.ThrowIfNull(binding);
        // Nothing is sent unless the API URL is absolute and uses https, or uses http to a
        // loopback host; otherwise the result is DeliveryUnknown.
        if (!Uri.TryCreate(_configurationService.GetConfiguration().ApiUrl, UriKind.Absolute, out var api)
            || api.Scheme is not ("https" or "http") || (api.Scheme == "http" && !api.IsLoopback))
        {
            return HybridEdgeBranchReconciliationPublishResult.DeliveryUnknown();
        }

        using var client = _httpClientFactory.CreateClient("CloudAsync");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(api, ReceiptPath));
        // The device token, local device id and principal lease come from the reconciliation's
        // acquisition request, so the receipt goes out under that same principal.
        HybridEdgeBranchReconciliationCloudSnapshotBindingV1.AddHeaders(request, binding.AcquisitionRequest);
        request.Content = new ByteArrayContent(receipt.GetCanonicalJsonUtf8());
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        try
        {
            using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // These definite refusals are tested before the success check, so they are never
            // reported as unknown.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Conflict)
            {
                return HybridEdgeBranchReconciliationPublishResult.Rejected();
            }

            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Accepted))
            {
                return HybridEdgeBranchReconciliationPublishResult.DeliveryUnknown();
            }

            var body = await HybridEdgeBoundedHttpBodyReader.ReadAsync(
                response.Content, MaximumResponseBytes, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A non-empty authorityEnvelope takes precedence over any disposition in the same
            // body. Invalid base64 throws FormatException and is reported as DeliveryUnknown.
            if (root.TryGetProperty("authorityEnvelope", out var envelope) && envelope.GetString() is { Length: > 0 } base64)
            {
                return HybridEdgeBranchReconciliationPublishResult.Ready(
                    ImmutableArray.Create(Convert.FromBase64String(base64)));
            }

            // Without an envelope, only the exact text reconciliation_completed counts as done; a
            // missing or different disposition is treated as pending activation.
            var disposition = root.TryGetProperty("disposition", out var value) ? value.GetString() : null;
            return disposition == "reconciliation_completed"
                ? HybridEdgeBranchReconciliationPublishResult.Completed()
                : HybridEdgeBranchReconciliationPublishResult.AcceptedPending("reconciliation_authority_activation_pending");
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or FormatException
            or InvalidDataException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // The filter catches the listed exceptions only while the caller's token is not
            // cancelled. After caller cancellation, the exception propagates instead.
            return HybridEdgeBranchReconciliationPublishResult.DeliveryUnknown();
        }
    }
}
