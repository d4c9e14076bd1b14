/*
 * Describes a read of one floor order at an expected version. The factory accepts only the
 * canonical form, and the record derives a key naming that order and version.
 */
using System;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosFloorV3TargetedOrderReadRequest(
    string OrderStableSyncId,
    long ExpectedOrderVersion)
{
    /// <summary>
    /// The version must be 1 through int.MaxValue, and the id must be a non-empty hyphenated GUID.
    /// The round-trip against ToString("D") rejects uppercase, because that format emits lowercase.
    /// </summary>
    internal bool IsCanonical =>
        ExpectedOrderVersion is > 0 and <= 2147483647L
        && Guid.TryParseExact(OrderStableSyncId, "D", out var orderId)
        && orderId != Guid.Empty
        && string.Equals(OrderStableSyncId, orderId.ToString("D"), StringComparison.Ordinal);

    internal static HybridEdgePosFloorV3TargetedOrderReadRequest Create(
        string orderStableSyncId,
        long expectedOrderVersion)
    {
        var request = new HybridEdgePosFloorV3TargetedOrderReadRequest(
            orderStableSyncId,
            expectedOrderVersion);
        if (!request.IsCanonical)
        {
            throw new ArgumentException(
                "The targeted floor order request is invalid.",
                nameof(orderStableSyncId));
        }
        return request;
    }

    /// <summary>
    /// Version 7 yields the order id followed by ":v:7".
    /// </summary>
    internal string RefreshFlightIdentity =>
        $"{OrderStableSyncId}:v:{ExpectedOrderVersion}";
}
