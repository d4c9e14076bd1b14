/*
 * Fetches a "pos-catalog-v1" bundle through the local-node acquisition service and turns it into a
 * PosCatalogSnapshot. The fetch is fresh, cache-only or pinned to a generation and digest.
 * AcquireCoreAsync validates the result in a fixed order: availability, integrity fields, byte
 * equality with the verified envelope's canonical response, exact scope, then payload mapping.
 * Each failed stage logs and returns Unavailable with its own reason code instead of throwing;
 * only a null request, cancellation and unlisted exception types escape. QueueDetachedWarmup
 * starts a separate fire-and-forget fetch whose outcome is never observed.
 */
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using System.Security.Cryptography;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosCatalogSnapshotProvider
{
    /// <summary>
    /// Passed to every acquisition call and compared ordinally against a dispatch pin's BundleType
    /// and the manifest's BundleType.
    /// </summary>
    private const string PosCatalogBundleType = "pos-catalog-v1";

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly ILogger<HybridEdgePosCatalogSnapshotProvider> _logger;

    /// <summary>
    /// The acquisition service is required. A missing logger becomes NullLogger, so the logging
    /// calls below never need null checks.
    /// </summary>
    internal HybridEdgePosCatalogSnapshotProvider(
        ILocalNodeEdgeBundleAcquisition acquisition,
        ILogger<HybridEdgePosCatalogSnapshotProvider>? logger = null)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _logger = logger ?? NullLogger<HybridEdgePosCatalogSnapshotProvider>.Instance;
    }

    internal async Task<HybridEdgePosCatalogSnapshotResult> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return await AcquireCoreAsync(request, null, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<HybridEdgePosCatalogSnapshotResult> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        return await AcquireCoreAsync(request, null, cancellationToken, cacheOnly: true).ConfigureAwait(false);
    }

    /// <summary>
    /// SuppressFlow keeps the caller's ExecutionContext, such as AsyncLocal values, out of the
    /// queued work, and disposing it restores flow once Task.Run has queued. The task is discarded
    /// and gets CancellationToken.None, so the caller can neither await nor cancel it.
    /// </summary>
    internal void QueueDetachedWarmup(HybridEdgeBundleAcquisitionRequest request)
    {
        using var flowControl = System.Threading.ExecutionContext.SuppressFlow();
        _ = Task.Run(() => WarmDetachedAsync(request), CancellationToken.None);
    }

    internal async Task<HybridEdgePosCatalogSnapshotResult> AcquirePinnedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeCommandDispatchBundlePinV2 pin,
        CancellationToken cancellationToken)
    {
        return await AcquireCoreAsync(request, pin, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HybridEdgePosCatalogSnapshotResult> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeCommandDispatchBundlePinV2? pin,
        CancellationToken cancellationToken,
        bool cacheOnly = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        // A pin for a different bundle type is rejected before any acquisition call and reuses the
        // unavailable reason code.
        if (pin is not null
            && !string.Equals(pin.BundleType, PosCatalogBundleType, StringComparison.Ordinal))
        {
            return HybridEdgePosCatalogSnapshotResult.Unavailable("edge_pos_catalog_acquisition_unavailable");
        }

        // With no pin, cacheOnly picks AcquireCachedAsync over AcquireAsync. With a pin,
        // AcquirePinnedAsync receives its generation id and payload digest, and cacheOnly is not
        // consulted.
        HybridEdgeBundleAcquisitionResult acquired = pin is null
            ? cacheOnly
                ? await _acquisition.AcquireCachedAsync(
                    PosCatalogBundleType,
                    request,
                    cancellationToken).ConfigureAwait(false)
                : await _acquisition.AcquireAsync(
                    PosCatalogBundleType,
                    request,
                    cancellationToken).ConfigureAwait(false)
            : await _acquisition.AcquirePinnedAsync(
                PosCatalogBundleType,
                pin.GenerationId,
                pin.PayloadSha256,
                request,
                cancellationToken).ConfigureAwait(false);
        // Checked again after the await so cancellation during acquisition throws rather than
        // yielding a result.
        cancellationToken.ThrowIfCancellationRequested();
        if (!acquired.IsAvailable)
        {
            _logger.LogWarning(
                "Hybrid Edge POS catalog acquisition was unavailable. Reason={Reason}, Source={Source}, Freshness={Freshness}",
                acquired.Reason,
                acquired.Source,
                acquired.Freshness);
            return HybridEdgePosCatalogSnapshotResult.Unavailable(
                "edge_pos_catalog_acquisition_unavailable");
        }

        // The patterns bind envelope, source, freshness and generationId for later use. A missing
        // field, a blank ETag, a generation id that is not 64 lowercase hex, or response bytes
        // differing from the envelope's canonical rendering all produce the same integrity reason
        // code.
        if (acquired.VerifiedEnvelope is not { } envelope
            || acquired.Source is not { } source
            || acquired.Freshness is not { } freshness
            || string.IsNullOrWhiteSpace(acquired.ETag)
            || acquired.GenerationId is not { } generationId
            || !IsLowercaseSha256(generationId)
            || !ResponseMatchesVerifiedEnvelope(acquired, envelope))
        {
            _logger.LogWarning(
                "Hybrid Edge POS catalog acquisition failed integrity validation. " +
                "AcquisitionReason={Reason}, HasEnvelope={HasEnvelope}, Source={Source}, Freshness={Freshness}",
                acquired.Reason,
                acquired.VerifiedEnvelope is not null,
                acquired.Source,
                acquired.Freshness);
            return HybridEdgePosCatalogSnapshotResult.Unavailable(
                "edge_pos_catalog_integrity_invalid");
        }

        // Scope failures get their own reason code, separate from integrity failures.
        if (!MatchesRequestedScope(envelope.Manifest, request))
        {
            _logger.LogWarning(
                "Hybrid Edge POS catalog acquisition failed exact scope validation.");
            return HybridEdgePosCatalogSnapshotResult.Unavailable(
                "edge_pos_catalog_scope_invalid");
        }

        // Declared outside the try so the finally block can wipe whatever was decoded.
        byte[]? canonicalPayload = null;
        PosCatalogSnapshot snapshot;
        try
        {
            canonicalPayload = envelope.DecodeCanonicalPayloadUtf8();
            // The checked cast throws OverflowException for a BusinessId beyond int range, which
            // the filter below treats as a bad payload.
            snapshot = PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                canonicalPayload,
                envelope.PayloadSha256,
                checked((int)request.BusinessId),
                request.UserScopeSha256,
                request.RoleVersion);
        }
        catch (Exception exception) when (IsFailClosedPayloadException(exception))
        {
            // Mapping exceptions supply their own code; every other filtered exception type is
            // logged as "catalog-payload-unexpected". Exception types outside the filter
            // propagate, although the finally block still runs.
            var failureCode = exception is PosCatalogSnapshotMappingException mappingException
                ? mappingException.Code
                : "catalog-payload-unexpected";
            _logger.LogWarning(
                "Hybrid Edge POS catalog payload mapping failed closed. " +
                "ExceptionType={ExceptionType}, FailureCode={FailureCode}",
                exception.GetType().Name,
                failureCode);
            return HybridEdgePosCatalogSnapshotResult.Unavailable(
                "edge_pos_catalog_payload_invalid");
        }
        finally
        {
            // Stays null when decoding itself threw. Otherwise the decoded buffer is zeroed
            // whether mapping succeeded or failed.
            if (canonicalPayload is not null)
            {
                CryptographicOperations.ZeroMemory(canonicalPayload);
            }
        }

        return HybridEdgePosCatalogSnapshotResult.Available(
            snapshot,
            source,
            freshness,
            acquired.ETag,
            envelope.Manifest.SnapshotVersion,
            generationId,
            acquired.PrincipalLeaseRotation);
    }

    /// <summary>
    /// Uses a no-op callback and CancellationToken.None, and discards the result. Cancellation and
    /// most exceptions are swallowed so the detached task never faults; out-of-memory,
    /// stack-overflow and access-violation exceptions are left out of the filter and fault it.
    /// </summary>
    private async Task WarmDetachedAsync(HybridEdgeBundleAcquisitionRequest request)
    {
        try
        {
            _ = await _acquisition.AcquireDetachedAsync(
                PosCatalogBundleType,
                request,
                static _ => { },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (
            exception is not OutOfMemoryException
            and not StackOverflowException
            and not AccessViolationException)
        {
        }
    }

    /// <summary>
    /// Compares the received body bytes with the envelope's canonical JSON. FixedTimeEquals returns
    /// false on a length mismatch, and its running time does not depend on where equal-length
    /// inputs differ. The listed exceptions from rendering become a plain false.
    /// </summary>
    private static bool ResponseMatchesVerifiedEnvelope(
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        try
        {
            var canonicalResponse = envelope.GetCanonicalResponseJsonUtf8();
            return CryptographicOperations.FixedTimeEquals(
                acquired.CanonicalResponseBodyUtf8.Span,
                canonicalResponse);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires an exact match on bundle type, on a BusinessId within 1..int.MaxValue, on the user
    /// scope hash (ordinal) and on the role version. A BranchId on either side always fails, so
    /// only business-wide bundles pass. For example, a request with BusinessId 0 fails before the
    /// manifest is consulted.
    /// </summary>
    private static bool MatchesRequestedScope(
        EdgeBundleManifestV1 manifest,
        HybridEdgeBundleAcquisitionRequest request)
    {
        if (!string.Equals(manifest.BundleType, PosCatalogBundleType, StringComparison.Ordinal)
            || request.BusinessId <= 0
            || request.BusinessId > int.MaxValue
            || manifest.BusinessId != request.BusinessId
            || request.BranchId is not null
            || manifest.BranchId is not null
            || !string.Equals(
                manifest.UserScopeSha256,
                request.UserScopeSha256,
                StringComparison.Ordinal)
            || manifest.RoleVersion != request.RoleVersion)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// These exception types mean the payload is rejected as invalid; any other type propagates
    /// from AcquireCoreAsync.
    /// </summary>
    private static bool IsFailClosedPayloadException(Exception exception)
    {
        return exception is PosCatalogSnapshotMappingException
            or ArgumentException
            or InvalidOperationException
            or JsonException
            or NotSupportedException
            or OverflowException;
    }

    /// <summary>
    /// For example, 64 characters drawn from 0-9a-f pass, while one uppercase 'A' or a 63-character
    /// string fails.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
    {
        return value is not null
            && value.Length == 64
            && value.All(static character =>
                character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    }
}
