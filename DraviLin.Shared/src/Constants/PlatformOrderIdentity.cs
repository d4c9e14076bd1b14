using System;
using System.Linq;

namespace DraviLin.Shared.Constants;

/// <summary>
/// Single source for the platform-order identity convention written by
/// RenbeVex.Platform: an accepted platform row is identified by BOTH its
/// deterministic ExternalOrderId and its exact OrderSource/SourcePlatform
/// channel. These predicates are deliberately not a generic platform tag; an
/// ordinary dine-in row must never satisfy any of them.
/// </summary>
public static class PlatformOrderIdentity
{
    /// <summary>
    /// Exact platform OrderSource|SourcePlatform pairs owned by the accepted
    /// platform-food inbox/kitchen boundary. OnlineOrder is the neutral
    /// Platform brand bucket and MUST never become a food-inbox authority.
    /// </summary>
    public static readonly string[] FoodPlatformSourceKeys = PlatformChannels.All
        .Where(channel => channel != PlatformChannels.OnlineOrder)
        .Select(channel => $"{PlatformChannels.OrderSource(channel)}|{channel}")
        .ToArray();

    /// <summary>
    /// Returns the channel only when an external id exists, the source platform normalizes to a
    /// known channel other than OnlineOrder, and the order source matches that channel's source
    /// exactly and case-sensitively.
    /// </summary>
    public static string? AcceptedFoodPlatformChannel(
        string? orderSource,
        string? externalOrderId,
        string? sourcePlatform)
    {
        // A row without an ExternalOrderId is never a platform order, whatever its source fields
        // say.
        if (string.IsNullOrEmpty(externalOrderId)) return null;
        var channel = PlatformChannels.Normalize(sourcePlatform);
        return channel is not null
            && channel != PlatformChannels.OnlineOrder
            && string.Equals(
                orderSource,
                PlatformChannels.OrderSource(channel),
                StringComparison.Ordinal)
            ? channel
            : null;
    }

    /// <summary>
    /// Same test as AcceptedFoodPlatformChannel, for callers that need only a yes or no.
    /// </summary>
    public static bool IsAcceptedFoodPlatformOrder(
        string? orderSource,
        string? externalOrderId,
        string? sourcePlatform) =>
        AcceptedFoodPlatformChannel(
            orderSource,
            externalOrderId,
            sourcePlatform) is not null;

    /// <summary>
    /// The channel may carry further display context (for example a platform
    /// name), but the OrderSource must belong to the same platform boundary.
    /// </summary>
    public static bool IsInboxOrder(
        string? orderSource,
        string? externalOrderId,
        string? sourcePlatform)
    {
        // Unlike AcceptedFoodPlatformChannel, OnlineOrder is accepted here, so inbox membership is
        // wider than food-platform acceptance.
        if (string.IsNullOrEmpty(externalOrderId)) return false;
        var channel = PlatformChannels.Normalize(sourcePlatform);
        return channel is not null
            && string.Equals(
                orderSource,
                PlatformChannels.OrderSource(channel),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Normalizes a platform order-data projection into a known platform
    /// channel, or <c>null</c> when it is absent, unknown, or a generic
    /// Platform brand bucket.
    /// </summary>
    public static string? FoodPlatformChannel(string? projectionChannel)
    {
        // Normalization happens before the OnlineOrder check, so a differently spelled bucket name
        // that normalizes to OnlineOrder is still excluded.
        var channel = PlatformChannels.Normalize(projectionChannel);
        return channel is not null && channel != PlatformChannels.OnlineOrder
            ? channel
            : null;
    }
}
