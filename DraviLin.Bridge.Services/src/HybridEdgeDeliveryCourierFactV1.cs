using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The courier a delivery order names, as one source reports it at one order version: the local
/// delivery state, the signed floor, or the cloud history sidecar. The history source also carries
/// the delivery snapshot digest Cloud computed for that version.
/// </summary>
internal sealed record HybridEdgeDeliveryCourierFactV1(
    HybridEdgeDeliveryCourierSourceV1 Source,
    string? OrderStableSyncId,
    long? Version,
    string? CourierStableSyncId,
    string? CourierUserStableSyncId,
    string? CourierName,
    string? CloudDeliverySnapshotSha256 = null)
{
    internal bool IsCourierKnown =>
        CourierStableSyncId is not null || CourierUserStableSyncId is not null;

    /// <summary>
    /// Lowercase source name for diagnostics, for example "floor".
    /// </summary>
    internal string SourceName => Source.ToString().ToLowerInvariant();

    /// <summary>
    /// Exactly 64 lowercase hex characters.
    /// </summary>
    internal static bool IsSha256(string? value) =>
        value is { Length: 64 } &&
        value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static HybridEdgeDeliveryCourierFactV1? FromLocal(
        PosDeliveryOrderSnapshot? delivery,
        string orderStableSyncId,
        long version) =>
        delivery is null ||
        !string.Equals(delivery.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal) ||
        delivery.Version != version
            ? null
            : new(HybridEdgeDeliveryCourierSourceV1.Local, orderStableSyncId, version,
                delivery.CourierStableSyncId, delivery.CourierUserStableSyncId, delivery.CourierName);

    /// <summary>
    /// The history sidecar counts only for the order version it was captured at.
    /// </summary>
    internal static HybridEdgeDeliveryCourierFactV1? FromHistory(
        LocalCurrentOrderCloudDeliveryFactsV1? facts,
        long version) =>
        facts is null || !facts.IsValid() || facts.Revision != version
            ? null
            : new(HybridEdgeDeliveryCourierSourceV1.History, null, facts.Revision,
                facts.CourierStableSyncId, facts.CourierUserStableSyncId, facts.CourierName,
                facts.DeliverySnapshotSha256);

    /// <summary>
    /// The courier the floor's roster resolves for the order; null when the roster cannot
    /// resolve it.
    /// </summary>
    internal static HybridEdgeDeliveryCourierFactV1? FromFloor(
        PosFloorPayloadV2 floor,
        PosFloorOpenOrderV2 order)
    {
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(order);
        return HybridEdgeDeliveryCourierFactsV1.TryResolveFloorCourier(floor, order, out PosFloorCourierAuthorityV1? courier)
            ? new(HybridEdgeDeliveryCourierSourceV1.Floor, order.SyncId, order.Version,
                courier?.CourierStableSyncId, courier?.CourierUserStableSyncId, courier?.DisplayName)
            : null;
    }
}
