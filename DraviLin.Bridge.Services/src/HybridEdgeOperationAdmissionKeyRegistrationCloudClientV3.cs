using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// What the cloud answered a key registration step: the signed bytes it returned (a challenge or
/// an activation receipt), or the reason admission stays disabled.
/// </summary>
internal sealed record HybridEdgeOperationAdmissionKeyRegistrationResultV3(
    HybridEdgeOperationAdmissionKeyRegistrationDispositionV3 Disposition,
    byte[]? SignedBytes,
    string? DisabledReason)
{
    internal static HybridEdgeOperationAdmissionKeyRegistrationResultV3 Signed(byte[] bytes) =>
        new(HybridEdgeOperationAdmissionKeyRegistrationDispositionV3.Activated, bytes, null);

    internal static HybridEdgeOperationAdmissionKeyRegistrationResultV3 Disabled(string reason) =>
        new(HybridEdgeOperationAdmissionKeyRegistrationDispositionV3.Disabled, null, reason);
}

/// <summary>
/// Sends the dedicated admission key's registration to the cloud under the Bridge's device token:
/// first a server-signed challenge for this device session, then the exact key proof request,
/// which the cloud answers with its signed activation receipt. Both bodies are kept byte for byte.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionKeyRegistrationCloudClientV3(IHttpClientFactory clients)
{
    internal const string ChallengePath = "/api/bridge/hybrid-edge/operation-admission/key-registration/challenge";
    internal const string RegistrationPath = "/api/bridge/hybrid-edge/operation-admission/key-registration";
    private const int MaximumResponseBytes = 64 * 1024;

    internal Task<HybridEdgeOperationAdmissionKeyRegistrationResultV3> RequestChallengeAsync(
        HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        return SendAsync(request, ChallengePath, JsonContent.Create(new
        {
            businessId = request.BusinessId,
            nodeId = request.NodeId,
            cloudBridgeDeviceId = request.DeviceId,
            deviceSessionRevision = request.DeviceSessionRevision,
            deviceName = request.DeviceName,
            machineName = request.MachineName,
            userName = request.UserName,
            appVersion = request.AppVersion,
        }), cancellationToken);
    }

    internal Task<HybridEdgeOperationAdmissionKeyRegistrationResultV3> RegisterAsync(
        HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3 request,
        ReadOnlyMemory<byte> exactRequestBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var content = new ByteArrayContent(exactRequestBytes.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return SendAsync(request, RegistrationPath, content, cancellationToken);
    }

    private async Task<HybridEdgeOperationAdmissionKeyRegistrationResultV3> SendAsync(
        HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3 request,
        string path,
        HttpContent content,
        CancellationToken cancellationToken)
    {
        if (!TryResolveEndpoint(request, path, out var endpoint))
        {
            content.Dispose();
            return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Disabled("edge_v3_registration_scope_missing");
        }

        try
        {
            using var client = clients.CreateClient("RenbeVexApi");
            using var message = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
            message.Headers.Add("X-Bridge-Device-Token", request.DeviceToken);
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.Content.Headers.ContentLength > MaximumResponseBytes)
            {
                return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Disabled("edge_v3_registration_invalid_response");
            }

            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.OK && body.Length is > 0 and <= MaximumResponseBytes)
            {
                return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Signed(body);
            }

            return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Disabled(RefusalReason(response.StatusCode, body));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Disabled("edge_v3_registration_transport_unavailable");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            return HybridEdgeOperationAdmissionKeyRegistrationResultV3.Disabled("edge_v3_registration_transport_unavailable");
        }
    }

    /// <summary>
    /// 401 and 403 refuse the device session itself; a 409 names its own reason (a rotation the
    /// cloud requires, for one); a missing route or a server error is a cloud that cannot register
    /// now; any other answer is a refusal of this request.
    /// </summary>
    private static string RefusalReason(HttpStatusCode status, byte[] body)
    {
        switch (status)
        {
            case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                return "edge_v3_registration_unauthorized";
            case HttpStatusCode.Conflict:
                try
                {
                    using var document = JsonDocument.Parse(body);
                    if (document.RootElement.TryGetProperty("reason", out var reason)
                        && reason.GetString() is { Length: > 0 and <= 64 } code
                        && code.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_'))
                    {
                        return "edge_v3_registration_" + code;
                    }
                }
                catch (JsonException)
                {
                }

                return "edge_v3_registration_rejected";
            case HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed:
            case >= HttpStatusCode.InternalServerError:
            case HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests:
                return "edge_v3_registration_unavailable";
            default:
                return "edge_v3_registration_rejected";
        }
    }

    /// <summary>
    /// HTTPS, or plain HTTP to a loopback host where the request allows it; never user info. The
    /// path replaces any path of the configured address.
    /// </summary>
    private static bool TryResolveEndpoint(
        HybridEdgeOperationAdmissionKeyRegistrationClientRequestV3 request,
        string path,
        out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(request.ApiUrl, UriKind.Absolute, out var parsed)
            || !string.IsNullOrEmpty(parsed.UserInfo)
            || (parsed.Scheme != Uri.UriSchemeHttps
                && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback && request.AllowInsecureLoopbackTransport)))
        {
            return false;
        }

        endpoint = new Uri(new Uri(parsed.GetLeftPart(UriPartial.Authority)), path);
        return true;
    }
}
