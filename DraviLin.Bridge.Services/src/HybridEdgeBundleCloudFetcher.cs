/*
 * Performs one GET for a signed bundle and maps the HTTP answer to a
 * HybridEdgeBundleCloudFetchResult. FetchAsync first checks that the request fits the bundle type,
 * that the type has a size limit and that TryCreateEndpoint can build a usable URL; only then are
 * the credential headers built. An answer is thrown away if its final request URI differs from the
 * endpoint. Otherwise it is sorted by status: 200, and 304 when a tag was passed, mark the
 * device's lease accepted in the shared rejection tracker and read any rotated lease through
 * ReadRotationAsync, while 401 marks the lease rejected. Timeouts, bad bodies and transport errors
 * become Unavailable results, and only the caller's own cancellation propagates.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads one signed bundle from the cloud: GET {api}/api/bridge/hybrid-edge/bundles/{route segment}
/// with the bridge device token, the POS device id and the principal lease as headers. The body is
/// returned unverified and size-bounded; trust is decided by the caller's verifier. A principal lease
/// the cloud rotated while answering comes back in the renewal headers.
/// </summary>
internal sealed class HybridEdgeBundleCloudFetcher
{
    /// <summary>
    /// This prefix starts with a slash, so resolving it against the API URL replaces any path that
    /// URL carries.
    /// </summary>
    internal const string BundlePathPrefix = "/api/bridge/hybrid-edge/bundles/";
    /// <summary>
    /// Covers the send, the wait for headers, the bounded body read and the trusted-clock call,
    /// because all of them run on the same linked token.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHybridEdgeBundleCloudEndpointProvider _endpointProvider;
    private readonly IHybridEdgeBundleClockHighWater _clock;
    /// <summary>
    /// Informed of acceptance on 200 and on a 304 for a passed tag, and of rejection on 401. Other
    /// statuses leave it untouched.
    /// </summary>
    private readonly HybridEdgeBundlePrincipalLeaseRejections _principalLeaseRejections;

    /// <summary>
    /// The database service is taken for the runtime factory's composition; the fetcher itself keeps
    /// no local state and writes nothing.
    /// </summary>
    internal HybridEdgeBundleCloudFetcher(
        IHttpClientFactory httpClientFactory,
        IHybridEdgeBundleCloudEndpointProvider endpointProvider,
        IHybridEdgeBundleClockHighWater clock,
        HybridEdgeBundlePrincipalLeaseRejections principalLeaseRejections,
        LocalNodeDatabaseService databaseService)
    {
        ArgumentNullException.ThrowIfNull(httpClientFactory);
        ArgumentNullException.ThrowIfNull(endpointProvider);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(principalLeaseRejections);
        ArgumentNullException.ThrowIfNull(databaseService);
        _httpClientFactory = httpClientFactory;
        _endpointProvider = endpointProvider;
        _clock = clock;
        _principalLeaseRejections = principalLeaseRejections;
    }

    internal async Task<HybridEdgeBundleCloudFetchResult> FetchAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        string? ifNoneMatch,
        bool refreshRequested,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Credentials leave the bridge only for a request that is valid for this exact kind and
        // only towards a usable cloud address.
        if (!request.IsValidForBundleType(bundleType) ||
            !HybridEdgeBundleSizeLimits.TryGetMaximumEnvelopeBytes(bundleType, out var maximumBytes) ||
            !TryCreateEndpoint(_endpointProvider.GetApiUrl(), bundleType, request, out var endpoint))
        {
            // All three precondition failures give the same reason code and send nothing, so a
            // caller cannot tell a mismatched request from a missing size limit or an unusable
            // URL.
            return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_endpoint_unavailable");
        }

        using var message = new HttpRequestMessage(HttpMethod.Get, endpoint);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.BridgeDeviceToken, request.DeviceToken);
        message.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.LocalDeviceId, request.LocalDeviceId);
        message.Headers.TryAddWithoutValidation(HybridEdgeTransportHeaders.PrincipalLease, request.PrincipalLease);
        // Optional headers are added only when the request carries them. The session id is written
        // in D format: 32 hex digits in hyphenated 8-4-4-4-12 groups.
        if (request.ManagedLanSessionId is { } sessionId)
        {
            message.Headers.TryAddWithoutValidation(
                HybridEdgeTransportHeaders.ManagedLanSessionId,
                sessionId.ToString("D"));
        }
        if (request.InventoryReconciliationOperationId is { } operationId)
        {
            message.Headers.TryAddWithoutValidation(
                HybridEdgeTransportHeaders.InventoryReconciliationOperation,
                operationId);
        }
        // Refresh is signalled by its own header rather than by leaving out If-None-Match, so a
        // refresh and a conditional tag can be sent together.
        if (refreshRequested)
        {
            message.Headers.TryAddWithoutValidation(
                HybridEdgeTransportHeaders.BundleRefresh,
                HybridEdgeTransportHeaders.BundleRefreshRequested);
        }
        // Only a strong ETag of the exact cached body is offered for a conditional answer.
        if (IsStrongETag(ifNoneMatch))
        {
            // A weak W/-prefixed tag, an unquoted tag or one over 130 characters is not sent, and
            // the request goes out unconditional.
            message.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Only the linked source gets the timeout, so the handlers below can tell a timeout from
        // the caller's own cancellation by checking the original token.
        timeout.CancelAfter(RequestTimeout);
        try
        {
            var client = _httpClientFactory.CreateClient(HybridEdgeBundleCloudDeliveryClient.HttpClientName);
            // ResponseHeadersRead lets the status and content type be checked before any body
            // bytes are read.
            using var response = await client
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            // A redirect would have carried the credentials elsewhere; its answer is not used.
            if (response.RequestMessage?.RequestUri is { } answered &&
                Uri.Compare(answered, endpoint, UriComponents.AbsoluteUri, UriFormat.SafeUnescaped, StringComparison.Ordinal) != 0)
            {
                // When the handler follows a redirect, RequestMessage reports the last URI it
                // reached. A mismatch with the endpoint, compared ordinally on the absolute URI,
                // therefore means the answer came from somewhere else.
                return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_response_unsafe");
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // The lease is recorded as accepted as soon as the cloud answers 200, before
                    // the content type or body is checked. A wrong media type or an empty body
                    // still leaves the lease marked accepted.
                    _principalLeaseRejections.MarkAccepted(request.LocalDeviceId);
                    if (!string.Equals(
                            response.Content.Headers.ContentType?.MediaType,
                            "application/json",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_response_invalid");
                    }

                    var body = await HybridEdgeBoundedHttpBodyReader
                        .ReadAsync(response.Content, maximumBytes, timeout.Token)
                        .ConfigureAwait(false);
                    // An empty body is rejected the same way as a wrong media type. The
                    // size-invalid result comes from the InvalidDataException handler below
                    // instead.
                    if (body.Length == 0)
                    {
                        return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_response_invalid");
                    }

                    // The rotation is read from this same response's headers, under what is left
                    // of the timeout, before the response is disposed.
                    return HybridEdgeBundleCloudFetchResult.Ok(
                        HybridEdgeBundleResponseBody.TakeOwnership(body, body.Length),
                        await ReadRotationAsync(response, request, timeout.Token).ConfigureAwait(false));
                // A 304 counts only when the caller passed a tag. An unrequested 304 falls to the
                // default branch and becomes Unavailable.
                case HttpStatusCode.NotModified when ifNoneMatch is not null:
                    _principalLeaseRejections.MarkAccepted(request.LocalDeviceId);
                    return HybridEdgeBundleCloudFetchResult.NotModified(
                        await ReadRotationAsync(response, request, timeout.Token).ConfigureAwait(false));
                case HttpStatusCode.Unauthorized:
                    // The cloud refused this device's principal lease. The roster hint is skipped
                    // for requests that asked not to raise a terminal lease signal.
                    _principalLeaseRejections.MarkRejected(request.LocalDeviceId);
                    if (!request.SuppressesTerminalLeaseSignal)
                    {
                        _principalLeaseRejections.NoteRosterPrincipalRejected(request.PrincipalLease);
                    }

                    return HybridEdgeBundleCloudFetchResult.AuthorizationDenied(
                        "edge_bundle_cloud_principal_lease_rejected");
                // Unlike 401, a 403 does not touch the lease tracker.
                case HttpStatusCode.Forbidden:
                    return HybridEdgeBundleCloudFetchResult.AuthorizationDenied(
                        "edge_bundle_cloud_authorization_denied");
                case HttpStatusCode.NotFound:
                    return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_not_found");
                default:
                    return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_unavailable");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller's cancellation is rethrown instead of being turned into a result.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Cancellation the caller did not ask for, such as the linked 30-second timeout
            // firing, is reported as a timeout.
            return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_timeout");
        }
        catch (InvalidDataException)
        {
            return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_response_size_invalid");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Only HTTP-request and I/O failures are mapped here; any other exception type
            // propagates to the caller.
            return HybridEdgeBundleCloudFetchResult.Unavailable("edge_bundle_cloud_unavailable");
        }
    }

    /// <summary>
    /// Plain http is allowed only for a loopback cloud; user info is refused. A targeted floor-v3
    /// read names its order and version in the query.
    /// </summary>
    internal static bool TryCreateEndpoint(
        string? apiUrl,
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        out Uri endpoint)
    {
        // Assigned first so the out parameter is set on every false return.
        endpoint = null!;
        if (!EdgeBundleRouteSegments.TryGetCurrentRouteSegment(bundleType, out var segment) ||
            !Uri.TryCreate(apiUrl?.Trim(), UriKind.Absolute, out var parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            parsed.Scheme is not ("https" or "http") ||
            (parsed.Scheme == "http" && !parsed.IsLoopback))
        {
            return false;
        }

        var builder = new UriBuilder(new Uri(parsed, BundlePathPrefix + segment));
        if (request.PosFloorV3TargetedOrder is { } targeted)
        {
            // The id is percent-escaped and the version is written in invariant culture. For
            // example, id "a b" with version 7 gives
            // ?orderStableSyncId=a%20b&expectedOrderVersion=7.
            builder.Query =
                "orderStableSyncId=" + Uri.EscapeDataString(targeted.OrderStableSyncId) +
                "&expectedOrderVersion=" +
                targeted.ExpectedOrderVersion.ToString(CultureInfo.InvariantCulture);
        }

        endpoint = builder.Uri;
        return true;
    }

    /// <summary>
    /// Reads the renewed principal lease the cloud sent with the answer. A token that is malformed,
    /// unchanged, or already expired at trusted time is ignored; an unreadable clock drops it too.
    /// </summary>
    private async Task<HybridEdgePrincipalLeaseRotation?> ReadRotationAsync(
        HttpResponseMessage response,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        // Each renewal header must appear exactly once and be non-blank. The token must pass the
        // credential format check within the lease length limit and differ from the lease just
        // sent, and the expiry must parse. An expiry with no offset is taken as UTC.
        if (!TryReadSingleHeader(response, HybridEdgeTransportHeaders.PrincipalLeaseRenewal, out var token) ||
            !TryReadSingleHeader(response, HybridEdgeTransportHeaders.PrincipalLeaseRenewalExpiresAt, out var expiresText) ||
            !HybridEdgeBundleAcquisitionRequest.HasSafeCredentialFormat(
                token,
                HybridEdgeBundleAcquisitionRequest.MaximumPrincipalLeaseLength) ||
            string.Equals(token, request.PrincipalLease, StringComparison.Ordinal) ||
            !DateTimeOffset.TryParse(
                expiresText,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var expiresAtUtc))
        {
            return null;
        }

        DateTimeOffset trustedNowUtc;
        try
        {
            // Expiry is judged against the high-water clock's trusted time rather than the local
            // clock, under the request's timeout token.
            trustedNowUtc = await _clock.GetTrustedUtcNowAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            // A clock failure drops only the rotation, so a fetch whose body was already read
            // still succeeds. Cancellation and out-of-memory still propagate.
            return null;
        }

        // The expiry must be strictly later than trusted now, so a lease that expires exactly at
        // trusted now is dropped. The trusted time used for this check travels with the token.
        return expiresAtUtc > trustedNowUtc
            ? new HybridEdgePrincipalLeaseRotation(token, expiresAtUtc, trustedNowUtc)
            : null;
    }

    private static bool TryReadSingleHeader(HttpResponseMessage response, string name, out string value)
    {
        value = string.Empty;
        if (!response.Headers.TryGetValues(name, out var values))
        {
            return false;
        }

        // A header that appears more than once counts as absent, so an ambiguous renewal is never
        // used.
        var all = values.ToArray();
        if (all.Length != 1 || string.IsNullOrWhiteSpace(all[0]))
        {
            return false;
        }

        value = all[0].Trim();
        return true;
    }

    /// <summary>
    /// Accepts 3 to 130 characters: a quote, at least one character that is neither a quote nor a
    /// backslash, then a closing quote. "abc" passes, while W/"abc", "" and "a\"b" fail.
    /// </summary>
    private static bool IsStrongETag(string? value)
        => value is { Length: > 2 and <= 130 } &&
           value[0] == '"' && value[^1] == '"' &&
           value.AsSpan(1, value.Length - 2).IndexOfAny('"', '\\') < 0;
}
