/*
 * Defines the contract for acquiring kitchen item workflow artifacts for a POS command, returning
 * either availability with bundle pins or the shared Unavailable result.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2(
    bool IsAvailable,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins)
{
    /// <summary>
    /// Shared result for the unavailable case, holding an empty, not default, pin array.
    /// </summary>
    internal static readonly HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2
        Unavailable = new(
            IsAvailable: false,
            BundlePins: ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty);
}

internal interface IHybridEdgePosKitchenItemWorkflowArtifactAcquisitionServiceV2
{
    Task<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2>
        AcquireAsync(
            HybridEdgeBundleAcquisitionRequest request,
            string nodeId,
            string currentUserId,
            HybridEdgePosCommandDescriptorV2 descriptor,
            string expectedKitchenSnapshotSha256,
            CancellationToken cancellationToken);

    /// <summary>
    /// Default implementation returns Unavailable without doing any work, so implementations that
    /// do not override it report no cached artifacts.
    /// </summary>
    Task<HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2>
        AcquireCachedAsync(
            HybridEdgeBundleAcquisitionRequest request,
            string nodeId,
            string currentUserId,
            HybridEdgePosCommandDescriptorV2 descriptor,
            string expectedKitchenSnapshotSha256,
            CancellationToken cancellationToken)
        => Task.FromResult(
            HybridEdgePosKitchenItemWorkflowArtifactAcquisitionResultV2
                .Unavailable);
}
