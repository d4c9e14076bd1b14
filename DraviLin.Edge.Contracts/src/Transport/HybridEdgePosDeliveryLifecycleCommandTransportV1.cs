/*
 * Builds and checks the byte form of a delivery lifecycle command payload: an action on an order,
 * optional courier fields, expected versions, a snapshot hash and up to 100 order-item lines.
 * CreateCanonicalPayload validates the fields, writes them as compact JSON in a fixed property
 * order, passes the bytes through CanonicalJsonV1 and caps the size. Parse reads the JSON strictly
 * and validates it the same way. It then rebuilds the bytes with CreateCanonicalPayload and
 * accepts the input only when both byte arrays are identical. Temporary byte buffers are zeroed
 * before either method returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public sealed partial record HybridEdgePosDeliveryLifecyclePayloadV1(
    string Action,
    string? CourierName,
    string? CourierStableSyncId,
    string? CourierUserStableSyncId,
    long? ExpectedCourierRevision,
    string ExpectedDeliverySnapshotSha256,
    long ExpectedOrderVersion,
    ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1> Items,
    string OrderSyncId,
    string? TargetDeliveryStatus)
{
    /// <summary>
    /// The 65,536-byte cap is checked on the canonical output when creating, and on the raw input
    /// before Parse does any JSON work.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 64 * 1024;
    private const int MaximumItems = 100;
    /// <summary>
    /// Listed in the exact order the writer emits root properties; RequireExactObject compares
    /// against this sequence, so reordering or adding a property here must be matched in
    /// CreateCanonicalPayload or every Parse fails.
    /// </summary>
    private static readonly string[] RootProperties =
    {
        "action",
        "courierName",
        "courierStableSyncId",
        "courierUserStableSyncId",
        "expectedCourierRevision",
        "expectedDeliverySnapshotSha256",
        "expectedOrderVersion",
        "items",
        "orderSyncId",
        "targetDeliveryStatus",
    };

    public static byte[] CreateCanonicalPayload(
        string action,
        string? courierName,
        string? courierStableSyncId,
        string? courierUserStableSyncId,
        long? expectedCourierRevision,
        string expectedDeliverySnapshotSha256,
        long expectedOrderVersion,
        ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1> items,
        string orderSyncId,
        string? targetDeliveryStatus)
    {
        // Validation runs before writing, so the trimmed courier name and status, null for blank
        // courier ids, and the checked item ids are what reach the bytes.
        HybridEdgePosDeliveryLifecyclePayloadV1 payload = Validate(new(
            action,
            courierName,
            courierStableSyncId,
            courierUserStableSyncId,
            expectedCourierRevision,
            expectedDeliverySnapshotSha256,
            expectedOrderVersion,
            items,
            orderSyncId,
            targetDeliveryStatus));
        using MemoryStream stream = new();
        // Holds the writer output before canonicalization so the finally block can zero it whether
        // or not canonicalization or the size check throws.
        byte[]? rented = null;
        try
        {
            // The writer is disposed, which flushes it, before stream.ToArray reads the buffer;
            // reading inside this block could miss bytes still held by the writer.
            using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = false }))
            {
                writer.WriteStartObject();
                writer.WriteString("action", payload.Action);
                WriteNullableString(writer, "courierName", payload.CourierName);
                WriteNullableString(writer, "courierStableSyncId", payload.CourierStableSyncId);
                WriteNullableString(writer, "courierUserStableSyncId", payload.CourierUserStableSyncId);
                WriteNullableInt64(writer, "expectedCourierRevision", payload.ExpectedCourierRevision);
                writer.WriteString("expectedDeliverySnapshotSha256", payload.ExpectedDeliverySnapshotSha256);
                writer.WriteNumber("expectedOrderVersion", payload.ExpectedOrderVersion);
                writer.WritePropertyName("items");
                writer.WriteStartArray();
                foreach (var item in payload.Items)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("expectedItemVersion", item.ExpectedItemVersion);
                    writer.WriteString("orderItemSyncId", item.OrderItemSyncId);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteString("orderSyncId", payload.OrderSyncId);
                WriteNullableString(writer, "targetDeliveryStatus", payload.TargetDeliveryStatus);
                writer.WriteEndObject();
            }

            rented = stream.ToArray();
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(rented);
            // The limit applies to the canonical bytes, and the oversized array is zeroed before
            // the exception leaves.
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally
        {
            if (rented is not null) CryptographicOperations.ZeroMemory(rented);
        }
    }

    public static HybridEdgePosDeliveryLifecyclePayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw Invalid();
        // Copied into an array so it can be handed to JsonDocument, compared with the regenerated
        // bytes and zeroed in the finally block.
        byte[] expected = canonicalPayloadJsonUtf8.ToArray();
        byte[]? regenerated = null;
        try
        {
            using JsonDocument document = JsonDocument.Parse(
                expected,
                new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
            JsonElement root = document.RootElement;
            // Rejects a root that is not an object or whose property names are not exactly
            // RootProperties in that order; a missing, extra, duplicated or reordered key fails
            // here.
            RequireExactObject(root, RootProperties);
            HybridEdgePosDeliveryLifecyclePayloadV1 payload = Validate(new(
                RequiredString(root, "action"),
                OptionalString(root, "courierName"),
                OptionalString(root, "courierStableSyncId"),
                OptionalString(root, "courierUserStableSyncId"),
                OptionalInt64(root, "expectedCourierRevision"),
                RequiredString(root, "expectedDeliverySnapshotSha256"),
                RequiredInt64(root, "expectedOrderVersion"),
                ReadItems(root.GetProperty("items")),
                RequiredString(root, "orderSyncId"),
                OptionalString(root, "targetDeliveryStatus")));
            // Rebuilding from the validated fields and demanding byte equality rejects input that
            // is valid JSON but not this exact form, such as extra spaces, a courierName with a
            // space that Validate trims away, or an empty courierStableSyncId that Validate turns
            // into null.
            regenerated = CreateCanonicalPayload(
                payload.Action,
                payload.CourierName,
                payload.CourierStableSyncId,
                payload.CourierUserStableSyncId,
                payload.ExpectedCourierRevision,
                payload.ExpectedDeliverySnapshotSha256,
                payload.ExpectedOrderVersion,
                payload.Items,
                payload.OrderSyncId,
                payload.TargetDeliveryStatus);
            // FixedTimeEquals also returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(expected, regenerated))
                throw Invalid();
            return payload;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or OverflowException or FormatException)
        {
            // Library failures from parsing, property lookup or number conversion are rethrown as
            // InvalidDataException with the original as inner; an InvalidDataException from
            // Invalid itself is not in the filter and passes through unchanged.
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
            if (regenerated is not null) CryptographicOperations.ZeroMemory(regenerated);
        }
    }

    /// <summary>
    /// Returns the payload in its exact form: a known action, canonical ids and snapshot hash,
    /// positive versions, bounded courier name and status, and unique items; throws otherwise.
    /// </summary>
    private static HybridEdgePosDeliveryLifecyclePayloadV1 Validate(HybridEdgePosDeliveryLifecyclePayloadV1 payload)
    {
        // A null courier revision passes because a null long? matches neither pattern; a present
        // revision, like the order version, must lie in 1 to long.MaxValue - 1, so 0, -5 and
        // long.MaxValue are all rejected.
        if (payload.Action is not (HybridEdgePosDeliveryLifecycleActionsV1.AssignCourier
                or HybridEdgePosDeliveryLifecycleActionsV1.UpdateStatus
                or HybridEdgePosDeliveryLifecycleActionsV1.MarkItemsDelivered
                or HybridEdgePosDeliveryLifecycleActionsV1.UndoDeliveredItems
                or HybridEdgePosDeliveryLifecycleActionsV1.CustomerDelivered)
            || payload.ExpectedOrderVersion is <= 0 or long.MaxValue
            || payload.ExpectedCourierRevision is <= 0 or long.MaxValue)
        {
            throw Invalid();
        }

        // Returns a normalized copy rather than only checking; Parse relies on that copy differing
        // from the input whenever the input was not already normalized.
        return payload with
        {
            CourierName = OptionalBounded(payload.CourierName, 100),
            CourierStableSyncId = OptionalExactId(payload.CourierStableSyncId),
            CourierUserStableSyncId = OptionalExactId(payload.CourierUserStableSyncId),
            ExpectedDeliverySnapshotSha256 = ExactSha(payload.ExpectedDeliverySnapshotSha256),
            Items = NormalizeItems(payload.Items),
            OrderSyncId = ExactId(payload.OrderSyncId),
            TargetDeliveryStatus = OptionalBounded(payload.TargetDeliveryStatus, 32)
        };
    }

    private static ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1> NormalizeItems(
        ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1> items)
    {
        // A default array is rejected, while an empty one passes and yields an empty items list.
        if (items.IsDefault || items.Length > MaximumItems) throw Invalid();
        HashSet<string> identities = new(StringComparer.Ordinal);
        ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1>.Builder builder = ImmutableArray.CreateBuilder<HybridEdgePosDeliveryLifecycleLinePayloadV1>(items.Length);
        foreach (var item in items)
        {
            if (item.ExpectedItemVersion is <= 0 or long.MaxValue) throw Invalid();
            string identity = ExactId(item.OrderItemSyncId);
            // Duplicates are found by ordinal comparison after ExactId, so two lines naming the
            // same item id fail even if their versions differ.
            if (!identities.Add(identity)) throw Invalid();
            builder.Add(item with { OrderItemSyncId = identity });
        }
        // MoveToImmutable requires the count to equal the builder capacity, which holds because
        // every input item is either added or causes a throw.
        return builder.MoveToImmutable();
    }

    private static ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1> ReadItems(JsonElement items)
    {
        // Length is checked before enumeration, so an array of 101 entries is rejected without
        // reading any line.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > MaximumItems) throw Invalid();
        ImmutableArray<HybridEdgePosDeliveryLifecycleLinePayloadV1>.Builder builder = ImmutableArray.CreateBuilder<HybridEdgePosDeliveryLifecycleLinePayloadV1>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            RequireExactObject(item, HybridEdgePosDeliveryLifecycleLinePayloadV1.Properties);
            builder.Add(new(
                RequiredInt64(item, "expectedItemVersion"),
                RequiredString(item, "orderItemSyncId")));
        }
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Null is written as an explicit JSON null instead of omitting the property, so every key
    /// stays present for RequireExactObject.
    /// </summary>
    private static void WriteNullableString(Utf8JsonWriter writer, string name, string? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteString(name, value);
    }

    private static void WriteNullableInt64(Utf8JsonWriter writer, string name, long? value)
    {
        if (value is null) writer.WriteNull(name);
        else writer.WriteNumber(name, value.Value);
    }

    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> properties)
    {
        // SequenceEqual compares names in document order, so both the set and the order of keys
        // must match exactly.
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(static property => property.Name).SequenceEqual(properties, StringComparer.Ordinal))
            throw Invalid();
    }

    /// <summary>
    /// Only a JSON string is accepted; a number or null for a required field throws.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
        => owner.GetProperty(name).ValueKind == JsonValueKind.String
            ? owner.GetProperty(name).GetString() ?? throw Invalid()
            : throw Invalid();

    private static string? OptionalString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // A JSON null maps to null; any kind other than string or null throws.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw Invalid(),
        };
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // TryGetInt64 fails for fractions and for values outside the long range, for example 1.5
        // or 9223372036854775808, which then throw.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : throw Invalid();
    }

    private static long? OptionalInt64(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        if (value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : throw Invalid();
    }

    private static string ExactId(string value)
    {
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value));
        // The id must already equal what NormalizeStableId returns, so ExactId rejects any id that
        // normalization would change instead of rewriting it.
        if (!string.Equals(normalized, value, StringComparison.Ordinal)) throw Invalid();
        return normalized;
    }

    /// <summary>
    /// Null, empty and whitespace-only courier ids become null rather than throwing.
    /// </summary>
    private static string? OptionalExactId(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : ExactId(value);

    private static string ExactSha(string value)
    {
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeSha256(value, nameof(value));
        // As with ExactId, the hash is accepted only if normalization leaves it unchanged.
        if (!string.Equals(normalized, value, StringComparison.Ordinal)) throw Invalid();
        return normalized;
    }

    private static string? OptionalBounded(string? value, int maxLength)
    {
        if (value is null) return null;
        // Surrounding whitespace is trimmed; a whitespace-only value trims to empty and throws,
        // and the length limit applies to the trimmed text.
        string normalized = value.Trim();
        if (normalized.Length is < 1 || normalized.Length > maxLength) throw Invalid();
        return normalized;
    }

    /// <summary>
    /// Every validation failure uses this one message, so the message text does not say which field
    /// was wrong.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
        => new("The delivery lifecycle payload is not canonical.", inner);
}

public sealed record HybridEdgePosDeliveryLifecycleLinePayloadV1(
    long ExpectedItemVersion,
    string OrderItemSyncId)
{
    /// <summary>
    /// Same ordered-key rule as RootProperties, matching the order in which the item writer emits
    /// its two properties.
    /// </summary>
    internal static readonly string[] Properties = { "expectedItemVersion", "orderItemSyncId" };
}
