/*
 * Builds and parses the byte-exact JSON payload of a kitchen item workflow command that marks
 * order lines ready or undoes that. CreateCanonicalPayload validates the fields, writes them with
 * Utf8JsonWriter in a fixed ordinal member order, canonicalizes the result and enforces the 64 KiB
 * ceiling. Parse goes the other way: it reads the JSON with strict options, requires each object
 * to hold exactly the expected members in that order, validates, then rebuilds the canonical bytes
 * and accepts the input only if they match byte for byte. Both directions share Validate, so the
 * same rules hold whichever way data flows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Exact payload of the canonical KitchenItemWorkflow command.
/// Every allowed member is required. Item order is significant.
/// </summary>
public sealed record HybridEdgePosKitchenItemWorkflowPayloadV1(
    string Action,
    long ExpectedOrderVersion,
    string ExpectedKitchenSnapshotSha256,
    ImmutableArray<HybridEdgePosKitchenItemWorkflowLinePayloadV1> Items,
    string OrderSyncId)
{
    /// <summary>Transparent canonical payload.json ceiling.</summary>
    public const int MaximumCanonicalPayloadBytes = 64 * 1024;

    /// <summary>Maximum number of lines in one payload.</summary>
    public const int MaximumItems = 500;

    /// <summary>
    /// Must stay in the same ordinal order the writer emits, because RequireExactObject compares
    /// against it in sequence; a missing, extra, duplicated or reordered member makes that
    /// comparison fail.
    /// </summary>
    private static readonly string[] RootProperties =
    {
        "action",
        "expectedKitchenSnapshotSha256",
        "expectedOrderVersion",
        "items",
        "orderSyncId",
    };

    /// <summary>Serializes the exact parsed, validated payload.</summary>
    public static byte[] CreateCanonicalPayload(
        string action,
        long expectedOrderVersion,
        string expectedKitchenSnapshotSha256,
        ImmutableArray<HybridEdgePosKitchenItemWorkflowLinePayloadV1> items,
        string orderSyncId)
    {
        // Validation runs before any writing, so invalid input throws before any output buffer is
        // allocated.
        var payload = Validate(new HybridEdgePosKitchenItemWorkflowPayloadV1(
            action, expectedOrderVersion, expectedKitchenSnapshotSha256, items, orderSyncId));
        using var stream = new MemoryStream();
        byte[] raw;
        // The writer sits in its own block so that disposing it flushes all buffered JSON into the
        // stream before ToArray reads it; reading inside the block could return a truncated
        // document.
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Members are written in ordinal order, matching RootProperties and the line
            // Properties array, and each line carries only its version and identity.
            writer.WriteStartObject();
            writer.WriteString("action", payload.Action);
            writer.WriteString("expectedKitchenSnapshotSha256", payload.ExpectedKitchenSnapshotSha256);
            writer.WriteNumber("expectedOrderVersion", payload.ExpectedOrderVersion);
            writer.WritePropertyName("items");
            writer.WriteStartArray();
            foreach (var line in payload.Items)
            {
                writer.WriteStartObject();
                writer.WriteNumber("expectedItemVersion", line.ExpectedItemVersion);
                writer.WriteString("orderItemSyncId", line.OrderItemSyncId);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteString("orderSyncId", payload.OrderSyncId);
            writer.WriteEndObject();
        }

        raw = stream.ToArray();
        try
        {
            // The size ceiling is checked on the canonical form rather than the raw writer output,
            // since those are the bytes Parse later accepts; an oversized result is wiped before
            // the exception leaves.
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }

            return canonical;
        }
        finally
        {
            // The intermediate raw bytes are cleared whether canonicalization succeeds or throws;
            // the returned array is left for the caller to manage.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>Parses bounded exact canonical kitchen workflow payload bytes.</summary>
    public static HybridEdgePosKitchenItemWorkflowPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Empty input and anything over 64 KiB are rejected before any parsing work, which also
        // bounds the size of the copy below.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw Invalid();
        }

        // Copied so the bytes can be compared and then cleared in the finally block; the caller's
        // span itself is not modified.
        byte[] observed = canonicalPayloadJsonUtf8.ToArray();
        byte[] canonical = Array.Empty<byte>();
        try
        {
            // MaxDepth 8 leaves room for the three levels this shape needs (root object, items
            // array, line objects) while rejecting deeper nesting.
            using var document = JsonDocument.Parse(observed, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 8,
            });
            var root = document.RootElement;
            // Member presence and order are checked before any GetProperty call, so the lookups
            // below do not hit a missing member.
            RequireExactObject(root, RootProperties);
            ImmutableArray<HybridEdgePosKitchenItemWorkflowLinePayloadV1> lines = ReadItems(root.GetProperty("items"));
            var payload = Validate(new HybridEdgePosKitchenItemWorkflowPayloadV1(
                RequiredString(root, "action"),
                RequiredInt64(root, "expectedOrderVersion"),
                RequiredString(root, "expectedKitchenSnapshotSha256"),
                lines,
                RequiredString(root, "orderSyncId")));
            // Round-trip check: re-serializing the validated values and comparing with the input
            // rejects anything semantically equal but spelled differently, such as extra
            // whitespace, other string escapes or another number spelling. FixedTimeEquals also
            // returns false when the lengths differ.
            canonical = CreateCanonicalPayload(
                payload.Action, payload.ExpectedOrderVersion,
                payload.ExpectedKitchenSnapshotSha256, payload.Items, payload.OrderSyncId);
            if (!CryptographicOperations.FixedTimeEquals(observed, canonical))
            {
                throw Invalid();
            }

            return payload;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException
            or KeyNotFoundException or OverflowException or FormatException)
        {
            // Parser and lookup failures are wrapped in the same InvalidDataException; an
            // InvalidDataException thrown by Invalid itself is not in the filter and passes
            // through unchanged.
            throw Invalid(ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(observed);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Action must be MarkReady or UndoReady, the order version must lie between 1 and
    /// long.MaxValue - 1, and there must be 1 to 500 lines. ExactId and ExactSha throw unless each
    /// value already equals its normalized form.
    /// </summary>
    private static HybridEdgePosKitchenItemWorkflowPayloadV1 Validate(HybridEdgePosKitchenItemWorkflowPayloadV1 value)
    {
        string orderSyncId = ExactId(value.OrderSyncId);
        string expectedSha = ExactSha(value.ExpectedKitchenSnapshotSha256);
        if (value.Action is not "MarkReady" and not "UndoReady"
            || value.ExpectedOrderVersion <= 0
            || value.ExpectedOrderVersion == long.MaxValue
            || value.Items.IsDefaultOrEmpty
            || value.Items.Length > MaximumItems)
        {
            throw Invalid();
        }

        // Ordinal set: two lines naming the same order item, even with different versions, reject
        // the whole payload, while distinct lines keep their input order.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var builder = ImmutableArray.CreateBuilder<HybridEdgePosKitchenItemWorkflowLinePayloadV1>(value.Items.Length);
        foreach (HybridEdgePosKitchenItemWorkflowLinePayloadV1 line in value.Items)
        {
            HybridEdgePosKitchenItemWorkflowLinePayloadV1 exact = ValidateItem(line);
            if (!identities.Add(exact.OrderItemSyncId))
            {
                throw Invalid();
            }

            builder.Add(exact);
        }

        // At this point the builder holds exactly Items.Length entries, which MoveToImmutable
        // requires.
        return value with
        {
            ExpectedKitchenSnapshotSha256 = expectedSha,
            Items = builder.MoveToImmutable(),
            OrderSyncId = orderSyncId,
        };
    }

    private static HybridEdgePosKitchenItemWorkflowLinePayloadV1 ValidateItem(
        HybridEdgePosKitchenItemWorkflowLinePayloadV1 item)
    {
        // Same range as the order version: 0, negatives and long.MaxValue are rejected, so 1 is
        // the smallest accepted value.
        if (item.ExpectedItemVersion <= 0 || item.ExpectedItemVersion == long.MaxValue)
        {
            throw Invalid();
        }

        return item with { OrderItemSyncId = ExactId(item.OrderItemSyncId) };
    }

    private static ImmutableArray<HybridEdgePosKitchenItemWorkflowLinePayloadV1> ReadItems(JsonElement items)
    {
        // Checked before sizing the builder, so its capacity is between 1 and 500 and
        // MoveToImmutable at the end sees a full builder.
        if (items.ValueKind != JsonValueKind.Array || items.GetArrayLength() is < 1 or > MaximumItems)
        {
            throw Invalid();
        }

        ImmutableArray<HybridEdgePosKitchenItemWorkflowLinePayloadV1>.Builder builder =
            ImmutableArray.CreateBuilder<HybridEdgePosKitchenItemWorkflowLinePayloadV1>(items.GetArrayLength());
        foreach (JsonElement item in items.EnumerateArray())
        {
            RequireExactObject(item, HybridEdgePosKitchenItemWorkflowLinePayloadV1.Properties);
            builder.Add(new HybridEdgePosKitchenItemWorkflowLinePayloadV1(
                RequiredInt64(item, "expectedItemVersion"), RequiredString(item, "orderItemSyncId")));
        }

        return builder.MoveToImmutable();
    }

    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> properties)
    {
        // SequenceEqual compares names in order, so an object with the right members listed in
        // another order is rejected, as is one with a duplicated name.
        if (value.ValueKind != JsonValueKind.Object
            || !value.EnumerateObject().Select(property => property.Name)
                .SequenceEqual(properties, StringComparer.Ordinal))
        {
            throw Invalid();
        }
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // A value of any other kind, including JSON null, throws instead of being coerced to a
        // string.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? throw Invalid() : throw Invalid();
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Rejects non-numbers and numbers that TryGetInt64 cannot read, such as one beyond the
        // Int64 range.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long parsed)
            ? parsed : throw Invalid();
    }

    private static string ExactId(string value)
    {
        // Input must already be in the form NormalizeStableId returns; any difference is treated
        // as non-canonical rather than corrected.
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value));
        if (normalized != value)
        {
            throw Invalid();
        }

        return normalized;
    }

    private static string ExactSha(string value)
    {
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeSha256(value, nameof(value));
        if (normalized != value)
        {
            throw Invalid();
        }

        return normalized;
    }

    private static InvalidDataException Invalid(Exception? inner = null)
        => new("The kitchen item-workflow payload is not canonical.", inner);
}

/// <summary>Exact member range/projection of one KitchenItemWorkflow line.</summary>
public sealed record HybridEdgePosKitchenItemWorkflowLinePayloadV1(
    long ExpectedItemVersion,
    string OrderItemSyncId)
{
    /// <summary>
    /// Ordinal order of a line's members, used by ReadItems and matching the order the writer emits
    /// them.
    /// </summary>
    internal static readonly string[] Properties =
    {
        "expectedItemVersion",
        "orderItemSyncId",
    };
}
