using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Acquires the signed bundles an order operational-state command (guest count, order note,
/// operational state) requires, with the same exact pinning as the order-item commands.
/// </summary>
internal sealed class HybridEdgePosOrderOperationalStateArtifactAcquisitionV1
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly HybridEdgePosOrderItemOptionsArtifactAcquisitionV1 _warmup;

    public HybridEdgePosOrderOperationalStateArtifactAcquisitionV1(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _warmup = new HybridEdgePosOrderItemOptionsArtifactAcquisitionV1(acquisition);
    }

    /// <summary>Reads the local cache only; null when any required bundle is missing or invalid.</summary>
    internal Task<HybridEdgePosOrderItemOptionsArtifactsV1?> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken) =>
        HybridEdgePosOrderItemOptionsArtifactAcquisitionV1.AcquireExactAsync(
            _acquisition,
            request,
            binding,
            descriptor,
            cacheOnly: true,
            cancellationToken);

    internal void QueueDetachedWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor) =>
        _warmup.QueueDetachedWarmup(request, binding, descriptor);
}
