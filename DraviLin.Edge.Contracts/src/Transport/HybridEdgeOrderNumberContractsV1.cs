/*
 * Turns an order's sync GUID into a fixed-length decimal order number for offline use, and defines
 * the request and reply records for reserving a block of numbers for one node of a business.
 */
using System.Numerics;
using System.Globalization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Deterministic identity-derived order number.</summary>
public static class HybridEdgeOrderNumberV1
{
    public const int ReservationSize = 10000;
    public const int RefillThreshold = 2000;

    public static string OfflineFallback(Guid orderSyncId)
    {
        if (orderSyncId == Guid.Empty)
        {
            throw new ArgumentException("Order identity is required.");
        }
        // A "9" prefix followed by the UUID's 128 bits as a zero-padded
        // 39-digit unsigned decimal.
        BigInteger value = new(Convert.FromHexString(orderSyncId.ToString("N")), isUnsigned: true, isBigEndian: true);
        // The largest 128-bit value has 39 digits, so the result is always 40 characters. For
        // example, GUID 00000000-0000-0000-0000-000000000001 gives "9", then 38 zeros, then "1".
        return "9" + value.ToString("D39", System.Globalization.CultureInfo.InvariantCulture);
    }
}

public sealed record HybridEdgeOrderNumberReservationRequestV1(Guid ReservationId);

public sealed record HybridEdgeOrderNumberReservationV1(
    Guid ReservationId,
    int BusinessId,
    string NodeId,
    long FirstNumber,
    long LastNumber);
