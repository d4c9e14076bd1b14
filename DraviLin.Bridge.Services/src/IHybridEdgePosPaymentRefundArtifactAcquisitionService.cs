using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Bundles a payment refund or reversal runs on: the cached, exact set for the command path and a
/// detached warm-up that may reach the cloud.
/// </summary>
internal interface IHybridEdgePosPaymentRefundArtifactAcquisitionService
{
    Task<HybridEdgePosPaymentRefundArtifactAcquisitionResult> AcquireCachedWithExactCashShiftSnapshotAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        HybridEdgeExactCashShiftSnapshotArtifactV2 cashShiftSnapshot,
        CancellationToken cancellationToken);

    Task WarmDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string currentUserId,
        HybridEdgePosCommandDescriptorV2 descriptor,
        ReadOnlyMemory<byte> canonicalPayload,
        CancellationToken cancellationToken);
}
