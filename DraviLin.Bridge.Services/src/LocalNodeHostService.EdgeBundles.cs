/*
 * Serves signed edge bundles to leased local devices over a raw HTTP stream and keeps the node's
 * bundle cache warm. HandleEdgeBundleAsync puts a deadline around
 * HandleEdgeBundleWithinDeadlineAsync. That method maps the path to a bundle type, parses the
 * optional canonical order head headers, takes a trusted clock reading and builds the acquisition
 * request the lease allows. It then acquires or refreshes the bundle, checks shift authorization
 * and writes either the body or a 304. When the verified cache misses, a background task refreshes
 * the bundle on the host cancellation token, records transport failures in FailedRefreshRetry and
 * clears them on success.
 */
using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private static bool IsEdgeBundleLoopbackRemoteAddress(IPAddress remoteAddress)
    {
        // A null address is treated as not loopback rather than throwing.
        if (remoteAddress is null)
        {
            return false;
        }

        return IPAddress.IsLoopback(remoteAddress) ||
               (remoteAddress.IsIPv4MappedToIPv6 &&
                IPAddress.IsLoopback(remoteAddress.MapToIPv4()));
    }

    /// <summary>
    /// Returns true only after it has already written a 400 response, so the caller must stop
    /// handling the request. It returns false without writing anything when none of the request's
    /// duplicated header names is in SecuritySensitiveHeaderNames.
    /// </summary>
    private static async Task<bool> TryRejectAmbiguousSecurityHeadersAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        CancellationToken cancellationToken)
    {
        if (!request.DuplicateHeaderNames.Overlaps(SecuritySensitiveHeaderNames))
        {
            return false;
        }

        await WriteResponseAsync(
                stream,
                400,
                "Bad Request",
                JsonSerializer.Serialize(new { error = "ambiguous_security_header" }, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// An absent header counts as success with an empty list; false means the header is present but
    /// unusable. A present header needs a lease with a positive BusinessId and a non-blank NodeId,
    /// and one bad entry rejects the whole header.
    /// </summary>
    private static bool TryReadCanonicalOrderHeadRefreshTargets(
        IReadOnlyDictionary<string, string> headers,
        LocalNodeDeviceLeaseValidationResult? lease,
        out IReadOnlyList<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets)
    {
        targets = Array.Empty<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>();
        if (!headers.TryGetValue(CanonicalOrderHeadTargetsHeader, out var rawTargets))
        {
            return true;
        }
        // A null lease also fails here, because a null BusinessId is "not > 0"; a present but
        // empty header value fails the length check.
        if (rawTargets.Length is < 1 or > MaximumCanonicalOrderHeadTargetsHeaderCharacters ||
            lease?.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return false;
        }

        // Entries are split on commas without trimming, so "a, b" fails on " b" and "a,,b" fails
        // on the empty segment.
        var encodedIds = rawTargets.Split(',');
        if (encodedIds.Length is < 1 or > MaximumCanonicalOrderHeadTargetsPerRequest)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        var parsed = new List<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>(encodedIds.Length);
        foreach (var encodedId in encodedIds)
        {
            // Each entry must round-trip exactly through the lowercase hyphenated "D" format.
            // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" parses, but it formats back in lowercase,
            // fails the ordinal comparison and rejects the header. The all-zero GUID is refused as
            // well.
            if (!Guid.TryParseExact(encodedId, "D", out var orderId) ||
                orderId == Guid.Empty ||
                !string.Equals(encodedId, orderId.ToString("D"), StringComparison.Ordinal))
            {
                return false;
            }

            // Because only canonical text gets this far, ordinal matching catches every repeat;
            // repeats are dropped silently and first-seen order is kept.
            if (identities.Add(encodedId))
            {
                // Each target is scoped to the lease's business and node, not to anything the
                // client sent.
                parsed.Add(new HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1(
                    lease.BusinessId!.Value,
                    lease.NodeId,
                    encodedId));
            }
        }

        targets = parsed;
        return true;
    }

    /// <summary>
    /// An absent header gives success with a null scope. A present header must be exactly "1", with
    /// no trimming, and the lease must have a positive BusinessId and a non-blank NodeId; anything
    /// else returns false.
    /// </summary>
    private static bool TryReadCanonicalOrderHeadRefreshRecovery(
        IReadOnlyDictionary<string, string> headers,
        LocalNodeDeviceLeaseValidationResult? lease,
        out HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1? recoveryScope)
    {
        recoveryScope = null;
        if (!headers.TryGetValue(CanonicalOrderHeadRecoveryHeader, out var value))
        {
            return true;
        }
        if (!string.Equals(value, "1", StringComparison.Ordinal) ||
            lease?.BusinessId is not > 0 ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return false;
        }

        recoveryScope = new HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1(
            lease.BusinessId.Value,
            lease.NodeId);
        return true;
    }

    /// <summary>
    /// The deadline token is linked to the caller's token, so it fires on either the caller's
    /// cancellation or TotalRequestTimeout.
    /// </summary>
    private async Task HandleEdgeBundleAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        using var requestDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestDeadline.CancelAfter(HybridEdgeBundleRequestExecutionPolicy.TotalRequestTimeout);
        try
        {
            await HandleEdgeBundleWithinDeadlineAsync(stream, request, lease, requestDeadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            !cancellationToken.IsCancellationRequested &&
            requestDeadline.IsCancellationRequested)
        {
            _logger.LogWarning(
                "Hybrid edge bundle request exceeded its bounded execution window.");
            // Writes with the caller's token because the deadline token is already cancelled and
            // would abort the write.
            await WriteEdgeBundleErrorAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    "edge_bundle_request_deadline_exceeded",
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The bundle served at each edge bundle path.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EdgeBundleTypesByPath =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [PosBootstrapEdgeBundlePath] = "pos-bootstrap-v1",
            [PosCatalogEdgeBundlePath] = "pos-catalog-v1",
            [PosFloorV3EdgeBundlePath] = "pos-floor-v3",
            [PosFloorScreenReadV1EdgeBundlePath] = "pos-floor-screen-read-v1",
            [PosPaymentPolicyEdgeBundlePath] = "pos-payment-policy-v1",
            [PosPaymentOpenOrdersEdgeBundlePath] = "pos-payment-open-orders-v1",
            [PosInventoryAuthorityEdgeBundlePath] = "pos-inventory-authority-v1",
            [PosInventoryOrderLifecycleCatalogEdgeBundlePath] = "pos-inventory-order-lifecycle-catalog-v2",
        };

    /// <summary>
    /// Headers that carry credentials or routing decisions; sending one of them twice is refused.
    /// </summary>
    private static readonly IReadOnlySet<string> SecuritySensitiveHeaderNames =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization",
            "X-Local-Node-Access-Token",
            "X-Local-Node-Pairing-Proof",
            "X-Local-Node-Route",
            "X-RenbeVex-Edge-Internal-Gateway",
            "X-RenbeVex-Edge-Session-Id",
            SupportExportConsentHeader,
            LocalNodeRealtimeClientSessionHeader,
            CanonicalOrderHeadTargetsHeader,
            CanonicalOrderHeadRecoveryHeader,
            "If-None-Match",
            "Origin",
        };

    /// <summary>
    /// Error bodies are JSON of the form {"error": "&lt;code&gt;"} and, unlike the ambiguous-header
    /// response, are sent with noStore set.
    /// </summary>
    private static Task WriteEdgeBundleErrorAsync(
        Stream stream,
        int statusCode,
        string reason,
        string error,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(new { error }, JsonOptions),
            cancellationToken,
            noStore: true);

    /// <summary>
    /// Serves one signed bundle to a leased device: builds the acquisition request the lease is
    /// entitled to, reads the bundle (or refreshes it on request), checks a shift-bound copy is
    /// still authorized, and answers 304 when the client already holds the same copy.
    /// </summary>
    private async Task HandleEdgeBundleWithinDeadlineAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken)
    {
        // Reads the acquisition field once, so every later use in this call goes through the same
        // instance.
        var acquisition = _edgeBundleAcquisition;
        // Path lookup ignores case. Unknown paths get a 404 before service availability is
        // checked.
        if (!EdgeBundleTypesByPath.TryGetValue(request.Path, out var bundleType))
        {
            await WriteEdgeBundleErrorAsync(stream, 404, "Not Found", "edge_bundle_unknown", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (acquisition is null)
        {
            await WriteEdgeBundleErrorAsync(stream, 503, "Service Unavailable", LocalBundleUnavailableReason, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Evaluation stops at the first failure, so the recovery header is not examined when the
        // targets header is invalid.
        if (!TryReadCanonicalOrderHeadRefreshTargets(request.Headers, lease, out var refreshTargets) ||
            !TryReadCanonicalOrderHeadRefreshRecovery(request.Headers, lease, out var recoveryScope))
        {
            await WriteEdgeBundleErrorAsync(stream, 400, "Bad Request", "canonical_order_head_refresh_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // One trusted time reading is shared by request creation, the trusted request stamp and
        // the shift authorization, so all three see the same instant.
        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNow is null)
        {
            await WriteEdgeBundleErrorAsync(stream, 503, "Service Unavailable", "edge_bundle_clock_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!TryCreateEdgeBundleAcquisitionRequest(lease, trustedNow.Value, out var acquisitionRequest, out var failureReason) ||
            acquisitionRequest is null)
        {
            // The failure reason from request creation becomes the error code of the 403.
            await WriteEdgeBundleErrorAsync(stream, 403, "Forbidden", failureReason, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!acquisitionRequest.IsValidForBundleType(bundleType))
        {
            await WriteEdgeBundleErrorAsync(stream, 403, "Forbidden", "edge_bundle_type_not_authorized", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var configuration = _configurationService.GetConfiguration();
        // The binding supplies the request actually sent to acquisition and the authorization
        // checked later by CanServeShiftAuthorizedBundleAsync.
        var binding = await TryAttachShiftReadAuthorizationAsync(
                configuration,
                lease,
                bundleType,
                trustedNow.Value,
                acquisitionRequest.WithTrustedRequestUtc(trustedNow.Value),
                cancellationToken)
            .ConfigureAwait(false);
        // The refresh header is trimmed, so " 1 " forces a refresh, while the recovery header must
        // be exactly "1".
        var forceRefresh = request.Headers.TryGetValue("X-Hybrid-Edge-Bundle-Refresh", out var refreshHeader) &&
            string.Equals(refreshHeader.Trim(), "1", StringComparison.Ordinal);
        var result = forceRefresh
            ? await acquisition.RefreshAsync(bundleType, binding.Request, cancellationToken).ConfigureAwait(false)
            : await acquisition.AcquireAsync(bundleType, binding.Request, cancellationToken).ConfigureAwait(false);
        // The cloud may renew the user's principal lease with its answer; the paired lease keeps
        // the renewed one when it still holds the one this request presented.
        if (result.PrincipalLeaseRotation is { } rotation &&
            _deviceLeaseService is not null &&
            _hybridEdgeFullOfflineShiftAuthorityAdmissionV1 is not null)
        {
            // The rotation is persisted before availability is checked, so a renewed lease is kept
            // even when the bundle itself cannot be served.
            await HybridEdgePrincipalLeaseAuthorityRotationV1.TryPersistAsync(
                    _configurationService,
                    _hybridEdgeFullOfflineShiftAuthorityAdmissionV1,
                    _deviceLeaseService,
                    lease,
                    rotation,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (!result.IsAvailable && forceRefresh)
        {
            // A failed forced refresh still serves the verified copy the node holds.
            result = await acquisition.AcquireCachedAsync(bundleType, binding.Request, cancellationToken).ConfigureAwait(false);
        }

        if (!result.IsAvailable)
        {
            // Only a verified-cache miss starts a background refresh, never marked as a
            // cash-movement snapshot; the client still gets a 503 with the result's reason.
            if (string.Equals(result.Reason, "edge_bundle_verified_cache_unavailable", StringComparison.Ordinal))
            {
                QueueNormalEdgeBundleCacheMissRefresh(binding.Request, bundleType, lease, result, false);
            }

            await WriteEdgeBundleErrorAsync(stream, 503, "Service Unavailable", result.Reason, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A missing access token is passed as an empty string rather than null.
        if (!await CanServeShiftAuthorizedBundleAsync(
                result,
                configuration,
                _configurationService.GetRealtimeConfigurationBinding(),
                ExtractLocalNodeAccessToken(request.Headers) ?? string.Empty,
                lease,
                binding.Authorization,
                cancellationToken).ConfigureAwait(false))
        {
            await WriteEdgeBundleErrorAsync(stream, 403, "Forbidden", "edge_bundle_shift_authorization_expired", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The client names orders whose heads it saw change; they are refreshed in the background.
        foreach (var target in refreshTargets ?? Array.Empty<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>())
        {
            // Both hooks are optional, and each target goes to both. They run only after
            // authorization passed, so refused requests trigger no refreshes.
            _requestLocalCurrentOrderRefresh?.Invoke(target);
            _canonicalOrderHeadRefreshSignal?.SignalHeadRefresh(target);
        }

        // Recovery runs after the per-order targets and asks for a history refresh as well as the
        // scoped signal.
        if (recoveryScope is not null)
        {
            _requestLocalCurrentHistoryRefresh?.Invoke();
            _canonicalOrderHeadRefreshSignal?.SignalHeadRefreshRecovery(recoveryScope.Value);
        }

        NoteScreenRead(binding.Request, bundleType, lease, result);
        // Without an ETag from the result, a quoted generation id is used, or the quoted bundle
        // type when that is also null. A GenerationId of g42 gives "g42" in quotes.
        var eTag = result.ETag ?? "\"" + (result.GenerationId ?? bundleType) + "\"";
        // If-None-Match is trimmed and compared ordinally as a single value. A list of tags, a
        // weak-prefixed tag or a value over MaximumConditionalETagCharacters never yields 304.
        var notModified = request.Headers.TryGetValue("If-None-Match", out var ifNoneMatch) &&
            ifNoneMatch.Length <= MaximumConditionalETagCharacters &&
            string.Equals(ifNoneMatch.Trim(), eTag, StringComparison.Ordinal);
        // HEAD requests are flagged so the writer can omit the body. Any authorization basis other
        // than the two named ones is reported as manifest-lifetime.
        await WriteEdgeBundleResponseAsync(
                stream,
                request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase),
                notModified,
                result.CanonicalResponseBodyUtf8,
                eTag,
                result.Freshness == HybridEdgeBundleFreshness.Stale ? "stale" : "fresh",
                result.AuthorizationBasis switch
                {
                    HybridEdgeBundleAuthorizationBasis.FullOfflineShift => "full-offline-shift",
                    HybridEdgeBundleAuthorizationBasis.PairedLocalData => "paired-local-data",
                    _ => "manifest-lifetime",
                },
                result.VerifiedEnvelope?.Manifest?.StaleUntilUtc,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A served copy the cache did not hold is refreshed from the cloud in the background; the
    /// refreshed copy is announced to realtime clients. No refresh starts while the cloud refresh
    /// for the bundle is backing off.
    /// </summary>
    private void QueueNormalEdgeBundleCacheMissRefresh(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        LocalNodeDeviceLeaseValidationResult? lease,
        HybridEdgeBundleAcquisitionResult served,
        bool cashMovementSnapshot)
    {
        // Nothing is queued when no acquisition service is set or while the cloud refresh for this
        // bundle and request is backing off.
        var acquisition = _edgeBundleAcquisition;
        if (acquisition is null || acquisition.IsCloudRefreshBackingOff(bundleType, request))
        {
            return;
        }

        QueueEdgeBundleRefresh(acquisition, request, bundleType, lease, served, cashMovementSnapshot);
    }

    /// <summary>
    /// Refreshes even while the cloud refresh is backing off; a refresh that fails for transport
    /// reasons is kept by the failed-refresh retry.
    /// </summary>
    private void QueueForcedEdgeBundleRefresh(
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeBundleAcquisitionResult served,
        bool cashMovementSnapshot)
    {
        // Unlike the normal path, backoff is not consulted; only a missing acquisition service
        // stops the refresh.
        var acquisition = _edgeBundleAcquisition;
        if (acquisition is null)
        {
            return;
        }

        QueueEdgeBundleRefresh(acquisition, request, bundleType, lease, served, cashMovementSnapshot);
    }

    private void QueueEdgeBundleRefresh(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeBundleAcquisitionRequest request,
        string bundleType,
        LocalNodeDeviceLeaseValidationResult? lease,
        HybridEdgeBundleAcquisitionResult served,
        bool cashMovementSnapshot)
    {
        // Without a host cancellation source nothing is queued, because the background task has no
        // token to stop on.
        if (_cts is not { } hostCts)
        {
            return;
        }

        // The token is captured once, so the task keeps using this host token even if the field
        // changes.
        var hostToken = hostCts.Token;
        // Fire-and-forget on the thread pool. CancellationToken.None ensures the delegate always
        // starts; the host token governs the refresh inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                // Progress reports are discarded by the no-op callback.
                var refreshed = await acquisition
                    .RefreshDetachedAsync(bundleType, request, static _ => { }, hostToken)
                    .ConfigureAwait(false);
                var key = ForcedRefreshRetryKey(request, bundleType);
                if (!refreshed.IsAvailable)
                {
                    // A failed refresh is remembered for retry only when a valid lease is at hand;
                    // a null or invalid lease means no retry.
                    if (lease is { IsValid: true } retryLease)
                    {
                        FailedRefreshRetry.RememberTransportFailure(
                            key,
                            new ForcedRefreshRetryPayload(request, bundleType, retryLease, served, cashMovementSnapshot));
                    }

                    return;
                }

                // Success clears any pending retry under the same key, so a stale failure is not
                // retried after the copy is refreshed.
                FailedRefreshRetry.Forget(key);
                if (lease is { IsValid: true } publishLease)
                {
                    // The refreshed copy is announced only with a valid lease, and both the served
                    // and the refreshed results are passed along.
                    await TryPublishBundleCacheReadyAsync(served, refreshed, bundleType, request, publishLease, hostToken)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (hostToken.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other failure except OutOfMemoryException is logged at debug level and
                // swallowed, so an unobserved background task does not fault.
                _logger.LogDebug(exception, "Background edge bundle refresh failed. BundleType={BundleType}", bundleType);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// One retry key per business, device, user scope and bundle type.
    /// </summary>
    private static string ForcedRefreshRetryKey(HybridEdgeBundleAcquisitionRequest request, string bundleType)
        => string.Join(
            '|',
            request.BusinessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            request.LocalDeviceId,
            request.UserScopeSha256,
            bundleType);
}
