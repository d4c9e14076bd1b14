/*
 * Builds canonical JSON bytes from a POS order item quantity command, and parses an intake request
 * payload back into such a command. TryParse checks the root object, ties its order id to the
 * request entity and its expected version to the request base version, then passes each item to
 * TryParseItem with one shared set of ids. Each helper returns false at its first mismatch, so one
 * bad field rejects the whole request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderItemQuantityCommandParserV2
{
    /// <summary>
    /// Empty item arrays are rejected as well, so a command holds 1 to 100 lines.
    /// </summary>
    private const int MaximumItems = 100;
    internal static byte[] CreateCanonicalPayload(PosOrderItemQuantityCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = command.ExpectedOrderVersion,
            items = command.Items.Select(item => new
            {
                orderItemSyncId = item.OrderItemStableSyncId,
                quantity = item.Quantity
            }),
            orderSyncId = command.OrderStableSyncId
        });
        // The finally clears the intermediate serialized buffer whether canonicalization returns
        // or throws; only the result of CanonicalizeToUtf8 is returned.
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }
    private static readonly string[] ItemProperties = ["orderItemSyncId", "quantity"];
    private static readonly string[] RootProperties = ["expectedOrderVersion", "items", "orderSyncId"];
    /// <summary>
    /// Reads the request body: exactly the root properties, a canonical order id bound to the
    /// request entity, a positive expected version equal to the request base version, and 1 to 100
    /// distinct item lines.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderItemQuantityCommand? command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        var root = request.Payload;
        // Checks short-circuit left to right, so each id and version is read before it is compared
        // with the request.
        if (!HasExactShape(root, RootProperties)
            || !TryReadCanonicalStableId(root, "orderSyncId", out var orderSyncId)
            || !HasExactEntityBinding(request.EntityId, orderSyncId)
            || !TryReadPositiveInt64(root, "expectedOrderVersion", out var expectedOrderVersion)
            || !HasExactBaseVersion(request.BaseVersion, expectedOrderVersion)
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() is 0 or > MaximumItems)
        {
            return false;
        }

        // Only the lowercase hyphenated Guid form passes TryReadCanonicalStableId, so an ordinal
        // set is enough to catch duplicate item ids.
        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        // Capacity equals the array length, and each element is either added or causes an early
        // return, so MoveToImmutable gets the Count equal to Capacity it requires.
        var lines = System.Collections.Immutable.ImmutableArray.CreateBuilder<PosOrderItemQuantityLineCommand>(
            items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            if (!TryParseItem(item, itemIds, out var line))
            {
                return false;
            }
            lines.Add(line);
        }

        command = new PosOrderItemQuantityCommand(orderSyncId, expectedOrderVersion, lines.MoveToImmutable());
        return true;
    }

    private static bool TryParseItem(JsonElement item, ISet<string> itemIds, out PosOrderItemQuantityLineCommand command)
    {
        command = null!;
        // The id is added to the shared set before quantity is read; a repeated id makes Add
        // return false and rejects the request.
        if (!HasExactShape(item, ItemProperties) ||
            !TryReadCanonicalStableId(item, "orderItemSyncId", out var orderItemSyncId) ||
            !itemIds.Add(orderItemSyncId) ||
            !TryReadQuantity(item, "quantity", out var quantity))
        {
            return false;
        }

        command = new PosOrderItemQuantityLineCommand(orderItemSyncId, quantity);
        return true;
    }

    private static bool TryReadQuantity(JsonElement item, string propertyName, out decimal quantity)
    {
        quantity = 0m;
        // Accepts JSON numbers above 0 up to and including 1000; 0, negatives and 1000.5 fail.
        if (item.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.Number &&
            value.TryGetDecimal(out quantity) &&
            quantity > 0m &&
            quantity <= 1000m)
        {
            return HasPersistableScale(quantity);
        }

        return false;
    }

    /// <summary>
    /// Bits 16 to 23 of the fourth GetBits element hold the decimal scale; 2.5 has scale 1 and
    /// passes, 0.0005 has scale 4 and fails.
    /// </summary>
    private static bool HasPersistableScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16 & 0x7f) <= 3;

    private static bool TryReadCanonicalStableId(JsonElement parent, string propertyName, out string value)
    {
        value = null!;
        // The raw string must equal its normalized form, so a Guid in braces or upper case parses
        // but is rejected.
        if (parent.TryGetProperty(propertyName, out var id) &&
            id.ValueKind == JsonValueKind.String &&
            id.GetString() is { } raw &&
            TryNormalizeStableId(raw, out var normalized) &&
            string.Equals(raw, normalized, StringComparison.Ordinal))
        {
            value = normalized;
            return true;
        }

        return false;
    }

    private static bool TryNormalizeStableId(string input, out string normalized)
    {
        normalized = null!;
        if (!Guid.TryParse(input, out var guid) || guid == Guid.Empty)
        {
            return false;
        }

        normalized = guid.ToString("D");
        return true;
    }

    private static bool TryReadPositiveInt64(JsonElement parent, string propertyName, out long value)
    {
        value = 0;
        // TryGetInt64 fails for fractions and values beyond the long range; zero and negatives
        // fail the final test.
        return parent.TryGetProperty(propertyName, out var number) &&
               number.ValueKind == JsonValueKind.Number &&
               number.TryGetInt64(out value) &&
               value > 0;
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so "+7" or " 7" fail while "7" matches 7.
    /// </summary>
    private static bool HasExactBaseVersion(string baseVersion, long expectedOrderVersion) =>
        long.TryParse(
            baseVersion,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value) && value == expectedOrderVersion;

    private static bool HasExactEntityBinding(string entityId, string orderSyncId) =>
        !string.IsNullOrWhiteSpace(entityId) && string.Equals(entityId, orderSyncId, StringComparison.Ordinal);

    private static bool HasExactShape(JsonElement value, IReadOnlyCollection<string> properties)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // JsonElement can hold repeated names, so they must also be distinct; with the count and
        // membership tests this requires exactly the listed names, compared case-sensitively.
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == properties.Count &&
               names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
               names.All(name => properties.Contains(name, StringComparer.Ordinal));
    }
}
