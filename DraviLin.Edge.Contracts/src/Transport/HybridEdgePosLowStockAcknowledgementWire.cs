/*
 * Builds and checks the canonical JSON form of a low-stock acknowledgement, and maps each
 * acknowledgement action to the user permission its lease needs. CreateCanonicalPayload validates
 * a record, writes its four fields, canonicalizes them with CanonicalJsonV1 and caps the result at
 * 1024 bytes. Parse accepts only input that matches, byte for byte, what CreateCanonicalPayload
 * produces for the value it decodes. The lease request and the binding accept the same four
 * actions as Validate, so any action valid in a payload also resolves to a permission set.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosLowStockAcknowledgementPayloadV1(
    string Action,
    string AcknowledgementStableSyncId,
    long? NotificationId,
    string? UserStableSyncId)
{
    public const int MaximumCanonicalPayloadBytes = 1024;
    /// <summary>
    /// Keys in the only order Parse accepts, which is ordinal order, so
    /// "acknowledgementStableSyncId" comes before "action".
    /// </summary>
    private static readonly string[] Properties = ["acknowledgementStableSyncId", "action", "notificationId", "userStableSyncId"];
    public static byte[] CreateCanonicalPayload(HybridEdgePosLowStockAcknowledgementPayloadV1 value)
    {
        var v = Validate(value);
        using var stream = new MemoryStream();
        byte[] payload;
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject(); w.WriteString("action", v.Action);
            w.WriteString("acknowledgementStableSyncId", v.AcknowledgementStableSyncId);
            // The key is written as null when there is no id, so the object always carries the
            // four properties that RequireExactObject demands.
            if (v.NotificationId is { } id) w.WriteNumber("notificationId", id); else w.WriteNull("notificationId");
            w.WriteString("userStableSyncId", v.UserStableSyncId); w.WriteEndObject();
        }
        payload = stream.ToArray();
        // The intermediate, non-canonical bytes are wiped in finally whether canonicalization
        // succeeds or throws.
        try
        {
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(payload);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                // Oversized canonical output is wiped before the exception discards it.
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }
    public byte[] CreateCanonicalPayload() => CreateCanonicalPayload(this);
    public static HybridEdgePosLowStockAcknowledgementPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Empty or over-limit input is rejected before any parsing work is done.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes) throw Invalid();
        // The span is copied because JsonDocument needs memory rather than a span, and so the copy
        // can be wiped afterwards.
        byte[] copy = canonicalPayloadJsonUtf8.ToArray();
        // Starts empty so the finally block can wipe it even when parsing fails before
        // re-encoding.
        byte[] expected = [];
        try
        {
            using var document = JsonDocument.Parse(copy, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 4 });
            var root = document.RootElement; RequireExactObject(root);
            var value = Validate(new(RequiredString(root, "action"), RequiredString(root, "acknowledgementStableSyncId"), OptionalInt64(root, "notificationId"), OptionalString(root, "userStableSyncId")));
            expected = CreateCanonicalPayload(value);
            // Re-encoding the decoded value and comparing rejects every input whose bytes differ
            // from the canonical form, even when it decodes to the same valid value.
            if (!CryptographicOperations.FixedTimeEquals(copy, expected)) throw Invalid();
            return value;
        }
        catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or OverflowException or FormatException) { throw Invalid(error); }
        finally { CryptographicOperations.ZeroMemory(copy); CryptographicOperations.ZeroMemory(expected); }
    }
    /// <summary>
    /// Seen needs a user and a notification, MarkAllSeen only a user, Resolve only a notification,
    /// and ResolveAll neither. For example, Resolve with notificationId 0, or with a user id,
    /// throws. A notification id is checked only when present and must be positive. Ids must
    /// already equal their NormalizeStableId form.
    /// </summary>
    private static HybridEdgePosLowStockAcknowledgementPayloadV1 Validate(HybridEdgePosLowStockAcknowledgementPayloadV1 value)
    {
        var ack = ExactId(value.AcknowledgementStableSyncId); var user = value.UserStableSyncId is null ? null : ExactId(value.UserStableSyncId);
        bool knownAction = value.Action is "Seen" or "MarkAllSeen" or "Resolve" or "ResolveAll";
        bool userRequired = value.Action is "Seen" or "MarkAllSeen";
        bool notificationRequired = value.Action is "Seen" or "Resolve";
        if (!knownAction || value.NotificationId is <= 0 ||
            userRequired != (user is not null) ||
            notificationRequired != value.NotificationId.HasValue)
            throw Invalid();
        return new(value.Action, ack, value.NotificationId, user);
    }
    private static void RequireExactObject(JsonElement value)
    {
        // Comparing the sequence of names with Properties rejects missing, extra, duplicated or
        // reordered keys in a single check.
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(static property => property.Name).SequenceEqual(Properties, StringComparer.Ordinal)) throw Invalid();
    }
    private static string RequiredString(JsonElement owner, string name) => owner.GetProperty(name) is { ValueKind: JsonValueKind.String } value && value.GetString() is { } text ? text : throw Invalid();
    private static string? OptionalString(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Null => null, _ => throw Invalid() }; }
    /// <summary>
    /// Numbers outside the Int64 range, or written with a fraction, fail TryGetInt64 and are
    /// rejected.
    /// </summary>
    private static long? OptionalInt64(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind switch { JsonValueKind.Number when value.TryGetInt64(out long number) => number, JsonValueKind.Null => null, _ => throw Invalid() }; }
    /// <summary>
    /// An id not already in normalized form is rejected rather than rewritten, so each value has
    /// one accepted encoding.
    /// </summary>
    private static string ExactId(string value) { string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value)); return normalized == value ? normalized : throw Invalid(); }
    private static InvalidDataException Invalid(Exception? inner = null) => new("The low-stock acknowledgement payload is invalid.", inner);
}
public sealed record HybridEdgePosLowStockAcknowledgementLeaseRequestV1
{
    public const int CurrentContractVersion = 1;
    public HybridEdgePosLowStockAcknowledgementLeaseRequestV1(int contractVersion, string action)
    {
        // Only version 1 is accepted. The action is checked through the binding, so an unknown
        // action throws ArgumentOutOfRangeException.
        if (contractVersion != CurrentContractVersion) throw new ArgumentOutOfRangeException(nameof(contractVersion));
        var binding = HybridEdgePosLowStockAcknowledgementLeaseBindingV1.Require(action);
        ContractVersion = contractVersion; Action = binding.Action;
    }
    public int ContractVersion { get; }
    public string Action { get; }
}
public sealed record HybridEdgePosLowStockAcknowledgementLeaseBindingV1
{
    private HybridEdgePosLowStockAcknowledgementLeaseBindingV1(string action, ImmutableArray<string> requiredUserPermissions)
    { Action = action; RequiredUserPermissions = requiredUserPermissions; RequiredUserPermissionsSha256 = HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions); }
    public string Action { get; }
    public ImmutableArray<string> RequiredUserPermissions { get; }
    public string RequiredUserPermissionsSha256 { get; }
    /// <summary>
    /// Seen and MarkAllSeen require CanViewInventory, while Resolve and ResolveAll require
    /// CanAdjustInventory. Each call builds a new binding and computes the hash of its permission
    /// list.
    /// </summary>
    public static HybridEdgePosLowStockAcknowledgementLeaseBindingV1 Require(string action) => action switch
    { "Seen" or "MarkAllSeen" => new(action, ImmutableCollectionsMarshal.AsImmutableArray(new[] { "CanViewInventory" })), "Resolve" or "ResolveAll" => new(action, ImmutableCollectionsMarshal.AsImmutableArray(new[] { "CanAdjustInventory" })), _ => throw new ArgumentOutOfRangeException(nameof(action)) };
}
