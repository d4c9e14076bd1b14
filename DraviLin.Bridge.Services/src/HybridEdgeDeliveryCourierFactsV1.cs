using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reconciles the courier that the local delivery state, the signed floor and the cloud history
/// sidecar report for one delivery order.
/// </summary>
internal static class HybridEdgeDeliveryCourierFactsV1
{
    /// <summary>
    /// Resolves the floor roster entry that the order's courier read key names. True with a null
    /// courier when the order names no courier; false when the roster is not available or does not
    /// hold exactly one entry for the key.
    /// </summary>
    internal static bool TryResolveFloorCourier(
        PosFloorPayloadV2 floor,
        PosFloorOpenOrderV2 order,
        out PosFloorCourierAuthorityV1? courier)
    {
        ArgumentNullException.ThrowIfNull(floor);
        ArgumentNullException.ThrowIfNull(order);
        courier = null;
        var readKey = order.DeliveryOperational?.CourierStableReadKey;
        if (readKey is null)
        {
            return true;
        }

        if (floor.CourierRoster.State != PosBundleSectionStateV1.Available ||
            floor.CourierRoster.Data is null)
        {
            return false;
        }

        var matches = floor.CourierRoster.Data.Items
            .Where(item => string.Equals(item.CourierStableSyncId, readKey, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length != 1)
        {
            return false;
        }

        courier = matches[0];
        return true;
    }

    /// <summary>
    /// Picks the fact for the newest order version. At the same version the signed floor wins over
    /// the local state, and the local state over the cloud history.
    /// </summary>
    internal static HybridEdgeDeliveryCourierFactV1? Resolve(
        HybridEdgeDeliveryCourierFactV1? local,
        HybridEdgeDeliveryCourierFactV1? floor,
        HybridEdgeDeliveryCourierFactV1? history)
    {
        HybridEdgeDeliveryCourierFactV1? best = null;
        foreach (var fact in new[] { floor, local, history })
        {
            if (fact is not null && (best is null || (fact.Version ?? long.MinValue) > (best.Version ?? long.MinValue)))
            {
                best = fact;
            }
        }

        return best;
    }

    /// <summary>A digest shortened for log lines: its first 12 characters, or "-" when absent.</summary>
    internal static string Short(string? digest) =>
        string.IsNullOrEmpty(digest) ? "-" : digest.Length <= 12 ? digest : digest[..12];
}
