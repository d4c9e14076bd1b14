/*
 * Posts a register-open authority request as JSON to a fixed path on the configured API host and
 * returns the raw response bytes, or null on any rejected input or response. RequestAsync first
 * checks the URL (TryResolveEndpoint), the device token and the request shape, then adds
 * credential headers and sends under a 30-second timeout linked to the caller's token. On a 200 it
 * checks that the request was not redirected, that the content type is JSON and that the body fits
 * the size cap, then streams the body into memory. On other statuses it reads a short diagnostic
 * prefix and logs a whitelisted reason code, never the body itself. Transport failures and
 * timeouts become null, while cancellation by the caller propagates.
 */
#pragma warning disable CA1416
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Outbound HTTPS client for the Full Offline register-open authority
/// request. This component never reads SQLite and keeps the device token
/// and lease token out of its string form and its logs.
/// </summary>
internal sealed partial class HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1
    : IHybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1
{
    /// <summary>
    /// Replaces whatever path the configured apiUrl carries; only its scheme, host and port are
    /// kept.
    /// </summary>
    private const string EndpointPath =
        "/api/bridge/hybrid-edge/full-offline-register-open-authority";
    /// <summary>
    /// The cap is checked twice: against a declared Content-Length, and against bytes actually
    /// read, because the length header may be absent.
    /// </summary>
    private const int MaximumResponseBytes = 49152;
    private const int MaximumDiagnosticResponseBytes = 2048;

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1> _logger;

    public HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1(
        IHttpClientFactory httpClientFactory,
        ILogger<
            HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1
        >? logger = null)
    {
        _httpClientFactory = httpClientFactory
            ?? throw new ArgumentNullException(nameof(httpClientFactory));
        // The logger is optional; without one, non-OK responses produce no log and their body is
        // never read.
        _logger = logger;
    }

    /// <summary>
    /// Cancellation through the caller's token surfaces as OperationCanceledException instead of
    /// null, so callers can tell abort from failure.
    /// </summary>
    public async Task<byte[]?> RequestAsync(
        string apiUrl,
        string deviceToken,
        FullOfflineRegisterOpenAuthorityRequestV1 request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // All checks run before any message is built, so invalid input causes no network activity.
        if (!TryResolveEndpoint(apiUrl, out var endpoint) ||
            !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                deviceToken,
                maximumLength: 256) ||
            !request.HasBoundedShape())
        {
            return null;
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint);
        message.Content = JsonContent.Create(request);
        // Because && binds tighter than ||, the session header is tried only when
        // ManagedLanSessionId has a value; "D" formats it as 36 hyphenated characters.
        if (!message.Headers.TryAddWithoutValidation(
                "X-Bridge-Device-Token",
                deviceToken) ||
            !message.Headers.TryAddWithoutValidation(
                "X-RenbeVex-Edge-Principal-Lease",
                request.PrincipalLeaseToken) ||
            request.ManagedLanSessionId is { } managedLanSessionId &&
            !message.Headers.TryAddWithoutValidation(
                "X-RenbeVex-Managed-Lan-Session-Id",
                managedLanSessionId.ToString("D")))
        {
            return null;
        }

        // Fires on either the caller's cancellation or 30 seconds; the same token also covers the
        // body read, so the timeout bounds the whole exchange.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            using var client = _httpClientFactory.CreateClient(
                "RenbeVexHybridEdgeOfflineCapabilityLeasesV2");
            // ResponseHeadersRead leaves the body unbuffered, so the loop below can enforce
            // MaximumResponseBytes itself.
            using var response = await client.SendAsync(
                    message,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token)
                .ConfigureAwait(false);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                await LogNonOkResponseAsync(response, endpoint, timeout.Token)
                    .ConfigureAwait(false);
                return null;
            }

            // RequestMessage.RequestUri holds the final URI after any redirect the handler
            // followed; a mismatch with the built endpoint rejects the response.
            if (!Equals(
                    response.RequestMessage?.RequestUri,
                    endpoint) ||
                !HasJsonContentType(response.Content.Headers.ContentType) ||
                response.Content.Headers.ContentLength is > MaximumResponseBytes)
            {
                return null;
            }

            await using var stream = await response.Content
                .ReadAsStreamAsync(timeout.Token)
                .ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            try
            {
                while (true)
                {
                    var read = await stream.ReadAsync(chunk, timeout.Token)
                        .ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    // Example: with 45056 bytes buffered, another 8192 gives 53248 > 49152 and
                    // returns null; a body of exactly 49152 bytes is accepted.
                    if (buffer.Length + read > MaximumResponseBytes)
                    {
                        return null;
                    }
                    buffer.Write(chunk, 0, read);
                }
                // A 200 with an empty body is treated as no answer.
                return buffer.Length > 0 ? buffer.ToArray() : null;
            }
            finally
            {
                // Clears the last chunk of response bytes from the reusable array whether reading
                // finished, hit the cap or threw.
                CryptographicOperations.ZeroMemory(chunk);
            }
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException
                or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    private static bool TryResolveEndpoint(string apiUrl, out Uri? endpoint)
    {
        endpoint = null;
        if (!Uri.TryCreate(
                apiUrl,
                UriKind.Absolute,
                out var apiUri) ||
            !string.IsNullOrEmpty(apiUri.UserInfo))
        {
            return false;
        }

        // Plain HTTP is allowed only for a loopback address or the host "localhost"; every other
        // host must use HTTPS.
        var loopback = apiUri.IsLoopback ||
            apiUri.Host.Equals(
                "localhost",
                StringComparison.OrdinalIgnoreCase);
        if (!apiUri.Scheme.Equals(
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase) &&
            !loopback)
        {
            return false;
        }

        endpoint = new Uri(
            new Uri(apiUri.GetLeftPart(UriPartial.Authority)),
            EndpointPath);
        return true;
    }

    /// <summary>
    /// Compares only the media type, so "application/json; charset=utf-8" also matches.
    /// </summary>
    private static bool HasJsonContentType(
        MediaTypeHeaderValue? value) =>
        value?.MediaType?.Equals(
            "application/json",
            StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Shared by every request through CancelAfter.
    /// </summary>
    private static readonly TimeSpan RequestTimeout =
        TimeSpan.FromSeconds(30);

    /// <summary>
    /// Logs status, redirect flag, JSON flag, declared and read sizes, truncation and a reason
    /// code, but no body text or header values.
    /// </summary>
    private async Task LogNonOkResponseAsync(
        HttpResponseMessage response,
        Uri endpoint,
        CancellationToken cancellationToken)
    {
        if (_logger is null)
        {
            return;
        }

        var hasJsonContent = HasJsonContentType(
            response.Content.Headers.ContentType);
        var declaredLength = response.Content.Headers.ContentLength;
        var body = await ReadDiagnosticBodyAsync(
                response.Content,
                cancellationToken)
            .ConfigureAwait(false);
        // A reason code is sought only in bodies labelled JSON.
        var reason = hasJsonContent
            ? TryReadWhitelistedReasonCode(body.Body)
            : null;
        _logger.LogWarning(
            "Register-open authority Cloud request was rejected. StatusCode={StatusCode}, Redirected={Redirected}, Json={Json}, DeclaredSize={DeclaredSize}, ReadSize={ReadSize}, BodyTruncated={BodyTruncated}, ReasonCode={ReasonCode}",
            (int)response.StatusCode,
            !Equals(response.RequestMessage?.RequestUri, endpoint),
            hasJsonContent,
            declaredLength,
            body.BytesRead,
            body.Truncated,
            reason ?? "none");
    }

    /// <summary>
    /// Reads at most 2048 bytes in chunks of up to 512, shrinking the last read to what remains so
    /// the buffer never exceeds the cap.
    /// </summary>
    private static async Task<DiagnosticBody> ReadDiagnosticBodyAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        await using var stream = await content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        using var buffer = new MemoryStream(MaximumDiagnosticResponseBytes);
        var chunk = new byte[Math.Min(
            512,
            MaximumDiagnosticResponseBytes)];
        var remaining = MaximumDiagnosticResponseBytes;
        try
        {
            while (remaining > 0)
            {
                var read = await stream.ReadAsync(
                        chunk.AsMemory(0, Math.Min(chunk.Length, remaining)),
                        cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                buffer.Write(chunk, 0, read);
                remaining -= read;
            }
            var declared = content.Headers.ContentLength;
            // With no declared length, a buffer filled exactly to the cap counts as truncated,
            // since the loop stops there without checking for more data.
            var truncated = declared is > MaximumDiagnosticResponseBytes ||
                (declared is null &&
                 buffer.Length == MaximumDiagnosticResponseBytes);
            return new DiagnosticBody(buffer.ToArray(), buffer.Length, truncated);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException
                or InvalidOperationException or NotSupportedException)
        {
            // On a read failure the body is empty but BytesRead keeps the count read so far;
            // parsing the empty body then throws JsonException, which gives a null reason code.
            return new DiagnosticBody(Array.Empty<byte>(), buffer.Length, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chunk);
        }
    }

    private readonly record struct DiagnosticBody(
        byte[] Body,
        long BytesRead,
        bool Truncated);

    /// <summary>
    /// Reads a known reason code from a JSON object body, under "reasonCode" or "code". A body
    /// that is not a JSON object gives null.
    /// </summary>
    private static string? TryReadWhitelistedReasonCode(byte[] body)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(body);
            return document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object
                ? null
                : TryReadWhitelistedReasonCode(document.RootElement, "reasonCode")
                    ?? TryReadWhitelistedReasonCode(document.RootElement, "code");
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Looks up one property on a JSON object and passes its string through the whitelist below.
    /// </summary>
    private static string? TryReadWhitelistedReasonCode(
        System.Text.Json.JsonElement root,
        string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            return null;
        }

        var reason = value.GetString();
        // Exact, case-sensitive match against five known codes; any other string, including one
        // from an unexpected server, gives null, so free text from the response never reaches the
        // log.
        return reason is
            "full_offline_register_open_authority_active_shift_changed" or
            "full_offline_register_open_authority_evidence_changed" or
            "full_offline_register_open_authority_forbidden" or
            "full_offline_register_open_authority_unavailable" or
            "full_offline_register_open_authority_issuer_unavailable"
            ? reason
            : null;
    }

    /// <summary>
    /// Fixed text with no field values, so logging or debugging the instance never shows the device
    /// token or request contents.
    /// </summary>
    public override string ToString() =>
        "HybridEdgeFullOfflineRegisterOpenAuthorityCloudClientV1 { " +
        "Credentials = [REDACTED], Payload = [PROTECTED] }";
}
