using System.Collections.Concurrent;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Serves inventory availability to terminals from the views the local materialization publishes,
/// one per business and node. A view is served only while it is unexpired at trusted time; a
/// missing or expired view reads as unavailable, never as stock.
/// </summary>
internal sealed class HybridEdgePosInventoryAvailabilityReadComposer
{
    private const string UnavailableReason = "inventory-availability-local-unavailable";
    private const string ExpiredReason = "inventory-availability-expired";
    private readonly ConcurrentDictionary<(int BusinessId, string NodeId), HybridEdgePosInventoryAvailabilityView> _views = new();
    private readonly HybridEdgePosInventoryAvailabilityProjector? _projector;

    public HybridEdgePosInventoryAvailabilityReadComposer(HybridEdgePosInventoryAvailabilityProjector? projector = null)
    {
        _projector = projector;
    }

    /// <summary>
    /// Projects the view again from the catalog the lease's user holds and the local stock state,
    /// and publishes it; nothing is published when no valid catalog is held.
    /// </summary>
    internal async Task RefreshAsync(
        LocalNodeDeviceLeaseValidationResult lease, DateTimeOffset trustedNowUtc, CancellationToken cancellationToken)
    {
        if (_projector is not null &&
            await _projector.ProjectAsync(lease, trustedNowUtc, cancellationToken).ConfigureAwait(false) is { } view)
        {
            Publish(lease.BusinessId!.Value, lease.NodeId!, view);
        }
    }

    /// <summary>
    /// Keeps the newest view of a business and node; an older projection never replaces a newer
    /// one.
    /// </summary>
    internal void Publish(int businessId, string nodeId, HybridEdgePosInventoryAvailabilityView view)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(businessId, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(nodeId);
        ArgumentNullException.ThrowIfNull(view);
        _views.AddOrUpdate(
            (businessId, nodeId),
            view,
            (_, current) => view.ProjectionRevision >= current.ProjectionRevision ? view : current);
    }

    internal HybridEdgePosInventoryAvailabilityReadResult Read(
        int businessId,
        string nodeId,
        DateTimeOffset trustedNowUtc)
    {
        if (!_views.TryGetValue((businessId, nodeId), out var view))
        {
            return HybridEdgePosInventoryAvailabilityReadResult.Unavailable(UnavailableReason);
        }

        return view.ExpiresAtUtc > trustedNowUtc
            ? HybridEdgePosInventoryAvailabilityReadResult.Available(view, null)
            : HybridEdgePosInventoryAvailabilityReadResult.Unavailable(ExpiredReason);
    }
}
