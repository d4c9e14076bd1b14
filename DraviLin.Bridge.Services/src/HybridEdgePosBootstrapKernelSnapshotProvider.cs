/*
 * Fetches the pos-bootstrap-v1 bundle through an injected acquisition service, checks it, and maps
 * its payload into a POS kernel snapshot. Every public entry point funnels into AcquireCoreAsync,
 * and only the pin, forceRefresh and cacheOnly arguments differ between them. The core runs its
 * checks in a fixed order: availability, integrity, exact scope, then payload mapping. Each
 * failure returns an Unavailable result with its own reason code. On success it builds a
 * module-switch view and hands it to the optional flags observer for unpinned requests only.
 * QueueDetachedWarmup starts a background acquisition whose outcome is discarded.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosBootstrapKernelSnapshotProvider
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly ILogger<HybridEdgePosBootstrapKernelSnapshotProvider> _logger;
    /// <summary>
    /// Optional observer; when null, successful unpinned acquisitions are simply not reported
    /// anywhere.
    /// </summary>
    private readonly HybridEdgeBootstrapModuleFlags? _moduleFlags;

    internal HybridEdgePosBootstrapKernelSnapshotProvider(
        ILocalNodeEdgeBundleAcquisition acquisition,
        ILogger<HybridEdgePosBootstrapKernelSnapshotProvider>? logger = null,
        HybridEdgeBootstrapModuleFlags? moduleFlags = null)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        // The acquisition service is mandatory, while a missing logger falls back to a no-op
        // logger so the log calls below never need null checks.
        _logger = logger ?? NullLogger<HybridEdgePosBootstrapKernelSnapshotProvider>.Instance;
        _moduleFlags = moduleFlags;
    }

    /// <summary>
    /// Cache-only read that logs unavailability at Debug rather than Warning. Apart from the three
    /// fatal types excluded below, every exception, including OperationCanceledException, is turned
    /// into a null return, so callers never see a throw from this method.
    /// </summary>
    internal async Task<HybridEdgeBootstrapModuleView?> ReadCachedModuleViewAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            HybridEdgePosBootstrapKernelSnapshotResult result = await AcquireCoreAsync(
                    request,
                    pin: null,
                    forceRefresh: false,
                    cacheOnly: true,
                    cancellationToken,
                    quietWhenUnavailable: true)
                .ConfigureAwait(false);
            // A null result means either unavailable or available without a module view; callers
            // cannot tell the two apart.
            return result is { IsAvailable: true } && result.ModuleView is not null
                ? result.ModuleView
                : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                          and not StackOverflowException
                                          and not AccessViolationException)
        {
            // The caller only learns that the cached switches are unavailable.
            _logger.LogDebug(
                exception,
                "The verified bootstrap's module switches could not be read.");
            return null;
        }
    }

    /// <summary>
    /// Neither forces a refresh nor restricts itself to the cache, so the acquisition service
    /// decides where the bundle comes from.
    /// </summary>
    internal Task<HybridEdgePosBootstrapKernelSnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            pin: null,
            forceRefresh: false,
            cacheOnly: false,
            cancellationToken);
    }

    internal Task<HybridEdgePosBootstrapKernelSnapshotResult> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            pin: null,
            forceRefresh: false,
            cacheOnly: true,
            cancellationToken);
    }

    /// <summary>
    /// Fire-and-forget: with flow suppressed, the background task does not capture the caller's
    /// ExecutionContext (such as AsyncLocal values). CancellationToken.None means no caller
    /// cancellation can stop it.
    /// </summary>
    internal void QueueDetachedWarmup(HybridEdgeBundleAcquisitionRequest request)
    {
        using (ExecutionContext.SuppressFlow())
        {
            _ = Task.Run(() => WarmDetachedAsync(request), CancellationToken.None);
        }
    }

    internal Task<HybridEdgePosBootstrapKernelSnapshotResult> RefreshAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            pin: null,
            forceRefresh: true,
            cacheOnly: false,
            cancellationToken);
    }

    /// <summary>
    /// cacheOnly is passed as true but is ignored on the pinned path, because a non-null pin always
    /// selects AcquirePinnedAsync. Pinned results are also never reported to the module-flag
    /// observer.
    /// </summary>
    internal Task<HybridEdgePosBootstrapKernelSnapshotResult> AcquirePinnedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            pin,
            forceRefresh: false,
            cacheOnly: true,
            cancellationToken);
    }

    private async Task<HybridEdgePosBootstrapKernelSnapshotResult> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeCommandDispatchBundlePinV2? pin,
        bool forceRefresh,
        bool cacheOnly,
        CancellationToken cancellationToken,
        bool quietWhenUnavailable = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // A pin for another bundle type is rejected before the acquisition service is called at
        // all.
        if (pin is not null &&
            !string.Equals(pin.BundleType, "pos-bootstrap-v1", StringComparison.Ordinal))
            return HybridEdgePosBootstrapKernelSnapshotResult.Unavailable("edge_pos_bootstrap_acquisition_unavailable");

        // The precedence is pin, then forceRefresh, then cacheOnly, then a plain acquire. For
        // example, RefreshAsync passes pin null and forceRefresh true, so the service's
        // RefreshAsync is used whatever cacheOnly says.
        HybridEdgeBundleAcquisitionResult acquired = await (pin is null
                ? forceRefresh ? _acquisition.RefreshAsync("pos-bootstrap-v1", request, cancellationToken) :
                    cacheOnly ? _acquisition.AcquireCachedAsync("pos-bootstrap-v1", request, cancellationToken) :
                    _acquisition.AcquireAsync("pos-bootstrap-v1", request, cancellationToken)
                : _acquisition.AcquirePinnedAsync(
                    "pos-bootstrap-v1",
                    pin.GenerationId,
                    pin.PayloadSha256,
                    request,
                    cancellationToken))
            .ConfigureAwait(false);
        // Checked again after the await, so a caller that cancelled during acquisition gets an
        // exception rather than a result it no longer wants.
        cancellationToken.ThrowIfCancellationRequested();
        if (!acquired.IsAvailable)
        {
            _logger.Log(
                quietWhenUnavailable ? LogLevel.Debug : LogLevel.Warning,
                "Hybrid Edge POS bootstrap acquisition was unavailable. Reason={Reason}, Source={Source}, Freshness={Freshness}",
                acquired.Reason,
                acquired.Source,
                acquired.Freshness);
            return HybridEdgePosBootstrapKernelSnapshotResult.Unavailable("edge_pos_bootstrap_acquisition_unavailable");
        }

        EdgeBundleEnvelopeV1? envelope = acquired.VerifiedEnvelope;
        // Each clause fails closed into the same integrity_invalid result, and the patterns bind
        // source, freshness and generationId for the success result. A 64-character generation id
        // containing 'A' passes the length pattern but fails IsLowercaseSha256. The final clause
        // requires the raw response bytes to equal the envelope's canonical form.
        if (envelope is null ||
            acquired.Source is not { } source ||
            acquired.Freshness is not { } freshness ||
            string.IsNullOrWhiteSpace(acquired.ETag) ||
            acquired.GenerationId is not { Length: 64 } generationId ||
            !IsLowercaseSha256(generationId) ||
            !ResponseMatchesVerifiedEnvelope(acquired, envelope))
        {
            _logger.LogWarning(
                "Hybrid Edge POS bootstrap acquisition failed integrity validation. AcquisitionReason={Reason}, HasEnvelope={HasEnvelope}, Source={Source}, Freshness={Freshness}",
                acquired.Reason,
                envelope is not null,
                acquired.Source,
                acquired.Freshness);
            return HybridEdgePosBootstrapKernelSnapshotResult.Unavailable("edge_pos_bootstrap_integrity_invalid");
        }

        // Runs only after integrity passes, so scope is judged on a verified manifest.
        if (!MatchesRequestedScope(envelope.Manifest, request))
        {
            _logger.LogWarning("Hybrid Edge POS bootstrap acquisition failed exact scope validation.");
            return HybridEdgePosBootstrapKernelSnapshotResult.Unavailable("edge_pos_bootstrap_scope_invalid");
        }

        // Declared outside the try so the finally block can wipe it whatever the mapping outcome.
        byte[]? payloadBuffer = null;
        PosBootstrapKernelSnapshot snapshot;
        try
        {
            payloadBuffer = envelope.DecodeCanonicalPayloadUtf8();
            // The checked cast would throw OverflowException, which is a fail-closed type.
            // MatchesRequestedScope has already limited BusinessId to 1..int.MaxValue, so the cast
            // fits at this point.
            snapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                payloadBuffer,
                envelope.PayloadSha256,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
        }
        catch (Exception exception) when (IsFailClosedPayloadException(exception))
        {
            // Mapping exceptions contribute their own code to the log, while other filtered types
            // log a fixed code. The caller always receives payload_invalid either way.
            string failureCode = exception is PosBootstrapKernelSnapshotMappingException mapping
                ? mapping.Code
                : "bootstrap-payload-unexpected";
            _logger.LogWarning(
                "Hybrid Edge POS bootstrap payload mapping failed closed. ExceptionType={ExceptionType}, FailureCode={FailureCode}",
                exception.GetType().Name,
                failureCode);
            return HybridEdgePosBootstrapKernelSnapshotResult.Unavailable("edge_pos_bootstrap_payload_invalid");
        }
        finally
        {
            // Runs on success, on filtered failures and on exceptions that escape the filter, so
            // the decoded payload bytes never outlive this call.
            if (payloadBuffer is not null)
                CryptographicOperations.ZeroMemory(payloadBuffer);
        }

        var moduleView = new HybridEdgeBootstrapModuleView(
            snapshot.BusinessId,
            snapshot.IsBusinessOwner,
            snapshot.Policy.PosModuleEnabled,
            snapshot.Policy.KitchenModuleEnabled,
            snapshot.Policy.DeliveryModuleEnabled,
            snapshot.Policy.StockModuleEnabled,
            envelope.Manifest.IssuedAtUtc);
        // Only unpinned acquisitions update the shared module flags, which keeps pinned historical
        // generations from overwriting the current switches.
        if (pin is null)
            _moduleFlags?.Observe(moduleView);
        return HybridEdgePosBootstrapKernelSnapshotResult.Available(
            snapshot,
            source,
            freshness,
            acquired.ETag,
            envelope.Manifest.SnapshotVersion,
            generationId,
            acquired.PrincipalLeaseRotation,
            moduleView);
    }

    private async Task WarmDetachedAsync(HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            // The result is discarded and the callback ignores its argument. The warmup only has
            // an effect through whatever the acquisition service does internally.
            _ = await _acquisition.AcquireDetachedAsync(
                    "pos-bootstrap-v1",
                    request,
                    static _ => { },
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation of a detached warmup is ignored.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException
                                          and not StackOverflowException
                                          and not AccessViolationException)
        {
            // A later request acquires the bundle itself; nothing is emitted here.
        }
    }

    /// <summary>
    /// The comparison is constant-time, and buffers of different length compare unequal. Any listed
    /// exception raised while building the canonical response counts as a mismatch rather than
    /// propagating.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        try
        {
            byte[] canonicalResponse = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonicalResponse);
        }
        catch (Exception exception) when (exception is
            ArgumentException or
            InvalidOperationException or
            System.Text.Json.JsonException or
            NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// The scope must match exactly. The request's BusinessId must lie in 1..int.MaxValue and equal
    /// the manifest's, and neither side may carry a branch. The user-scope hash must match
    /// ordinally and the role version must match. For example, a request with BusinessId 0 or any
    /// BranchId fails.
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
    {
        return string.Equals(
                manifest.BundleType,
                "pos-bootstrap-v1",
                StringComparison.Ordinal)
            && request.BusinessId is > 0 and <= int.MaxValue
            && manifest.BusinessId == request.BusinessId
            && !request.BranchId.HasValue
            && !manifest.BranchId.HasValue
            && string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            && manifest.RoleVersion == request.RoleVersion;
    }

    /// <summary>
    /// These types become payload_invalid; any other exception from decoding or mapping propagates
    /// to the caller.
    /// </summary>
    private static bool IsFailClosedPayloadException(Exception exception)
    {
        return exception is
            PosBootstrapKernelSnapshotMappingException or
            ArgumentException or
            InvalidOperationException or
            System.Text.Json.JsonException or
            NotSupportedException or
            OverflowException;
    }

    private static bool IsLowercaseSha256(string? value)
    {
        // For example, 64 characters of "0a" repeated pass, while the same string with one
        // uppercase "A" fails.
        return value is { Length: 64 } && value.All(static character =>
            character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }
}
