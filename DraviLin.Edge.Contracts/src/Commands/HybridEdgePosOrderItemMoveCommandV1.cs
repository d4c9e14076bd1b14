/*
 * Validates and builds the payload of a command that moves items between two orders on two tables,
 * guarded by four expected versions and an expected floor hash. The span TryParse hands the parsed
 * root to the element TryParse, which requires the exact ten-key set, canonical lowercase GUIDs,
 * versions from 1 to long.MaxValue - 1, a 64-character lowercase hex floor hash, distinct source
 * and target orders and 1 to 100 strictly ascending item ids. CreateCanonicalPayload emits the
 * same keys through CanonicalJsonV1. HasSameIdentities compares the four ids and the item list,
 * and Equals adds the versions and the floor hash.
 */
namespace DraviLin.Edge.Contracts.Commands;

using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Immutable;
using Bundles;

public sealed partial record HybridEdgePosOrderItemMoveCommandV1(
    string SourceOrderStableSyncId,
    long ExpectedSourceOrderVersion,
    string TargetOrderStableSyncId,
    long ExpectedTargetOrderVersion,
    string SourceTableStableSyncId,
    long ExpectedSourceTableOccupancyVersion,
    string TargetTableStableSyncId,
    long ExpectedTargetTableOccupancyVersion,
    string ExpectedFloorSha256,
    ImmutableArray<string> OrderItemStableSyncIds)
{
    public const string CommandType = "order.items-moved";
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-item-move-kernel-v1";
    public const string RequiredPermission = "CanMoveTable";
    public const int MaximumItems = 100;
    internal static readonly string[] RootKeys =
    [
        "expectedFloorSha256", "expectedSourceOrderVersion", "expectedSourceTableOccupancyVersion",
        "expectedTargetOrderVersion", "expectedTargetTableOccupancyVersion", "items",
        "sourceOrderSyncId", "sourceTableSyncId", "targetOrderSyncId", "targetTableSyncId"
    ];
    internal static readonly string[] ItemKeys = ["orderItemSyncId"];

    public static bool TryParse(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8,
        out HybridEdgePosOrderItemMoveCommandV1? command)
    {
        command = null;
        try
        {
            // The span is copied to an array before parsing, and malformed JSON raises
            // JsonException, which becomes false.
            using var document = JsonDocument.Parse(canonicalPayloadJsonUtf8.ToArray());
            return TryParse(document.RootElement, out command);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Exact keys, canonical ids, positive versions, a lowercase floor hash and 1 to 100 ascending
    /// item ids; the source and target order must differ. False otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderItemMoveCommandV1? command)
    {
        command = null;
        // The key check comes first, so every later GetProperty finds its key. Only the two order
        // ids are compared with each other; the source and target table ids may be the same.
        if (!HasExactKeys(payload, RootKeys)
            || !TryGuid(payload, "sourceOrderSyncId", out var sourceOrder)
            || !TryGuid(payload, "targetOrderSyncId", out var targetOrder)
            || !TryGuid(payload, "sourceTableSyncId", out var sourceTable)
            || !TryGuid(payload, "targetTableSyncId", out var targetTable)
            || !TryVersion(payload, "expectedSourceOrderVersion", out var sourceOrderVersion)
            || !TryVersion(payload, "expectedTargetOrderVersion", out var targetOrderVersion)
            || !TryVersion(payload, "expectedSourceTableOccupancyVersion", out var sourceTableVersion)
            || !TryVersion(payload, "expectedTargetTableOccupancyVersion", out var targetTableVersion)
            || payload.GetProperty("expectedFloorSha256").ValueKind != JsonValueKind.String
            || payload.GetProperty("expectedFloorSha256").GetString() is not { } floorSha256
            || !IsLowercaseSha256(floorSha256)
            || string.Equals(sourceOrder, targetOrder, StringComparison.Ordinal)
            || !TryItems(payload.GetProperty("items"), out var items))
        {
            return false;
        }
        command = new HybridEdgePosOrderItemMoveCommandV1(
            sourceOrder!, sourceOrderVersion, targetOrder!, targetOrderVersion,
            sourceTable!, sourceTableVersion, targetTable!, targetTableVersion,
            floorSha256, items);
        return true;
    }

    public byte[] CreateCanonicalPayload()
    {
        // The property names line up with RootKeys and ItemKeys, and the items stay in their
        // stored order; the intermediate bytes are zeroed after canonicalization.
        var draft = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedFloorSha256 = ExpectedFloorSha256,
            expectedSourceOrderVersion = ExpectedSourceOrderVersion,
            expectedSourceTableOccupancyVersion = ExpectedSourceTableOccupancyVersion,
            expectedTargetOrderVersion = ExpectedTargetOrderVersion,
            expectedTargetTableOccupancyVersion = ExpectedTargetTableOccupancyVersion,
            items = OrderItemStableSyncIds.Select(id => new { orderItemSyncId = id }).ToArray(),
            sourceOrderSyncId = SourceOrderStableSyncId,
            sourceTableSyncId = SourceTableStableSyncId,
            targetOrderSyncId = TargetOrderStableSyncId,
            targetTableSyncId = TargetTableStableSyncId
        });
        try { return CanonicalJsonV1.CanonicalizeToUtf8(draft); }
        finally { CryptographicOperations.ZeroMemory(draft); }
    }

    /// <summary>
    /// The versions and the floor hash are ignored here, so two moves of the same items between the
    /// same orders and tables match even when they expect different states.
    /// </summary>
    public bool HasSameIdentities(HybridEdgePosOrderItemMoveCommandV1? other)
        => other is not null && SourceOrderStableSyncId == other.SourceOrderStableSyncId
           && TargetOrderStableSyncId == other.TargetOrderStableSyncId
           && SourceTableStableSyncId == other.SourceTableStableSyncId
           && TargetTableStableSyncId == other.TargetTableStableSyncId
           && OrderItemStableSyncIds.SequenceEqual(other.OrderItemStableSyncIds, StringComparer.Ordinal);

    /// <summary>
    /// Adds every expected version and the floor hash on top of the identity check, with the items
    /// compared by ordinal sequence rather than by array reference.
    /// </summary>
    public bool Equals(HybridEdgePosOrderItemMoveCommandV1? other)
        => other is not null && HasSameIdentities(other)
           && ExpectedSourceOrderVersion == other.ExpectedSourceOrderVersion
           && ExpectedTargetOrderVersion == other.ExpectedTargetOrderVersion
           && ExpectedSourceTableOccupancyVersion == other.ExpectedSourceTableOccupancyVersion
           && ExpectedTargetTableOccupancyVersion == other.ExpectedTargetTableOccupancyVersion
           && ExpectedFloorSha256 == other.ExpectedFloorSha256;
    /// <summary>
    /// Uses a subset of the fields that Equals compares, counting the items but not reading their
    /// ids, so equal commands always hash the same.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(SourceOrderStableSyncId, TargetOrderStableSyncId,
            ExpectedSourceOrderVersion, ExpectedTargetOrderVersion, ExpectedFloorSha256, OrderItemStableSyncIds.Length);

    private static bool TryItems(JsonElement items, out ImmutableArray<string> itemIds)
    {
        itemIds = ImmutableArray<string>.Empty;
        if (items.ValueKind != JsonValueKind.Array) return false;
        var length = items.GetArrayLength();
        // The count is checked before any member is read, so 0 or 101 items fail at once.
        if (length is < 1 or > MaximumItems) return false;
        var ids = ImmutableArray.CreateBuilder<string>(length);
        foreach (var item in items.EnumerateArray())
        {
            if (!HasExactKeys(item, ItemKeys) || !TryGuid(item, "orderItemSyncId", out var id)
                || ids.Count > 0 && string.CompareOrdinal(ids[^1], id) >= 0) return false;
            ids.Add(id!);
        }
        itemIds = ids.MoveToImmutable();
        return true;
    }
    private static bool TryVersion(JsonElement value, string name, out long version)
    {
        version = 0;
        // TryGetInt64 fails for fractions and for numbers outside the long range, and the range
        // test refuses 0 and long.MaxValue; for example 7 passes and 0 fails.
        return value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out version) && version is > 0 and < long.MaxValue;
    }
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 }
           && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// An object holding exactly these keys, each once.
    /// </summary>
    private static bool HasExactKeys(JsonElement value, string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        // For an item, {"orderItemSyncId": ..., "note": ...} has two names against one key and
        // fails on the count alone.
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
        // Only the lowercase hyphenated form survives the round trip through ToString("D"), and
        // the all-zero GUID is refused.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty || value != guid.ToString("D")) return false;
        result = value;
        return true;
    }
}
