/*
 * Defines the version 1 command that applies or undoes a complimentary treatment on one order
 * item, tied to an expected order version and a reason. TryParse checks the exact five-key shape,
 * canonical non-empty GUIDs for the order and the item, the version range and the action. It then
 * decides whether the reason is acceptable for that action. CreateCanonicalPayload writes the same
 * five keys through CanonicalJsonV1 and clears the intermediate buffer.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>Intention to grant or undo a mandatory reason-carrying comp.</summary>
public sealed record HybridEdgePosOrderItemComplimentaryCommandV1(
    string OrderStableSyncId,
    long ExpectedOrderVersion,
    string OrderItemStableSyncId,
    string Action,
    string Reason)
{
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string CurrentEngineVersion = "pos-order-item-complimentary-kernel-v1";
    public const string ApplyAction = "apply";
    public const string UndoAction = "undo";
    public const int MaximumReasonLength = 200;
    private static readonly string[] RootKeys =
    {
        "action",
        "expectedOrderVersion",
        "orderItemSyncId",
        "orderSyncId",
        "reason"
    };

    /// <summary>
    /// A reason must be 1 to 200 characters, with no leading or trailing whitespace and no control
    /// characters; for example " comp" fails the Trim comparison, and a tab inside fails the
    /// control check.
    /// </summary>
    public static bool IsValidReason(string? reason) =>
        reason is { Length: > 0 and <= MaximumReasonLength } value &&
        value == value.Trim() &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Reads a payload with exactly the five root keys: canonical order and item ids, a positive
    /// expected version, "apply" or "undo", and a valid reason. Apply needs a reason; undo may
    /// carry null.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosOrderItemComplimentaryCommandV1? command)
    {
        command = null;
        if (payload.ValueKind != JsonValueKind.Object)
            return false;
        string[] names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        // The || chain short-circuits, so the GetProperty calls run only after the shape check has
        // confirmed that every key exists; the version must lie between 1 and long.MaxValue - 1.
        if (names.Length != RootKeys.Length ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Length ||
            !names.All(name => RootKeys.Contains(name, StringComparer.Ordinal)) ||
            !TryGuid(payload, "orderSyncId", out string order) ||
            !TryGuid(payload, "orderItemSyncId", out string item) ||
            payload.GetProperty("expectedOrderVersion") is not { ValueKind: JsonValueKind.Number } versionElement ||
            !versionElement.TryGetInt64(out long version) || version <= 0 || version == long.MaxValue ||
            payload.GetProperty("action") is not { ValueKind: JsonValueKind.String } actionElement)
            return false;
        string? action = actionElement.GetString();
        JsonElement reasonElement = payload.GetProperty("reason");
        string? reason = reasonElement.ValueKind == JsonValueKind.String ? reasonElement.GetString() : null;
        // A string reason must be valid whatever the action, so an invalid string fails even for
        // undo; JSON null is allowed only for undo, and any other kind, such as a number, fails.
        bool validReason = reasonElement.ValueKind == JsonValueKind.String
            ? IsValidReason(reason)
            : reasonElement.ValueKind == JsonValueKind.Null && action == UndoAction;
        // The action is matched ordinally and case-sensitively, so "Apply" is rejected.
        if (action is not (ApplyAction or UndoAction) || !validReason)
            return false;
        // For an undo with a null reason, the command's Reason holds null; CreateCanonicalPayload
        // then writes reason as JSON null, which this parser accepts again.
        command = new(order, version, item, action, reason!);
        return true;
    }

    public byte[] CreateCanonicalPayload()
    {
        var value = new
        {
            action = Action,
            expectedOrderVersion = ExpectedOrderVersion,
            orderItemSyncId = OrderItemStableSyncId,
            orderSyncId = OrderStableSyncId,
            reason = Reason
        };
        var raw = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return CanonicalJsonV1.CanonicalizeToUtf8(raw); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Fails when the key is absent or not a string, before the GUID check runs; GetString is
    /// non-null for a String element.
    /// </summary>
    private static bool TryGuid(JsonElement value, string name, out string result)
    {
        result = null!;
        return value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String &&
               CanonicalGuid(item.GetString()!, out result);
    }

    /// <summary>
    /// Same rule as the guest-count command: only a non-empty GUID whose text equals its own
    /// lowercase D form is accepted, so an uppercase GUID is refused.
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
