/*
 * Acquires the three bundles that the kitchen item workflow command depends on, and turns each one
 * into a dispatch pin that records its generation, snapshot version and payload hash. The two
 * public entry points differ only in whether bundles may be fetched or must come from cache.
 * Checks run before any fetch: the descriptor, the node id, the user id and its scope hash, and
 * the request's validity for each bundle type. Bundles are fetched one at a time in a fixed order.
 * A lease rotation returned by one fetch is carried into the next request, and any failure except
 * cancellation yields Unavailable.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2 : IHybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2
{
    /// <summary>
    /// The order matters: descriptors must list these types in exactly this order to pass the
    /// SequenceEqual check, and bundles are fetched and pinned in this order.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableCollectionsMarshal.AsImmutableArray(new[]
    {
        "pos-bootstrap-v1",
        "pos-floor-v2",
        "pos-inventory-order-lifecycle-catalog-v2"
    });
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2(ILocalNodeEdgeBundleAcquisition acquisition)
        => _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));

    public Task<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string? expectedKitchenSnapshotSha256,
        CancellationToken cancellationToken)
        => AcquireCoreAsync(request, nodeId, currentUserId, descriptor, expectedKitchenSnapshotSha256, cacheOnly: false, cancellationToken);

    public Task<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string? expectedKitchenSnapshotSha256,
        CancellationToken cancellationToken)
        => AcquireCoreAsync(request, nodeId, currentUserId, descriptor, expectedKitchenSnapshotSha256, cacheOnly: true, cancellationToken);

    private async Task<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        string? expectedKitchenSnapshotSha256,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(descriptor);
        cancellationToken.ThrowIfCancellationRequested();
        // The user id must be a hyphenated 36-character GUID (format "D"), so a braced form or an
        // all-zero GUID is refused; a node id of 129 characters is also refused.
        if (!IsSupportedDescriptor(descriptor)
            || string.IsNullOrWhiteSpace(nodeId)
            || nodeId.Length > 128
            || !Guid.TryParseExact(currentUserId, "D", out var currentGuid)
            || currentGuid == Guid.Empty
            || !string.Equals(request.UserScopeSha256, Edge.Contracts.Bundles.EdgeUserScopeV1.ComputeSha256(currentGuid), StringComparison.Ordinal)
            || RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2.Unavailable;
        }

        // Capacity equals the bundle count because MoveToImmutable throws unless Count equals
        // Capacity; each loop pass either adds exactly one pin or returns early.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(RequiredBundleTypes.Length);
        var effectiveRequest = request;
        foreach (var bundleType in RequiredBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                result = cacheOnly
                    ? await _acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken).ConfigureAwait(false)
                    : await _acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so callers see it as cancellation rather than as an
                // unavailable result.
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
            {
                // Any other failure becomes Unavailable, except out-of-memory, stack overflow and
                // access violation, which propagate.
                return HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2.Unavailable;
            }
            // A bundle counts only if it is available, its canonical payload extracts against the
            // current request, and it carries both an envelope and a generation id.
            if (!result.IsAvailable
                || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(result, effectiveRequest, bundleType, out var envelope, out var payloadBytes)
                || envelope is null || result.GenerationId is not { } generationId)
                return HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2.Unavailable;
            try
            {
                // The checked cast throws OverflowException when BusinessId is outside the int
                // range; there is no catch here, so that exception propagates instead of becoming
                // Unavailable.
                pins.Add(new HybridEdgeCommandDispatchBundlePinV2(bundleType, checked((int)request.BusinessId), null,
                    request.UserScopeSha256, request.RoleVersion, nodeId, request.LocalDeviceId, generationId,
                    envelope.Manifest.SnapshotVersion, envelope.PayloadSha256));
            }
            finally { CryptographicOperations.ZeroMemory(payloadBytes); }
            // A rotated lease token replaces the one in the request for every later bundle fetch
            // in this loop.
            var rotation = result.PrincipalLeaseRotation;
            if (rotation is not null)
                effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
        }
        return new HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2(true, pins.MoveToImmutable());
    }

    /// <summary>
    /// Besides matching the fixed command type, version, engine and bundle list, the descriptor
    /// must be the very instance held by the registry, so an equal copy is rejected.
    /// </summary>
    private static bool IsSupportedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
        => string.Equals(descriptor.CommandType, "kitchen.item-workflow", StringComparison.Ordinal)
        && descriptor.CommandContractVersion == 1
        && string.Equals(descriptor.EngineVersion, "pos-kitchen-item-workflow-kernel-v1", StringComparison.Ordinal)
        && descriptor.RequiredBundleTypes.SequenceEqual(RequiredBundleTypes, StringComparer.Ordinal)
        && ReferenceEquals(HybridEdgePosCommandRegistryV2.Require(descriptor.CommandType, descriptor.CommandContractVersion, descriptor.EngineVersion), descriptor);
}
