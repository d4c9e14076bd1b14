/*
 * Gathers the five bundles a POS order refund needs and turns each one into a pin plus a runtime
 * artifact, or reports the whole set as unavailable. Both public entry points share one core
 * routine, which differs only in whether the injected acquisition is asked for cached data. In
 * cached mode the payment policy bundle is read from the node's local policy store instead. The
 * core first rejects unsupported descriptors, bad node or user ids, and scope mismatches. It then
 * walks the bundle types in order, passing any principal lease rotation returned by one bundle
 * into the request for the next. Failures after validation yield Unavailable rather than a partial
 * set, except cancellation and a few fatal runtime exceptions, which propagate.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Durable outcome of the generation-coherent exact refund bundle acquisition.
/// </summary>
internal sealed record HybridEdgePosOrderRefundArtifactAcquisitionResultV2(
    bool IsAvailable,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    ImmutableArray<PosOrderRefundRuntimeArtifact> RuntimeArtifacts,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation = null)
{
    /// <summary>
    /// Shared sentinel returned by every rejection path: its arrays are empty and it carries no
    /// lease rotation, so a partially filled set of pins is never handed out.
    /// </summary>
    internal static readonly HybridEdgePosOrderRefundArtifactAcquisitionResultV2 Unavailable =
        new(false, [], [], null);
}

/// <summary>
/// The default body of AcquireCachedAsync returns Unavailable, so an implementation that does not
/// override it reports that nothing can be acquired from cache.
/// </summary>
internal interface IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    /// <summary>
    /// Acquires the exact offline artifact set without opening the bounded cloud/peer wait surface. Signed
    /// immutable node/admin generations and the node's own offline payment policy are tried before the normal
    /// server acquisition path.
    /// </summary>
    public Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgePosOrderRefundArtifactAcquisitionResultV2.Unavailable);
}

internal sealed class HybridEdgePosOrderRefundArtifactAcquisitionServiceV2 : IHybridEdgePosOrderRefundArtifactAcquisitionServiceV2
{
    /// <summary>
    /// Order matters twice: bundles are fetched in this order, and IsSupportedDescriptor compares
    /// it element by element with the descriptor's list, so reordering here rejects every
    /// descriptor whose list is not reordered the same way.
    /// </summary>
    internal static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableArray.Create(
        "pos-bootstrap-v1",
        "pos-floor-v2",
        "pos-payment-policy-v1",
        "pos-payment-reversal-targets-v2",
        "pos-inventory-order-lifecycle-catalog-v2");

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosOrderRefundArtifactAcquisitionServiceV2(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public async Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        // Delegates with cacheOnly false, so every bundle, including the payment policy, goes
        // through the injected acquisition's normal path.
        return await AcquireCoreAsync(
                request, nodeId, currentUserId, descriptor, cacheOnly: false, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        // Delegates with cacheOnly true; see the routing in the private
        // AcquireRequiredBundleAsync.
        return await AcquireCoreAsync(
                request, nodeId, currentUserId, descriptor, cacheOnly: true, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<HybridEdgePosOrderRefundArtifactAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        cancellationToken.ThrowIfCancellationRequested();

        // Rejects the call without throwing unless the following all hold: nodeId is non-blank and
        // at most 128 characters; currentUserId parses as a hyphenated "D" GUID (8-4-4-4-12 hex
        // digits) other than Guid.Empty; the request's user scope hash equals the hash computed
        // from that GUID under ordinal comparison; and the request is valid for each required
        // bundle type.
        if (!IsSupportedDescriptor(descriptor) || string.IsNullOrWhiteSpace(nodeId) || nodeId.Length > 128
            || !Guid.TryParseExact(currentUserId, "D", out var principalUserId)
            || principalUserId == Guid.Empty
            || !string.Equals(
                request.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(principalUserId),
                StringComparison.Ordinal)
            || RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return HybridEdgePosOrderRefundArtifactAcquisitionResultV2.Unavailable;
        }

        // Capacity equals the bundle count because MoveToImmutable requires Count to equal
        // Capacity. That holds here since the loop either adds one entry per bundle type or
        // returns early.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(RequiredBundleTypes.Length);
        var runtimeArtifacts = ImmutableArray.CreateBuilder<PosOrderRefundRuntimeArtifact>(RequiredBundleTypes.Length);
        // Starts as the caller's request and is replaced after each lease rotation, so later
        // bundles are requested with the newest lease token.
        var effectiveRequest = request;
        HybridEdgePrincipalLeaseRotation? latestRotation = null;

        foreach (var bundleType in RequiredBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                result = await AcquireRequiredBundleAsync(
                        bundleType, effectiveRequest, cacheOnly, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it as cancellation rather than as an
                // unavailable bundle set.
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException
                                       and not AccessViolationException)
            {
                return HybridEdgePosOrderRefundArtifactAcquisitionResultV2.Unavailable;
            }
            // A bundle counts only if it is available, its canonical payload extracts against the
            // current effective request and bundle type, an envelope came back, and the result
            // names a generation id.
            if (!result.IsAvailable
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    result, effectiveRequest, bundleType,
                    out var envelope, out var payload)
                || envelope is null
                || result.GenerationId is not { } generationId)
            {
                return HybridEdgePosOrderRefundArtifactAcquisitionResultV2.Unavailable;
            }

            try
            {
                // The checked cast throws OverflowException when BusinessId does not fit in an
                // int. That throw is outside the try/catch above, so it propagates instead of
                // becoming Unavailable, while the finally still clears the payload. Scope, role
                // and device come from the original request, not the rotated one.
                var pin = new HybridEdgeCommandDispatchBundlePinV2(
                    bundleType: bundleType,
                    businessId: checked((int)request.BusinessId),
                    branchId: null,
                    userScopeSha256: request.UserScopeSha256,
                    roleVersion: request.RoleVersion,
                    nodeId: nodeId,
                    deviceId: request.LocalDeviceId,
                    generationId: generationId,
                    snapshotVersion: envelope.Manifest.SnapshotVersion,
                    payloadSha256: envelope.PayloadSha256);
                pins.Add(pin);
                // ImmutableArray.CreateRange copies the payload bytes, so the artifact keeps its
                // own copy after the buffer is zeroed below.
                runtimeArtifacts.Add(new PosOrderRefundRuntimeArtifact(
                    pin, ImmutableArray.CreateRange(payload), envelope.Manifest.IssuedAtUtc));
            }
            finally
            {
                // Clears the extracted payload buffer whether or not the pin and artifact were
                // built successfully.
                CryptographicOperations.ZeroMemory(payload);
            }
            // The newest rotation wins. For example, if only the floor bundle returns a rotation,
            // the remaining three bundles are requested with its token, and it is the rotation
            // returned to the caller.
            if (result.PrincipalLeaseRotation is { } rotation)
            {
                latestRotation = rotation;
                effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
            }
        }

        // Reached only after all five bundles produced a pin and an artifact.
        return new HybridEdgePosOrderRefundArtifactAcquisitionResultV2(
            true, pins.MoveToImmutable(), runtimeArtifacts.MoveToImmutable(), latestRotation);
    }

    /// <summary>
    /// Exact-generation refunds must consume the same immutable node-signed policy bytes that were used for
    /// sale/checkout admission. Its SQLite cache check is local; there is no peer or Admin Hub wait on the
    /// one-second transactional command path.
    /// </summary>
    internal Task<HybridEdgeBundleAcquisitionResult> AcquireRequiredBundleAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => AcquireRequiredBundleAsync(bundleType, request, cacheOnly: false, cancellationToken);

    internal Task<HybridEdgeBundleAcquisitionResult> AcquireCachedRequiredBundleAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
        => AcquireRequiredBundleAsync(bundleType, request, cacheOnly: true, cancellationToken);

    /// <summary>
    /// Routing: cached mode reads the payment policy through ReadLocalPaymentPolicyAsync and the
    /// other bundle types through AcquireCachedAsync. Non-cached mode sends every type, the policy
    /// included, to AcquireAsync.
    /// </summary>
    private Task<HybridEdgeBundleAcquisitionResult> AcquireRequiredBundleAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        bool cacheOnly,
        CancellationToken cancellationToken)
        => cacheOnly && bundleType == "pos-payment-policy-v1"
            ? _acquisition.ReadLocalPaymentPolicyAsync(request, cancellationToken)
            : cacheOnly
                ? _acquisition.AcquireCachedAsync(bundleType, request, cancellationToken)
                : _acquisition.AcquireAsync(bundleType, request, cancellationToken);

    private static bool IsSupportedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Besides the exact type, version, engine, bundle list and offline-admission checks, the
        // descriptor must be the same instance the registry returns for those keys, so an equal
        // but separately constructed descriptor fails.
        return descriptor.CommandType == "order.refunded"
               && descriptor.CommandContractVersion == 1
               && descriptor.EngineVersion == "pos-order-refund-kernel-v1"
               && descriptor.RequiredBundleTypes.SequenceEqual(RequiredBundleTypes, StringComparer.Ordinal)
               && descriptor.OfflineAdmissionEnabled
               && ReferenceEquals(
                   HybridEdgePosCommandRegistryV2.Require(
                       descriptor.CommandType, descriptor.CommandContractVersion, descriptor.EngineVersion),
                   descriptor);
    }
}
