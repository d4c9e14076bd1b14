/*
 * Acquires an active offline capability lease for item cancellation. It forwards each request to
 * an inner acquisition service along with the registry descriptor for "order.item-cancelled"
 * version 1 on "pos-kernel-v7".
 */
namespace DraviLin.Bridge.Services;

using DraviLin.Edge.Contracts.Transport;

internal sealed class HybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2
    : IHybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2
{
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _inner;

    internal HybridEdgePosOrderItemCancelCapabilityLeaseAcquisitionV2(
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 inner)
    {
        // A null inner service fails at construction rather than on the first acquisition.
        _inner = inner
            ?? throw new ArgumentNullException(nameof(inner));
    }

    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        // The descriptor is resolved on every call, not stored, and passed alongside the caller's
        // request.
        return _inner.TryAcquireActiveAsync(
            request,
            HybridEdgePosCommandRegistryV2.Require("order.item-cancelled", 1, "pos-kernel-v7"),
            cancellationToken);
    }
}
