/*
 * Parses and serializes the signed command that changes a POS order's operational state. TryParse
 * accepts a JSON object only when it holds exactly the six root keys, each field passes its strict
 * check, the action agrees with the outer command type, and the non-null fields fit that action's
 * shape. For the caught exception types it returns false instead of throwing.
 * CreateCanonicalPayload writes the same six keys back, so a payload it produces passes
 * HasExactKeys.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Signed durable POS-owned operational order state command.
/// </summary>
public sealed partial record HybridEdgePosOrderOperationalStateCommandV1(
    string Action,
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string? TargetStatus,
    string? OrderItemStableSyncId,
    long? ExpectedOrderItemVersion)
{
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-operational-state-kernel-v1";
    public const string ContractVersion = "pos-order-operational-state-v1";
    public const string ActionSetStatus = "SetStatus";
    public const string ActionComplete = "Complete";
    public const string ActionFinalizeOperations = "FinalizeOperations";
    public const string ActionSetItemStatus = "SetItemStatus";
    public const string ActionConfirmChange = "ConfirmChange";

    /// <summary>
    /// The keys are listed in ordinal order, the same order as the anonymous object in
    /// CreateCanonicalPayload.
    /// </summary>
    private static readonly string[] RootKeys =
    [
        "action",
        "expectedOrderItemVersion",
        "expectedOrderVersion",
        "orderItemSyncId",
        "orderSyncId",
        "targetStatus"
    ];

    public static bool TryParse(
        string commandType,
        JsonElement payload,
        out HybridEdgePosOrderOperationalStateCommandV1? command)
    {
        command = null;
        // JsonElement accessors throw InvalidOperationException when a value has an unexpected
        // kind. That type, ArgumentException and OverflowException all become false here; any
        // other exception still propagates.
        try
        {
            if (!HasExactKeys(payload)
                || !TryCanonicalGuid(payload, "orderSyncId", out var orderSyncId)
                || !TryPositiveInt64(payload, "expectedOrderVersion", out var expectedOrderVersion)
                || !TryNullableString(payload, "targetStatus", 64, out var targetStatus)
                || !TryNullableCanonicalGuid(payload, "orderItemSyncId", out var itemSyncId)
                || !TryNullablePositiveInt64(payload, "expectedOrderItemVersion", out var expectedItemVersion)
                || !payload.TryGetProperty("action", out var actionElement)
                || actionElement.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // GetString cannot return null here, because the token kind was already confirmed as
            // String.
            var action = actionElement.GetString()!;
            if (!ActionMatchesCommand(commandType, action))
            {
                return false;
            }

            var parsed = new HybridEdgePosOrderOperationalStateCommandV1(
                action,
                orderSyncId,
                expectedOrderVersion,
                targetStatus,
                itemSyncId,
                expectedItemVersion);
            // The per-field readers each allow null on their own; this step decides which fields
            // must be null or set for the chosen action.
            if (!parsed.HasExactActionShape())
            {
                return false;
            }

            command = parsed;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            command = null;
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // Under default options null properties are written as JSON null, so all six keys are
        // always present, as HasExactKeys requires when the payload is parsed again.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            action = Action,
            expectedOrderItemVersion = ExpectedOrderItemVersion,
            expectedOrderVersion = ExpectedOrderVersion,
            orderItemSyncId = OrderItemStableSyncId,
            orderSyncId = OrderStableSyncId,
            targetStatus = TargetStatus
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // This runs even when canonicalization throws, so the intermediate serialized bytes
            // are always cleared.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Each of the five command types admits exactly one action, and an unknown command type
    /// matches none.
    /// </summary>
    public static bool ActionMatchesCommand(string commandType, string action)
        => commandType switch
        {
            "order.status-changed" => action == ActionSetStatus,
            "order.completed" => action == ActionComplete,
            "order.operations-finalized" => action == ActionFinalizeOperations,
            "order.item-status-changed" => action == ActionSetItemStatus,
            "payment.change-confirmed" => action == ActionConfirmChange,
            _ => false
        };

    public static bool IsCommandType(string value)
        => value is "order.status-changed" or "order.completed"
            or "order.operations-finalized" or "order.item-status-changed"
            or "payment.change-confirmed";

    /// <summary>
    /// SetStatus needs a target status and no item fields. Complete, FinalizeOperations and
    /// ConfirmChange need all three optional fields null. SetItemStatus needs all three set, with a
    /// positive item version. Any other action string fails.
    /// </summary>
    private bool HasExactActionShape()
        => Action switch
        {
            ActionSetStatus => TargetStatus is not null && OrderItemStableSyncId is null
                && ExpectedOrderItemVersion is null,
            ActionComplete or ActionFinalizeOperations or ActionConfirmChange =>
                TargetStatus is null && OrderItemStableSyncId is null
                && ExpectedOrderItemVersion is null,
            ActionSetItemStatus => TargetStatus is not null && OrderItemStableSyncId is not null
                && ExpectedOrderItemVersion is > 0,
            _ => false
        };

    /// <summary>
    /// An object holding exactly the six root keys, each once.
    /// </summary>
    private static bool HasExactKeys(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return false;
        // EnumerateObject yields repeated names as well, so duplicates reach the Distinct check.
        // For example, an object with action twice and no targetStatus has six names but only five
        // distinct ones, and is rejected.
        var names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == RootKeys.Length
               && names.Distinct(StringComparer.Ordinal).Count() == names.Length
               && names.All(name => RootKeys.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryCanonicalGuid(JsonElement value, string name, out string result)
    {
        result = null!;
        // Only the lowercase hyphenated D form passes, because the text must equal the parsed
        // value re-formatted with D; an uppercase GUID parses but fails that comparison, and
        // Guid.Empty is refused. The assignment at the end runs only after every earlier check
        // passes, so result stays null on failure.
        return value.TryGetProperty(name, out var element)
               && element.ValueKind == JsonValueKind.String
               && Guid.TryParseExact(element.GetString(), "D", out var parsed)
               && parsed != Guid.Empty
               && element.GetString() == parsed.ToString("D")
               && (result = element.GetString()!) is not null;
    }

    private static bool TryNullableCanonicalGuid(JsonElement value, string name, out string? result)
    {
        result = null;
        if (!value.TryGetProperty(name, out var element)) return false;
        // The key must exist. An explicit JSON null is accepted and leaves result null.
        return element.ValueKind == JsonValueKind.Null ||
               TryCanonicalGuid(value, name, out result);
    }

    private static bool TryPositiveInt64(JsonElement value, string name, out long result)
    {
        result = 0;
        // TryGetInt64 fails for fractional or out-of-range numbers such as 1.5. Because
        // long.MaxValue itself is also refused, accepted versions run from 1 to long.MaxValue - 1.
        return value.TryGetProperty(name, out var element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt64(out result)
               && result is > 0 and < long.MaxValue;
    }

    private static bool TryNullablePositiveInt64(JsonElement value, string name, out long? result)
    {
        result = null;
        if (!value.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind == JsonValueKind.Null) return true;
        // This uses the same range as TryPositiveInt64: zero, negatives and long.MaxValue fail.
        if (element.ValueKind != JsonValueKind.Number
            || !element.TryGetInt64(out var number)
            || number is < 1 or long.MaxValue)
        {
            return false;
        }

        result = number;
        return true;
    }

    private static bool TryNullableString(
        JsonElement value,
        string name,
        int maximum,
        out string? result)
    {
        result = null;
        if (!value.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String) return false;
        var text = element.GetString();
        // This rejects empty text, text longer than the maximum in UTF-16 units (64 for
        // targetStatus), surrounding whitespace such as " Ready", and any control character.
        if (text is not { Length: > 0 } || text.Length > maximum
            || text != text.Trim() || text.Any(char.IsControl))
        {
            return false;
        }

        result = text;
        return true;
    }
}
