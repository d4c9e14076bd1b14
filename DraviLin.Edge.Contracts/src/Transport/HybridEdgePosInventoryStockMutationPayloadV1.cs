/*
 * Builds and checks the byte-exact JSON form of one inventory stock change. Creation runs the
 * fields through Validate, writes them with Utf8JsonWriter in a fixed property order, passes the
 * bytes through CanonicalJsonV1, and caps the result at MaximumCanonicalPayloadBytes. Parsing
 * reads a strict JSON document and requires exactly the ten properties in that same order. It then
 * validates them, rebuilds the canonical bytes, and accepts the input only if both match byte for
 * byte. Parse wraps JSON, argument, format and overflow failures into the same
 * InvalidDataException used for rule violations, and temporary buffers are zeroed after use.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Versioned, canonical inventory stock mutation payload.
/// Unknown properties and non-canonical JSON forms are rejected.
/// </summary>
public sealed record HybridEdgePosInventoryStockMutationPayloadV1(
    string Action,
    string ExpectedInventorySnapshotSha256,
    long ExpectedItemVersion,
    string ItemKind,
    string ItemStableSyncId,
    string NegativeStockPolicy,
    string? Note,
    string? ParentProductStableSyncId,
    decimal QuantityDelta,
    string Reason)
{
    /// <summary>
    /// RequireExactObject compares property names to this array as an ordered sequence, so its
    /// order must stay identical to the WriteString/WriteNumber order in CreateCanonicalPayload;
    /// otherwise every payload this type creates would fail its own Parse.
    /// </summary>
    private static readonly string[] RootProperties =
    {
        "action",
        "expectedInventorySnapshotSha256",
        "expectedItemVersion",
        "itemKind",
        "itemStableSyncId",
        "negativeStockPolicy",
        "note",
        "parentProductStableSyncId",
        "quantityDelta",
        "reason"
    };

    /// <summary>
    /// Checked on both sides: Parse rejects longer input before parsing, and CreateCanonicalPayload
    /// rejects a canonical result longer than this.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 4096;

    /// <summary>
    /// Produces the exact canonical form. <c>note</c> and
    /// <c>parentProductStableSyncId</c> remain present as <c>null</c> when absent.
    /// </summary>
    public static byte[] CreateCanonicalPayload(
        string action,
        string expectedInventorySnapshotSha256,
        long expectedItemVersion,
        string itemKind,
        string itemStableSyncId,
        string negativeStockPolicy,
        string? note,
        string? parentProductStableSyncId,
        decimal quantityDelta,
        string reason)
    {
        // The validated copy is what gets written, so a payload that breaks any rule in Validate
        // never reaches the writer.
        HybridEdgePosInventoryStockMutationPayloadV1 validated = Validate(new(
            action,
            expectedInventorySnapshotSha256,
            expectedItemVersion,
            itemKind,
            itemStableSyncId,
            negativeStockPolicy,
            note,
            parentProductStableSyncId,
            quantityDelta,
            reason));
        using MemoryStream stream = new();
        byte[] canonicalJson;
        // The inner using block disposes the writer, which flushes it, before stream.ToArray reads
        // the buffer; reading inside the block could miss buffered bytes.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("action", validated.Action);
            writer.WriteString("expectedInventorySnapshotSha256", validated.ExpectedInventorySnapshotSha256);
            writer.WriteNumber("expectedItemVersion", validated.ExpectedItemVersion);
            writer.WriteString("itemKind", validated.ItemKind);
            writer.WriteString("itemStableSyncId", validated.ItemStableSyncId);
            writer.WriteString("negativeStockPolicy", validated.NegativeStockPolicy);
            // A null note is written as a JSON null literal, so the property is never omitted and
            // the ten-name sequence checked by Parse stays complete.
            writer.WriteString("note", validated.Note);
            writer.WriteString("parentProductStableSyncId", validated.ParentProductStableSyncId);
            writer.WriteNumber("quantityDelta", validated.QuantityDelta);
            writer.WriteString("reason", validated.Reason);
            writer.WriteEndObject();
        }

        canonicalJson = stream.ToArray();
        try
        {
            byte[] bytes = CanonicalJsonV1.CanonicalizeToUtf8(canonicalJson);
            // The size limit applies to the canonicalized bytes, not the raw writer output,
            // because Parse compares against exactly these bytes.
            if (bytes.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw Invalid();
            }

            return bytes;
        }
        finally
        {
            // Runs on both the return and the throw path, so the intermediate writer output is
            // always cleared once the canonical bytes exist or the call fails.
            CryptographicOperations.ZeroMemory(canonicalJson);
        }
    }

    public static HybridEdgePosInventoryStockMutationPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Empty or oversized input is rejected before any copy or JSON parsing is done.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw Invalid();

        // The copy is kept so the original bytes can be compared with the rebuilt canonical form
        // at the end and then zeroed.
        byte[] input = canonicalPayloadJsonUtf8.ToArray();
        byte[] canonical = Array.Empty<byte>();
        try
        {
            using JsonDocument document = JsonDocument.Parse(input, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 4
            });
            JsonElement root = document.RootElement;
            // Rejecting by ordered name sequence also rules out duplicate, missing, extra or
            // reordered properties before any GetProperty lookup runs.
            RequireExactObject(root);
            HybridEdgePosInventoryStockMutationPayloadV1 parsed = Validate(new(
                RequiredString(root, "action"),
                RequiredString(root, "expectedInventorySnapshotSha256"),
                RequiredInt64(root, "expectedItemVersion"),
                RequiredString(root, "itemKind"),
                RequiredString(root, "itemStableSyncId"),
                RequiredString(root, "negativeStockPolicy"),
                OptionalString(root, "note"),
                OptionalString(root, "parentProductStableSyncId"),
                RequiredDecimal(root, "quantityDelta"),
                RequiredString(root, "reason")));
            // Re-encoding the parsed values is the canonicality test: whitespace, escapes or
            // number spellings that differ from what CreateCanonicalPayload emits make the bytes
            // differ.
            canonical = CreateCanonicalPayload(
                parsed.Action,
                parsed.ExpectedInventorySnapshotSha256,
                parsed.ExpectedItemVersion,
                parsed.ItemKind,
                parsed.ItemStableSyncId,
                parsed.NegativeStockPolicy,
                parsed.Note,
                parsed.ParentProductStableSyncId,
                parsed.QuantityDelta,
                parsed.Reason);
            // FixedTimeEquals returns false when lengths differ, so a longer or shorter input that
            // parses to the same values is still rejected.
            return CryptographicOperations.FixedTimeEquals(input, canonical) ? parsed : throw Invalid();
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or InvalidOperationException or
            KeyNotFoundException or OverflowException or FormatException)
        {
            // InvalidDataException from the checks is not in this filter and passes through
            // unchanged; only the listed library exceptions are wrapped.
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns the record with ids and texts replaced by their checked forms; because those checks
    /// demand the input already equals its normalized form, the values come back unchanged or the
    /// call throws.
    /// </summary>
    private static HybridEdgePosInventoryStockMutationPayloadV1 Validate(
        HybridEdgePosInventoryStockMutationPayloadV1 value)
    {
        string itemId = ExactId(value.ItemStableSyncId);
        string? parentId = value.ParentProductStableSyncId is null
            ? null
            : ExactId(value.ParentProductStableSyncId);
        // Only PhysicalCount may carry an empty reason.
        string reason = ExactText(value.Reason, 100, allowEmpty: value.Action == "PhysicalCount");
        string? note = value.Note is null ? null : ExactText(value.Note, 500, allowEmpty: true);
        if (value.Action is not ("ManualAdjustment" or "RecordWaste" or "PhysicalCount") ||
            value.ItemKind is not ("Product" or "ProductVariant" or "Ingredient") ||
            value.NegativeStockPolicy is not ("Reject" or "ClampToZero") ||
            value.ExpectedItemVersion <= 0 || value.ExpectedItemVersion == long.MaxValue ||
            !IsLowercaseSha256(value.ExpectedInventorySnapshotSha256) ||
            value.QuantityDelta is < -999999999m or > 999999999m ||
            DecimalScale(value.QuantityDelta) > 3 ||
            (value.Action != "PhysicalCount" && value.QuantityDelta == 0m) ||
            (value.Action == "RecordWaste" && value.QuantityDelta <= 0m) ||
            (value.ItemKind == "ProductVariant" && parentId is null) ||
            (value.ItemKind != "ProductVariant" && parentId is not null))
        {
            throw Invalid();
        }

        return value with
        {
            ItemStableSyncId = itemId,
            ParentProductStableSyncId = parentId,
            Reason = reason,
            Note = note
        };
    }

    private static string ExactId(string value)
    {
        string normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value));
        // Any input that normalization would change is rejected rather than silently rewritten,
        // which keeps the parsed and re-created bytes identical.
        return normalized == value ? normalized : throw Invalid();
    }

    private static string ExactText(string value, int maximumLength, bool allowEmpty)
    {
        // Rejects leading or trailing whitespace, text that is not in Unicode form C, control
        // characters, and text over the length limit; with allowEmpty, "" passes but "  " still
        // fails the Trim comparison.
        if ((!allowEmpty && string.IsNullOrWhiteSpace(value)) || value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            !string.Equals(value, value.Normalize(NormalizationForm.FormC), StringComparison.Ordinal) ||
            value.Any(char.IsControl)) throw Invalid();

        return value;
    }

    /// <summary>
    /// Exactly 64 lowercase hex digits; an uppercase digest is rejected rather than lowered.
    /// </summary>
    private static bool IsLowercaseSha256(string value) =>
        value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The scale sits in bits 16–23 of the decimal flags word: 1.25m has flags 0x00020000, giving
    /// 2.
    /// </summary>
    private static int DecimalScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7f;

    private static void RequireExactObject(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(static property => property.Name)
                .SequenceEqual(RootProperties, StringComparer.Ordinal)) throw Invalid();
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // A JSON null or a value of any other kind is rejected; only a real string passes.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? throw Invalid() : throw Invalid();
    }

    private static string? OptionalString(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Only note and parentProductStableSyncId use this, and Validate then decides whether null
        // is acceptable for them.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw Invalid()
        };
    }

    private static long RequiredInt64(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // Fractional or out-of-range numbers such as 1.5 or 1e30 make TryGetInt64 fail and are
        // rejected.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : throw Invalid();
    }

    private static decimal RequiredDecimal(JsonElement owner, string name)
    {
        JsonElement value = owner.GetProperty(name);
        // TryGetDecimal keeps trailing zeros such as 1.50, which leaves the scale check in
        // Validate to judge them.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out decimal result)
            ? result
            : throw Invalid();
    }

    /// <summary>
    /// A single generic message is used for every rejection; the cause is kept only as the inner
    /// exception when one is given.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The inventory stock-mutation payload is invalid.", inner);
}
