/*
 * Lets a local node obtain verified edge bundles. Only AcquireCachedPaymentPairAsync,
 * ReadLocalPaymentPolicyAsync and AcquirePosBootstrapAsync have no body. Every other member has a
 * default that reports an unavailable result, returns a neutral value, or forwards to a narrower
 * overload, so an implementer overrides only what it supports. Calls forward in chains:
 * AcquireDetachedAsync passes to the observer overload of AcquireAsync, which drops the observer
 * and calls the plain AcquireAsync. The pinned helpers acquire a bundle first and keep it only
 * when its identity matches what the caller expects.
 */
using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Failure results carry a short reason code through HybridEdgeBundleAcquisitionResult.Unavailable
/// instead of throwing.
/// </summary>
internal interface ILocalNodeEdgeBundleAcquisition
{
    Task<IReadOnlyDictionary<string, HybridEdgeBundleAcquisitionResult>> AcquireCachedPaymentPairAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken);

    Task<HybridEdgeBundleAcquisitionResult> ReadLocalPaymentPolicyAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken);

    Task<HybridEdgeBundleAcquisitionResult> AcquirePosBootstrapAsync(
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// By default no refresh failures are recorded for any business, so an empty array comes back
    /// rather than null.
    /// </summary>
    IReadOnlyList<HybridEdgeCloudBundleRefreshFailure> ReadCloudRefreshFailures(long businessId)
        => Array.Empty<HybridEdgeCloudBundleRefreshFailure>();

    /// <summary>
    /// The default body does nothing, so reported failures are not kept unless an implementation
    /// overrides this.
    /// </summary>
    void NoteReadBaseRefreshFailure(long businessId, string bundleType, string reason)
    {
    }

    /// <summary>
    /// By default this never reports a back-off for any bundle type or request.
    /// </summary>
    bool IsCloudRefreshBackingOff(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
        => false;

    HybridEdgeCloudRefreshKeyState ReadCloudRefreshKeyState(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
        => HybridEdgeCloudRefreshKeyState.Unknown;

    /// <summary>
    /// A null result means no forced failure reason is set; this is the default for every bundle
    /// type.
    /// </summary>
    string? ReadForcedRefreshFailureReason(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request)
        => null;

    /// <summary>
    /// Reads through AcquireCachedAsync and keeps the cached result only if it is available and its
    /// manifest PayloadSha256 equals the expected hash. String == compares ordinally. A missing
    /// envelope gives null, which never matches a non-null hash. For example, a cached hash "ab"
    /// against expected "AB" yields the pinned-generation-unavailable result. Unlike
    /// AcquirePinnedAsync, this does not check the generation id.
    /// </summary>
    async Task<HybridEdgeBundleAcquisitionResult> AcquireCachedPayloadAsync(
        string bundleType,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        var cached = await AcquireCachedAsync(bundleType, request, cancellationToken)
            .ConfigureAwait(false);

        return cached.IsAvailable
            && cached.VerifiedEnvelope?.Manifest.PayloadSha256
                == expectedPayloadSha256
            ? cached
            : HybridEdgeBundleAcquisitionResult.Unavailable(
                "edge_bundle_pinned_generation_unavailable");
    }

    /// <summary>
    /// Pins the fixed type "pos-catalog-v1". The default AcquireAsync only serves
    /// "pos-bootstrap-v1", so without an override this always ends as
    /// pinned-generation-unavailable.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireCatalogSnapshotAsync(
        string expectedGenerationId,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => AcquirePinnedAsync(
            "pos-catalog-v1",
            expectedGenerationId,
            expectedPayloadSha256,
            request,
            cancellationToken);

    Task<HybridEdgeBundleAcquisitionResult> ReadLocalCurrentCashSeedAsync(
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
            "edge_bundle_verified_cache_unavailable"));

    /// <summary>
    /// Several defaults below fall back to this cache read, so overriding it changes all of them.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
            "edge_bundle_verified_cache_unavailable"));

    Task<HybridEdgeBundleAcquisitionResult> AcquireCachedNodePrintSettingsAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
            "edge_bundle_verified_cache_unavailable"));

    /// <summary>
    /// By default there is no sibling hydration, and this is a plain cache read.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireCachedOrHydrateSiblingManifestAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => AcquireCachedAsync(bundleType, request, cancellationToken);

    /// <summary>
    /// By default this does not wait on any in-flight work and simply reads the cache.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireCachedAfterInFlightAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => AcquireCachedAsync(bundleType, request, cancellationToken);

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "POS-bootstrap-v1" gets
    /// edge_bundle_type_unsupported.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => string.Equals(
            bundleType,
            "pos-bootstrap-v1",
            StringComparison.Ordinal)
            ? AcquirePosBootstrapAsync(request, cancellationToken)
            : Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
                "edge_bundle_type_unsupported"));

    /// <summary>
    /// The default ignores producerFlightObserver, so the observer is never invoked unless this is
    /// overridden.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task>? producerFlightObserver,
        CancellationToken cancellationToken)
        => AcquireAsync(bundleType, request, cancellationToken);

    /// <summary>
    /// By default a detached acquire behaves exactly like an attached one.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> AcquireDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task>? producerFlightObserver,
        CancellationToken cancellationToken)
        => AcquireAsync(
            bundleType,
            request,
            producerFlightObserver,
            cancellationToken);

    /// <summary>
    /// With no override, every refresh overload ends here with edge_bundle_refresh_unavailable.
    /// </summary>
    Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgeBundleAcquisitionResult.Unavailable(
            "edge_bundle_refresh_unavailable"));

    Task<HybridEdgeBundleAcquisitionResult> RefreshAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task>? producerFlightObserver,
        CancellationToken cancellationToken)
        => RefreshAsync(bundleType, request, cancellationToken);

    Task<HybridEdgeBundleAcquisitionResult> RefreshDetachedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        Action<Task>? producerFlightObserver,
        CancellationToken cancellationToken)
        => RefreshAsync(
            bundleType,
            request,
            producerFlightObserver,
            cancellationToken);

    /// <summary>
    /// The default returns null rather than an empty set.
    /// </summary>
    Task<IReadOnlySet<string>?> ReadHeldReadScopesAsync(
        long businessId,
        IReadOnlyCollection<string> bundleTypes,
        CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlySet<string>?>(null);

    /// <summary>
    /// Both the generation id and the manifest payload hash must match ordinally. For example,
    /// generation "g2" with the right hash still fails when "g1" is expected. The result is then
    /// replaced by edge_bundle_pinned_generation_unavailable, and the original reason is dropped.
    /// </summary>
    async Task<HybridEdgeBundleAcquisitionResult> AcquirePinnedAsync(
        string bundleType,
        string expectedGenerationId,
        string expectedPayloadSha256,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        var acquired = await AcquireAsync(bundleType, request, cancellationToken)
            .ConfigureAwait(false);

        return acquired.IsAvailable
            && string.Equals(
                acquired.GenerationId,
                expectedGenerationId,
                StringComparison.Ordinal)
            && string.Equals(
                acquired.VerifiedEnvelope?.Manifest.PayloadSha256,
                expectedPayloadSha256,
                StringComparison.Ordinal)
                ? acquired
                : HybridEdgeBundleAcquisitionResult.Unavailable(
                    "edge_bundle_pinned_generation_unavailable");
    }
}
