/*
 * Two immutable records keyed by business, node and local device: one holds an optional cursor and
 * coverage watermark with a persisted flag, the other an order sync id, reservation id and attempt
 * count.
 */
namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderHistoryCursorState(
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    string? Cursor,
    string? CoverageWatermark,
    bool IsPersisted = false)
{
    /// <summary>
    /// The starting state has no cursor or watermark and is marked as not yet persisted.
    /// </summary>
    internal static LocalCurrentOrderHistoryCursorState AtStart(int businessId, string nodeId, string localDeviceId)
        => new(businessId, nodeId, localDeviceId, null, null, IsPersisted: false);
}

internal sealed record LocalCurrentOrderHistoryRepair(
    int BusinessId,
    string NodeId,
    string LocalDeviceId,
    string OrderStableSyncId,
    string ReservationId,
    int Attempts);
