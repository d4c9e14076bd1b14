/*
 * Fetches and verifies the three edge bundles that a delivery lifecycle command needs, and turns
 * each one into a dispatch pin. The descriptor, node id, user id and request scope are checked
 * before any fetch. Each bundle type is then fetched either live or from cache only, its canonical
 * payload is verified, and a pin is built from the verified hashes and generation. A lease
 * rotation returned by one fetch is carried into the next request, so fetch order matters, and the
 * first failure ends the run with a reason naming the bundle.
 */
using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Pins are present only when IsAvailable is true. Failed carries a reason, while the shared
/// Unavailable value leaves FailureReason null.
/// </summary>
internal sealed record HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2(
    bool IsAvailable,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    string? FailureReason = null)
{
    internal static readonly HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2 Unavailable =
        new(false, ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty);

    internal static HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2 Failed(string reason)
        => new(false, ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty, reason);
}

internal interface IHybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns Unavailable, so an implementer without a cache path reports no pins
    /// and no reason instead of throwing.
    /// </summary>
    Task<HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2.Unavailable);
}

internal sealed class HybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2
    : IHybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2
{
    /// <summary>
    /// Bundles are fetched in this order, and a descriptor must list exactly these types in the
    /// same order, so reordering or adding one changes both the fetch sequence and which
    /// descriptors pass.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableArray.Create(
        "pos-bootstrap-v1",
        "pos-floor-v2",
        "pos-inventory-order-lifecycle-catalog-v2");

    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosDeliveryLifecycleArtifactAcquisitionServiceV2(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public Task<HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: false,
            cancellationToken);
    }

    public Task<HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: true,
            cancellationToken);
    }

    private async Task<HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2> AcquireCoreAsync(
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

        // Every failed check here gives the same reason. The node id must be non-blank and at most
        // 128 characters, and the user id must be a non-empty GUID in hyphenated D form. The
        // request's user scope hash must equal, ordinally, the hash computed from that GUID, and
        // the request must be valid for every required bundle type.
        if (!IsSupportedDescriptor(descriptor)
            || string.IsNullOrWhiteSpace(nodeId)
            || nodeId.Length > 128
            || !Guid.TryParseExact(currentUserId, "D", out var principalUserId)
            || principalUserId == Guid.Empty
            || !string.Equals(
                request.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(principalUserId),
                StringComparison.Ordinal)
            || RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2.Failed(
                "request_scope_invalid");
        }

        // The capacity equals the number of required types, and the loop either adds one pin per
        // type or returns early, so MoveToImmutable at the end always sees a full builder.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(RequiredBundleTypes.Length);
        // This is replaced after each lease rotation, so later bundles are fetched and verified
        // with the newest lease token, while the pin fields still come from the caller's original
        // request.
        var effectiveRequest = request;
        foreach (var bundleType in RequiredBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                result = cacheOnly
                    ? await _acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false)
                    : await _acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller instead of becoming a failure result.
                throw;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                // Other exceptions, apart from the three filtered above, become a failure naming
                // the bundle and the exception type. For example, an IOException on the floor
                // fetch gives "pos-floor-v2:exception:IOException".
                return HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2.Failed(
                    bundleType + ":exception:" + exception.GetType().Name);
            }

            if (!result.IsAvailable)
                return HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2.Failed(bundleType + ":" + result.Reason);
            // The payload must verify against the request used for this fetch, must yield an
            // envelope, and must come with a generation id; without any of these the whole
            // acquisition fails.
            if (!HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                    result,
                    effectiveRequest,
                    bundleType,
                    out var envelope,
                    out var payloadBytes)
                || envelope is null
                || result.GenerationId is not string generationId)
            {
                return HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2.Failed(
                    bundleType + ":verified_payload_invalid");
            }

            try
            {
                // The checked cast throws OverflowException when BusinessId is outside the int
                // range, and nothing here turns that into a failure result.
                pins.Add(new HybridEdgeCommandDispatchBundlePinV2(
                    bundleType,
                    checked((int)request.BusinessId),
                    null,
                    request.UserScopeSha256,
                    request.RoleVersion,
                    nodeId,
                    request.LocalDeviceId,
                    generationId,
                    envelope.Manifest.SnapshotVersion,
                    envelope.PayloadSha256));
            }
            finally
            {
                // The pin keeps only the payload hash, so the raw bytes are wiped once the pin is
                // built, even if building it throws.
                CryptographicOperations.ZeroMemory(payloadBytes);
            }

            // The rotation is applied after the pin is recorded, so it affects only the next
            // bundle type.
            if (result.PrincipalLeaseRotation is { } rotation)
                effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
        }

        return new HybridEdgePosDeliveryLifecycleArtifactAcquisitionResultV2(
            true,
            pins.MoveToImmutable());
    }

    /// <summary>
    /// Only the registered descriptor instance for this command passes. Its fields must match the
    /// expected values and the registry lookup must return this very object, so an equal-valued
    /// copy fails the reference check.
    /// </summary>
    private static bool IsSupportedDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        return string.Equals(
                descriptor.CommandType,
                "delivery.lifecycle",
                StringComparison.Ordinal)
            && descriptor.CommandContractVersion == 2
            && string.Equals(
                descriptor.EngineVersion,
                "pos-delivery-lifecycle-kernel-v1",
                StringComparison.Ordinal)
            && descriptor.RequiredBundleTypes.SequenceEqual(RequiredBundleTypes, StringComparer.Ordinal)
            && ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType,
                    descriptor.CommandContractVersion,
                    descriptor.EngineVersion),
                descriptor);
    }
}
