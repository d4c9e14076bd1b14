/*
 * Defines the version 1 command that sets an order's guest count, or clears it with null, at an
 * expected order version. The byte-span TryParse copies and parses the UTF-8 payload, then passes
 * the root element to the element TryParse; malformed JSON yields false. The element parser needs
 * exactly the three root keys, a non-empty GUID in lowercase hyphenated form for the order, a
 * version from 1 to long.MaxValue - 1, and a count that passes IsValidGuestCount.
 * CreateCanonicalPayload emits the same three keys through CanonicalJsonV1.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>PoS intention to set or clear an order-level guest count.</summary>
public sealed partial record HybridEdgePosOrderGuestCountCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    int? GuestCount)
{
    public const string CommandType = "order.guest-count-set";
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-guest-count-kernel-v1";
    public const string RequiredPermission = "CanCreateNewOrder";
    public const int MinimumGuestCount = 1;
    public const int MaximumGuestCount = 99;
    internal static readonly string[] RootKeys =
    {
        "expectedOrderVersion",
        "guestCount",
        "orderSyncId"
    };

    /// <summary>
    /// Null, meaning cleared, is always valid; 0 and 100 fall outside the inclusive range and fail.
    /// </summary>
    public static bool IsValidGuestCount(int? guestCount) =>
        !guestCount.HasValue ||
        guestCount.Value is >= MinimumGuestCount and <= MaximumGuestCount;

    public static bool TryParse(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        out HybridEdgePosOrderGuestCountCommandV1? command)
    {
        command = null;
        try
        {
            // The bytes are copied into a new array for parsing. The document is disposed after
            // the element parser has copied out the string and number values, so the command keeps
            // no reference into it.
            using var document = JsonDocument.Parse(canonicalPayloadJsonUtf8.ToArray());
            return TryParse(document.RootElement, out command);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Exact keys, a canonical order id, a version in (0, long.MaxValue) and a guest count that is
    /// null or 1 to 99; false otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderGuestCountCommandV1? command)
    {
        command = null;
        if (payload.ValueKind != JsonValueKind.Object) return false;
        var names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != RootKeys.Length
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || !names.All(name => RootKeys.Contains(name, StringComparer.Ordinal)))
        {
            return false;
        }

        // GetProperty cannot throw here because the shape check above has confirmed all three
        // keys.
        var order = payload.GetProperty("orderSyncId");
        var version = payload.GetProperty("expectedOrderVersion");
        var guests = payload.GetProperty("guestCount");
        int? guestCount = null;
        if (order.ValueKind != JsonValueKind.String
            || !CanonicalGuid(order.GetString()!, out var orderSyncId)
            || version.ValueKind != JsonValueKind.Number
            || !version.TryGetInt64(out var expectedVersion)
            || expectedVersion is <= 0 or long.MaxValue)
        {
            return false;
        }
        if (guests.ValueKind != JsonValueKind.Null)
        {
            // TryGetInt32 rejects fractional or out-of-range numbers such as 2.5 or 3000000000;
            // the 1 to 99 range is checked afterwards.
            if (guests.ValueKind != JsonValueKind.Number || !guests.TryGetInt32(out var count)) return false;
            guestCount = count;
        }
        if (!IsValidGuestCount(guestCount)) return false;
        command = new HybridEdgePosOrderGuestCountCommandV1(orderSyncId, expectedVersion, guestCount);
        return true;
    }

    public byte[] CreateCanonicalPayload()
    {
        var value = new
        {
            expectedOrderVersion = ExpectedOrderVersion,
            guestCount = GuestCount,
            orderSyncId = OrderStableSyncId
        };
        var raw = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Accepts only the hyphenated D form that round-trips exactly. An uppercase GUID parses but
    /// differs from ToString("D"), so it is refused, and so is the all-zero GUID. On success the
    /// assignment inside the pattern stores the input string and evaluates to true, because the
    /// string is non-null.
    /// </summary>
    private static bool CanonicalGuid(string value, out string result)
    {
        result = null!;
        return Guid.TryParseExact(value, "D", out var parsed) &&
               parsed != Guid.Empty &&
               value == parsed.ToString("D")
            ? (result = value) is { }
            : false;
    }
}
