/*
 * Validates and builds the payload of a command that fires a set of items on one order, guarded by
 * the order version the sender expects. Raw UTF-8 goes through the span TryParse into the element
 * TryParse, which accepts only the exact key set, canonical lowercase GUID strings and strictly
 * ascending line ids. CreateCanonicalPayload writes the same three keys back out through
 * CanonicalJsonV1. HasSameIdentities compares the order and item ids, and Equals adds the expected
 * version.
 */
namespace DraviLin.Edge.Contracts.Commands;

using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Immutable;
using Bundles;

public sealed partial record HybridEdgePosOrderItemFireCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<string> OrderItemStableSyncIds)
{
    public const string CommandType = "order.items-fired";
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-item-fire-kernel-v1";
    public const string RequiredPermission = "CanCreateNewOrder";
    public const int MaximumLines = 128;
    internal static readonly string[] RootKeys = ["expectedOrderVersion", "lines", "orderSyncId"];
    internal static readonly string[] LineKeys = ["orderItemSyncId"];

    public static bool TryParse(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        out HybridEdgePosOrderItemFireCommandV1? command)
    {
        command = null;
        try
        {
            // The span is copied to an array before parsing, and malformed JSON raises
            // JsonException, which becomes false instead of reaching the caller.
            using var document = JsonDocument.Parse(canonicalPayloadJsonUtf8.ToArray());
            return TryParse(document.RootElement, out command);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Exact keys, a canonical order id, a version in (0, long.MaxValue) and 1 to 128 ascending
    /// line ids; false otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderItemFireCommandV1? command)
    {
        command = null;
        // HasExactKeys runs first, so the later GetProperty calls cannot throw for a missing key.
        // The version must be an integral number that fits a long, from 1 to long.MaxValue - 1, so
        // 0, -3, 1.5 and long.MaxValue itself are all rejected.
        if (!HasExactKeys(payload, RootKeys)
            || !TryGuid(payload, "orderSyncId", out var orderSyncId)
            || payload.GetProperty("expectedOrderVersion") is not { ValueKind: JsonValueKind.Number } versionElement
            || !versionElement.TryGetInt64(out var version)
            || version is <= 0 or long.MaxValue
            || !TryLines(payload.GetProperty("lines"), out var lines))
        {
            return false;
        }
        command = new HybridEdgePosOrderItemFireCommandV1(orderSyncId!, version, lines);
        return true;
    }

    public byte[] CreateCanonicalPayload()
    {
        // The anonymous object's property names match RootKeys and LineKeys, and the lines stay in
        // their stored order; the intermediate bytes are zeroed once the canonical copy exists.
        var draft = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = ExpectedOrderVersion,
            lines = OrderItemStableSyncIds.Select(id => new { orderItemSyncId = id }).ToArray(),
            orderSyncId = OrderStableSyncId
        });
        try { return CanonicalJsonV1.CanonicalizeToUtf8(draft); }
        finally { CryptographicOperations.ZeroMemory(draft); }
    }

    public bool HasSameIdentities(HybridEdgePosOrderItemFireCommandV1? other)
        => other is not null
           && OrderStableSyncId == other.OrderStableSyncId
           && OrderItemStableSyncIds.SequenceEqual(other.OrderItemStableSyncIds, StringComparer.Ordinal);

    /// <summary>
    /// Compares the line ids element by element with ordinal comparison instead of by array
    /// reference, then adds the version.
    /// </summary>
    public bool Equals(HybridEdgePosOrderItemFireCommandV1? other)
        => other is not null && HasSameIdentities(other)
           && ExpectedOrderVersion == other.ExpectedOrderVersion;
    /// <summary>
    /// Hashes only the line count, not the ids; equal commands still hash alike because Equals
    /// requires identical sequences and therefore equal lengths.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(OrderStableSyncId, ExpectedOrderVersion, OrderItemStableSyncIds.Length);

    private static bool TryLines(JsonElement lines, out ImmutableArray<string> lineIds)
    {
        lineIds = ImmutableArray<string>.Empty;
        if (lines.ValueKind != JsonValueKind.Array) return false;
        var length = lines.GetArrayLength();
        // The count is checked before any element is read, so an empty array or 129 lines fails at
        // once.
        if (length is < 1 or > MaximumLines) return false;
        var ids = ImmutableArray.CreateBuilder<string>(length);
        foreach (var line in lines.EnumerateArray())
        {
            if (!HasExactKeys(line, LineKeys) || !TryGuid(line, "orderItemSyncId", out var id)
                || ids.Count > 0 && string.CompareOrdinal(ids[^1], id) >= 0) return false;
            ids.Add(id!);
        }
        lineIds = ids.MoveToImmutable();
        return true;
    }
    /// <summary>
    /// An object holding exactly these keys, each once.
    /// </summary>
    private static bool HasExactKeys(JsonElement value, string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        // Together these three tests mean the names are exactly the keys: {expectedOrderVersion,
        // orderSyncId, orderSyncId} has three names but only two distinct ones, so it fails.
        return names.Length == keys.Length
               && names.Distinct(StringComparer.Ordinal).Count() == names.Length
               && names.All(name => keys.Contains(name, StringComparer.Ordinal));
    }
    private static bool TryGuid(JsonElement value, string name, out string? result)
    {
        result = null;
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            && CanonicalGuid(property.GetString(), out result);
    }
    private static bool CanonicalGuid(string? value, out string? result)
    {
        result = null;
        // The round trip through ToString("D") accepts only the lowercase hyphenated form: an
        // uppercase id parses, but it prints in lowercase and the comparison fails. The all-zero
        // GUID is refused.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty || value != guid.ToString("D")) return false;
        result = value;
        return true;
    }
}
