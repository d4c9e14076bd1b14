/*
 * Two records describe a locally held current order for display: an identity that must match a
 * lookup key, and optional platform facts taken from a transport payload. Platform facts are built
 * by From, which keeps each field only if it passes an allow-list or bounds check. Merge then
 * combines older and newer facts field by field. Nullable daily-number and platform fields are
 * left out of JSON output when null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraviLin.Bridge.Services;

internal sealed record LocalCurrentOrderDisplayIdentity(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId,
    int CanonicalOrderId,
    string OrderNumber,
    DateTimeOffset CreatedAtUtc,
    long LogicalRevision,
    DateTimeOffset? CompletedAtUtc = null,
    bool CompletedAtKnown = false,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? DailyOrderNumber = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? DailyBusinessDate = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    LocalCurrentOrderPlatformFactsV1? Platform = null)
{
    /// <summary>
    /// Rebuilt on each read from the two stored strings, so only DailyOrderNumber and
    /// DailyBusinessDate are stored.
    /// </summary>
    internal HybridEdgeLocalDailyOrderNumberV1.DisplayDaily Daily => HybridEdgeLocalDailyOrderNumberV1.DisplayDaily.From(DailyOrderNumber, DailyBusinessDate);

    /// <summary>
    /// Every clause must hold. The identity must name the same business, node and stable sync id as
    /// the key, and its ids, order number, creation time and revision must be in range. OrderNumber
    /// must be 1 to 128 characters and not all whitespace. LogicalRevision must be at least 1 and
    /// below long.MaxValue.
    /// </summary>
    internal bool IsValidFor(LocalCurrentOrderKey key) =>
        BusinessId == key.BusinessId &&
        NodeId == key.NodeId &&
        OrderStableSyncId == key.OrderStableSyncId &&
        CanonicalOrderId > 0 &&
        OrderNumber is { Length: > 0 and <= 128 } &&
        !string.IsNullOrWhiteSpace(OrderNumber) &&
        CreatedAtUtc > DateTimeOffset.UnixEpoch &&
        LogicalRevision > 0 &&
        LogicalRevision < long.MaxValue &&
        (!CompletedAtUtc.HasValue || (
            CompletedAtKnown &&
            CompletedAtUtc.Value > DateTimeOffset.UnixEpoch));
}

internal sealed record LocalCurrentOrderPlatformFactsV1(
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? OrderSource = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformOrderChannel = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformDisplayCode = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformFulfilment = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? PlatformCollection = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    decimal? CourierPaysAmount = null)
{
    /// <summary>
    /// Shared length cap for OrderSource and PlatformDisplayCode.
    /// </summary>
    private const int MaximumTextLength = 64;

    /// <summary>
    /// Ordinal comparison means case must match exactly, so "getir" is dropped while "Getir" is
    /// kept.
    /// </summary>
    private static readonly HashSet<string> Channels = new(
        [
            "Getir",
            "TrendyolGo",
            "YemekSepeti",
            "MigrosYemek",
            "Simulator"
        ],
        StringComparer.Ordinal);
    private static readonly HashSet<string> Fulfilments = new(
        [
            "platform-courier",
            "own-courier",
            "pickup"
        ],
        StringComparer.Ordinal);
    private static readonly HashSet<string> Collections = new(
        [
            "restaurant",
            "platform",
            "courier-pays",
            "unknown"
        ],
        StringComparer.Ordinal);

    internal static LocalCurrentOrderPlatformFactsV1? From(
        Edge.Contracts.Transport.HybridEdgeLocalCurrentOrderHistoryPlatformV1? value)
    {
        if (value is null)
            return null;

        // Only the display code is trimmed before its checks, so " A12 " is stored as "A12".
        // OrderSource is checked untrimmed.
        var displayCode = value.PlatformDisplayCode?.Trim();
        // Each field is checked on its own, and a value that fails becomes null without rejecting
        // the others. CourierPaysAmount must lie from 0 to 999,999,999.99, so -1 or 1,000,000,000
        // is dropped.
        var facts = new LocalCurrentOrderPlatformFactsV1(
            OrderSource: IsSourceName(value.OrderSource) ? value.OrderSource : null,
            PlatformOrderChannel: value.PlatformOrderChannel is not null && Channels.Contains(value.PlatformOrderChannel)
                ? value.PlatformOrderChannel
                : null,
            PlatformDisplayCode: displayCode is not null
                && displayCode.Length is > 0 and <= MaximumTextLength
                && !displayCode.Any(char.IsControl)
                    ? displayCode
                    : null,
            PlatformFulfilment: value.PlatformFulfilment is not null && Fulfilments.Contains(value.PlatformFulfilment)
                ? value.PlatformFulfilment
                : null,
            PlatformCollection: value.PlatformCollection is not null && Collections.Contains(value.PlatformCollection)
                ? value.PlatformCollection
                : null,
            CourierPaysAmount: value.CourierPaysAmount is >= 0 and <= 999_999_999.99m
                ? value.CourierPaysAmount
                : null);

        // When every field was filtered out, null is returned instead of an empty object, so
        // callers and JSON see no platform facts at all.
        return facts.IsEmpty ? null : facts;
    }

    internal bool IsEmpty =>
        OrderSource is null &&
        PlatformOrderChannel is null &&
        PlatformDisplayCode is null &&
        PlatformFulfilment is null &&
        PlatformCollection is null &&
        CourierPaysAmount is null;

    /// <summary>
    /// Incoming non-null fields win, and incoming nulls keep the existing value, so a merge can
    /// never clear a field. For example, existing (Channel "Getir", Collection "platform") merged
    /// with incoming (Collection "restaurant") gives Channel "Getir" and Collection "restaurant".
    /// </summary>
    internal static LocalCurrentOrderPlatformFactsV1? Merge(
        LocalCurrentOrderPlatformFactsV1? existing,
        LocalCurrentOrderPlatformFactsV1? incoming)
    {
        if (incoming is null)
            return existing;
        if (existing is null)
            return incoming;

        return new LocalCurrentOrderPlatformFactsV1(
            incoming.OrderSource ?? existing.OrderSource,
            incoming.PlatformOrderChannel ?? existing.PlatformOrderChannel,
            incoming.PlatformDisplayCode ?? existing.PlatformDisplayCode,
            incoming.PlatformFulfilment ?? existing.PlatformFulfilment,
            incoming.PlatformCollection ?? existing.PlatformCollection,
            incoming.CourierPaysAmount ?? existing.CourierPaysAmount);
    }

    /// <summary>
    /// Only ASCII letters, digits, hyphen and underscore pass, so "pos_1" is kept and "pos 1" is
    /// rejected.
    /// </summary>
    private static bool IsSourceName(string? value) =>
        value is { Length: > 0 and <= MaximumTextLength } &&
        value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
