using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Binds the general offline lease acquisition to the item-quantity lease of one direction, so a
/// caller cannot ask for a lease on any other command.
/// </summary>
internal sealed class HybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2
    : IHybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2
{
    private readonly IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 _inner;

    internal HybridEdgePosOrderItemQuantityCapabilityLeaseAcquisitionV2(
        IHybridEdgeOfflineCapabilityLeaseAcquisitionServiceV2 inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    public Task<HybridEdgeOfflineCapabilityLeaseAcquisitionResultV2> TryAcquireActiveAsync(
        HybridEdgeOfflineCapabilityLeaseAcquisitionRequest request,
        HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
        CancellationToken cancellationToken) =>
        _inner.TryAcquireActiveAsync(request, direction, cancellationToken);
}
