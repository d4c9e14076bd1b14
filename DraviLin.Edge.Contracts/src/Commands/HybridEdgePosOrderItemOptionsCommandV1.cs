/*
 * Holds a request to set option ids and an optional extra charge on the items of one order, tied
 * to an expected order version. TryParse checks a JSON element strictly and builds the record only
 * when every check passes. Those checks cover exact key sets, canonical lowercase GUIDs, bounded
 * counts and bounded two-decimal amounts. CreateCanonicalPayload serializes the record under the
 * same key names TryParse requires and passes the bytes to CanonicalJsonV1. HasExactKeys, TryGuid
 * and CanonicalGuid serve both the root and the item checks.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// The primary constructor validates nothing. Distinct item ids and sorted option ids are
/// guaranteed only for instances built by TryParse.
/// </summary>
public sealed record HybridEdgePosOrderItemOptionsCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<HybridEdgePosOrderItemOptionsLineV1> Items)
{
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-item-options-kernel-v1";

    /// <summary>
    /// This is the largest charge TryParse accepts, inclusive: sixteen integer digits and two
    /// decimals.
    /// </summary>
    public const decimal MaximumExtraCharge = 9999999999999999.99m;
    /// <summary>
    /// HasExactKeys compares these arrays as sets, so their order does not matter there.
    /// </summary>
    private static readonly string[] RootKeys =
        ["expectedOrderVersion", "items", "orderSyncId"];
    private static readonly string[] ItemKeys =
        ["optionStableSyncIds", "orderItemSyncId"];
    private static readonly string[] ItemKeysWithExtraCharge =
        ["extraCharge", "optionStableSyncIds", "orderItemSyncId"];

    public byte[] CreateCanonicalPayload()
    {
        // WhenWritingNull drops a null ExtraCharge, so an item without a charge carries only the
        // two ItemKeys, which TryParse accepts.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = ExpectedOrderVersion,
            items = Items
                .Select(item => new
                {
                    extraCharge = item.ExtraCharge,
                    optionStableSyncIds = item.OptionStableSyncIds,
                    orderItemSyncId = item.OrderItemStableSyncId
                }),
            orderSyncId = OrderStableSyncId
        }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        // The finally clears the intermediate serializer buffer even if canonicalization throws,
        // and only the canonical copy is returned.
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Exact keys, a canonical order id, a version in (0, long.MaxValue) and 1 to 128 items, each
    /// with a distinct canonical item id, up to 64 sorted unique option ids and, when present, an
    /// extra charge from 0 to MaximumExtraCharge with at most two decimals. False otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderItemOptionsCommandV1? command)
    {
        command = null;
        // GetProperty cannot miss a key here because HasExactKeys already confirmed all three.
        // TryGetInt64 fails on fractions and out-of-range numbers, and zero, negative values and
        // long.MaxValue are rejected explicitly.
        if (!HasExactKeys(payload, RootKeys)
            || !TryGuid(payload, "orderSyncId", out var orderSyncId)
            || payload.GetProperty("expectedOrderVersion") is not { ValueKind: JsonValueKind.Number } versionElement
            || !versionElement.TryGetInt64(out var version)
            || version is <= 0 or long.MaxValue
            || payload.GetProperty("items") is not { ValueKind: JsonValueKind.Array } itemsElement
            || itemsElement.GetArrayLength() is < 1 or > HybridEdgePosOrderCommandGuardV1.MaximumItems)
        {
            return false;
        }

        // Capacity equals the array length, and any item that fails returns early. So
        // MoveToImmutable at the end finds Count equal to Capacity.
        var items = ImmutableArray.CreateBuilder<HybridEdgePosOrderItemOptionsLineV1>(itemsElement.GetArrayLength());
        foreach (var item in itemsElement.EnumerateArray())
        {
            decimal? extraCharge = null;
            // An item needs either the two base keys or those two plus extraCharge. A repeated
            // orderItemSyncId is caught by scanning the lines already built. An empty options
            // array passes.
            if (!(HasExactKeys(item, ItemKeys) || HasExactKeys(item, ItemKeysWithExtraCharge))
                || !TryGuid(item, "orderItemSyncId", out var orderItemSyncId)
                || items.Any(existing => existing.OrderItemStableSyncId == orderItemSyncId)
                || item.GetProperty("optionStableSyncIds") is not { ValueKind: JsonValueKind.Array } optionsElement
                || optionsElement.GetArrayLength() > HybridEdgePosOrderCommandGuardV1.MaximumOptionsPerItem)
            {
                return false;
            }

            var options = ImmutableArray.CreateBuilder<string>(optionsElement.GetArrayLength());
            foreach (var option in optionsElement.EnumerateArray())
            {
                // Option ids must be strictly ascending, which also rules out repeats.
                if (option.ValueKind != JsonValueKind.String
                    || !CanonicalGuid(option.GetString(), out var optionId)
                    || options.Count > 0 && string.CompareOrdinal(options[^1], optionId) >= 0)
                {
                    return false;
                }
                options.Add(optionId);
            }

            if (item.TryGetProperty("extraCharge", out var chargeElement))
            {
                // Decimal equality ignores trailing zeros, so 1.50 passes. By contrast, 1.005
                // rounds toward zero to 1.00, differs from itself and is rejected.
                if (chargeElement.ValueKind != JsonValueKind.Number
                    || !chargeElement.TryGetDecimal(out var charge)
                    || charge < 0m || charge > MaximumExtraCharge
                    || decimal.Round(charge, 2, MidpointRounding.ToZero) != charge)
                {
                    return false;
                }
                extraCharge = charge;
            }
            // Each options builder was sized to its array, so MoveToImmutable succeeds once every
            // option is added.
            items.Add(new HybridEdgePosOrderItemOptionsLineV1(orderItemSyncId, options.MoveToImmutable(), extraCharge));
        }

        command = new HybridEdgePosOrderItemOptionsCommandV1(orderSyncId, version, items.MoveToImmutable());
        return true;
    }

    private static bool HasExactKeys(JsonElement value, string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        // A repeated property name makes Distinct shorten the list and fail. With equal lengths,
        // no repeats and every name in keys, the key set matches exactly.
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == keys.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => keys.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryGuid(JsonElement value, string name,
        out string result)
    {
        result = null;
        return value.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && CanonicalGuid(property.GetString(), out result);
    }

    private static bool CanonicalGuid(string value, out string result)
    {
        result = null;
        // Only the hyphenated form of a non-empty GUID passes. The round-trip comparison rejects
        // uppercase hex because ToString("D") emits lowercase, and the input string is returned
        // unchanged.
        if (!Guid.TryParseExact(value, "D", out var guid)
            || guid == Guid.Empty
            || value != guid.ToString("D"))
        {
            return false;
        }
        result = value;
        return true;
    }
}
