using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosOrderItemOptionsCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    ImmutableArray<HybridEdgePosOrderItemOptionsLineV1> Items)
{
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-item-options-kernel-v1";

    public const decimal MaximumExtraCharge = 9999999999999999.99m;
    private static readonly string[] RootKeys =
        ["expectedOrderVersion", "items", "orderSyncId"];
    private static readonly string[] ItemKeys =
        ["optionStableSyncIds", "orderItemSyncId"];
    private static readonly string[] ItemKeysWithExtraCharge =
        ["extraCharge", "optionStableSyncIds", "orderItemSyncId"];

    public byte[] CreateCanonicalPayload()
    {
        // Items are emitted in their array order, and the extra charge is left out when null.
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
        // The serializer's output is only an intermediate form; the canonical bytes are what get
        // returned, and the intermediate buffer is zeroed even if canonicalization throws.
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw); }
    }

    private static bool TryGuid(JsonElement value, string name,
        out string result)
    {
        // Callers get null in result whenever the property is missing, is not a string, or fails
        // the GUID rules.
        result = null;
        return value.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String
            && CanonicalGuid(property.GetString(), out result);
    }

    private static bool CanonicalGuid(string value, out string result)
    {
        result = null;
        // A GUID is accepted only in lowercase-hyphenated "D" form that round-trips exactly, and
        // never as the all-zero value, so each id has a single spelling in the payload.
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
