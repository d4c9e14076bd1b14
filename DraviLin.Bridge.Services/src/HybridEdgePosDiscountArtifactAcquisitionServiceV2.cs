/*
 * Gathers the three bundles that a version-2 discount command needs, checks each one and turns it
 * into a dispatch pin, then reports success or a fixed reason code. AcquireAsync and
 * AcquireCachedAsync both go through AcquireCoreAsync and differ only in whether the underlying
 * acquisition is asked for cached copies. QueueDetachedWarmup runs the same entry checks and then
 * fetches the bundles in the background without waiting for them. Bundles are fetched in
 * RequiredBundleTypes order. When a fetch returns a principal lease rotation, every later fetch
 * uses a request that carries the rotated token.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using static System.Runtime.InteropServices.ImmutableCollectionsMarshal;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosDiscountArtifactAcquisitionResultV2(
    bool IsAvailable,
    string Reason,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins,
    HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation)
{
    internal const string AvailableReason = "edge_pos_discount_artifacts_available";
    internal const string InvalidRequestReason = "edge_pos_discount_artifact_request_invalid";
    internal const string ArtifactUnavailableReason = "edge_pos_discount_artifact_unavailable";
    internal const string ArtifactIntegrityInvalidReason = "edge_pos_discount_artifact_integrity_invalid";

    /// <summary>
    /// Accepts only the three failure reasons; passing AvailableReason or any other string throws,
    /// so an unavailable result can never carry the success code. Pins come back empty and rotation
    /// null, and callers that have already received a rotation attach it with a with-expression.
    /// </summary>
    internal static HybridEdgePosDiscountArtifactAcquisitionResultV2 Unavailable(string reason)
    {
        if (reason is not (
            ArtifactUnavailableReason
            or ArtifactIntegrityInvalidReason
            or InvalidRequestReason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        return new HybridEdgePosDiscountArtifactAcquisitionResultV2(
            false,
            reason,
            ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty,
            null);
    }

    /// <summary>
    /// Prints only the flag and the reason and masks the pins and the rotation, so logging a result
    /// does not write them out.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosDiscountArtifactAcquisitionResultV2)} {{ "
           + $"IsAvailable = {IsAvailable}, Reason = {Reason}, "
           + "BundlePins = [PROTECTED], PrincipalLeaseRotation = [REDACTED] }";
}

/// <summary>
/// The default bodies let an implementation leave out cache support: AcquireCachedAsync then
/// reports ArtifactUnavailableReason and QueueDetachedWarmup does nothing.
/// </summary>
internal interface IHybridEdgePosDiscountArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosDiscountArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken);

    Task<HybridEdgePosDiscountArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => Task.FromResult(HybridEdgePosDiscountArtifactAcquisitionResultV2.Unavailable(
            HybridEdgePosDiscountArtifactAcquisitionResultV2.ArtifactUnavailableReason));

    void QueueDetachedWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
    }
}

internal sealed class HybridEdgePosDiscountArtifactAcquisitionServiceV2 : IHybridEdgePosDiscountArtifactAcquisitionServiceV2
{
    /// <summary>
    /// Order matters twice. A descriptor's own list must match this one element by element in the
    /// same order, and the fetch order decides which requests get a rotated lease token.
    /// AsImmutableArray wraps the array without copying it.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes =
        AsImmutableArray(new[]
        {
            "pos-bootstrap-v1",
            "pos-floor-v2",
            "pos-discount-ledger-v1"
        });

    private readonly ILogger<HybridEdgePosDiscountArtifactAcquisitionServiceV2>? _logger;
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosDiscountArtifactAcquisitionServiceV2(
        ILocalNodeEdgeBundleAcquisition acquisition,
        ILogger<HybridEdgePosDiscountArtifactAcquisitionServiceV2>? logger = null,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _logger = logger;
        _simpleTrust = simpleTrust;
    }

    public Task<HybridEdgePosDiscountArtifactAcquisitionResultV2> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: false,
            cancellationToken);

    public Task<HybridEdgePosDiscountArtifactAcquisitionResultV2> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
        => AcquireCoreAsync(
            request,
            nodeId,
            currentUserId,
            descriptor,
            cacheOnly: true,
            cancellationToken);

    public void QueueDetachedWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // If these checks fail, the warmup is skipped silently, since there is no result to
        // return.
        if (!IsSupportedDescriptor(descriptor)
            || !IsCanonicalNodeId(nodeId)
            || !HybridEdgePosDiscountArtifactValidationV2.IsCurrentPrincipal(
                request,
                currentUserId))
        {
            return;
        }

        // Suppressing flow keeps the caller's ExecutionContext, including AsyncLocal values, out
        // of the background task; the scope closes when the method returns, after Task.Run has
        // started.
        using var suppressFlow = System.Threading.ExecutionContext.SuppressFlow();
        // The task is discarded and gets CancellationToken.None, so it is neither awaited nor
        // stopped by the caller's cancellation.
        _ = Task.Run(() => WarmDetachedAsync(request), System.Threading.CancellationToken.None);
    }

    private async Task<HybridEdgePosDiscountArtifactAcquisitionResultV2> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        // Every gate is checked before any fetch. For example, a request that is not valid for
        // "pos-floor-v2" returns InvalidRequestReason, even if the other two types would pass.
        if (!IsSupportedDescriptor(descriptor)
            || !IsCanonicalNodeId(nodeId)
            || !HybridEdgePosDiscountArtifactValidationV2.IsCurrentPrincipal(
                request,
                currentUserId)
            || RequiredBundleTypes.Any(bundleType =>
                !request.IsValidForBundleType(bundleType)))
        {
            return Unavailable(
                HybridEdgePosDiscountArtifactAcquisitionResultV2.InvalidRequestReason);
        }

        var effectiveRequest = request;
        HybridEdgePrincipalLeaseRotation? latestRotation = null;
        // Capacity is 3, one slot for each required bundle type.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(
            RequiredBundleTypes.Length);
        foreach (var bundleType in RequiredBundleTypes)
        {
            HybridEdgeBundleAcquisitionResult result;
            try
            {
                result = cacheOnly
                    ? await _acquisition.AcquireCachedAsync(
                        bundleType,
                        effectiveRequest,
                        cancellationToken).ConfigureAwait(false)
                    : await _acquisition.AcquireAsync(
                        bundleType,
                        effectiveRequest,
                        cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, rather than a reason code.
                throw;
            }
            catch
            {
                // Any other failure becomes ArtifactUnavailableReason, still carrying whatever
                // rotation earlier bundles in this loop returned.
                return Unavailable(
                    HybridEdgePosDiscountArtifactAcquisitionResultV2
                        .ArtifactUnavailableReason) with { PrincipalLeaseRotation = latestRotation };
            }

            var artifactResult = HybridEdgePosDiscountArtifactValidationV2.ValidateBundle(
                result,
                effectiveRequest,
                bundleType,
                nodeId,
                descriptor);
            if (!artifactResult.IsAvailable)
            {
                // The validation reason is passed straight through, and the result keeps the
                // latest rotation already received.
                return Unavailable(artifactResult.Reason) with { PrincipalLeaseRotation = latestRotation };
            }

            // Bundle and PayloadSha256 are dereferenced because a result that passed validation is
            // expected to carry both.
            pins.Add(HybridEdgePosDiscountArtifactValidationV2.CreatePin(
                bundleType,
                artifactResult.Bundle!,
                result,
                artifactResult.PayloadSha256!,
                _simpleTrust));
            // The latest rotation wins. If "pos-floor-v2" returns a rotation, the
            // "pos-discount-ledger-v1" fetch uses its token, and the final result reports that
            // rotation unless the ledger fetch returns a newer one.
            if (result.PrincipalLeaseRotation is { } rotation)
            {
                latestRotation = rotation;
                effectiveRequest = CreateRotatedRequest(effectiveRequest, rotation);
            }
        }

        return new HybridEdgePosDiscountArtifactAcquisitionResultV2(
            IsAvailable: true,
            Reason: HybridEdgePosDiscountArtifactAcquisitionResultV2.AvailableReason,
            BundlePins: pins.ToImmutable(),
            PrincipalLeaseRotation: latestRotation);
    }

    /// <summary>
    /// Walks the bundle types in the same order and threads rotated tokens the same way, but checks
    /// nothing, keeps no results, and stops at the first exception.
    /// </summary>
    private async Task WarmDetachedAsync(HybridEdgeBundleAcquisitionRequest request)
    {
        var effectiveRequest = request;
        foreach (var bundleType in RequiredBundleTypes)
        {
            try
            {
                // The callback passed here does nothing.
                var result = await _acquisition.AcquireDetachedAsync(
                        bundleType,
                        effectiveRequest,
                        static _ => { },
                        CancellationToken.None)
                    .ConfigureAwait(false);
                if (result.PrincipalLeaseRotation is { } rotation)
                {
                    effectiveRequest = CreateRotatedRequest(
                        effectiveRequest,
                        rotation);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                break;
            }
        }
    }

    private static HybridEdgePosDiscountArtifactAcquisitionResultV2 Unavailable(string reason)
        => HybridEdgePosDiscountArtifactAcquisitionResultV2.Unavailable(reason);

    /// <summary>
    /// Field checks come first. The descriptor must then be the very instance the registry returns
    /// for its type, contract version and engine version, so a copy with equal values is rejected.
    /// Registry lookups that throw ArgumentException or InvalidOperationException count as
    /// unsupported.
    /// </summary>
    private static bool IsSupportedDescriptor(
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        if (descriptor.CommandType is not ("order.discount-applied" or "order.discount-reversed")
            || descriptor.CommandContractVersion != 2
            || !string.Equals(
                descriptor.EngineVersion,
                "pos-kernel-v11",
                StringComparison.Ordinal)
            || !descriptor.RequiredBundleTypes.SequenceEqual(
                RequiredBundleTypes,
                StringComparer.Ordinal))
        {
            return false;
        }

        try
        {
            return ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType,
                    descriptor.CommandContractVersion,
                    descriptor.EngineVersion),
                descriptor);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Requires a non-blank id of at most 128 characters, with no leading or trailing whitespace
    /// and no control characters; " node-1" fails the trim comparison.
    /// </summary>
    private static bool IsCanonicalNodeId(string? nodeId)
        => !string.IsNullOrWhiteSpace(nodeId)
           && nodeId.Length <= 128
           && string.Equals(nodeId, nodeId.Trim(), StringComparison.Ordinal)
           && nodeId.All(character => !char.IsControl(character));

    private static HybridEdgeBundleAcquisitionRequest CreateRotatedRequest(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation rotation)
        => request.WithPrincipalLease(rotation.Token);
}
