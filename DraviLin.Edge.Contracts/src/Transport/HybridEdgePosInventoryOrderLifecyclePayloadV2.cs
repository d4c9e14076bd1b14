/*
 * Converts an inventory order lifecycle command between a validated record and a size-capped
 * canonical UTF-8 JSON form, in both directions. CreateCanonicalPayload runs Validate, writes
 * every field with Utf8JsonWriter in the fixed key order of RootProperties and WasteProperties,
 * then passes the bytes through CanonicalJsonV1 and enforces the byte cap. Parse reads JSON with
 * strict options and demands the exact key set and order. It builds a record through the typed
 * Required and Optional readers, validates it, and re-serializes it through
 * CreateCanonicalPayload, accepting only input identical to that output. Each rule failure
 * surfaces as an InvalidDataException with the same message, and scratch byte arrays are zeroed
 * before returning.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Exact open V2 product/option payload for core inventory order lifecycle commands.</summary>
public sealed record HybridEdgePosInventoryOrderLifecyclePayloadV2(
    string Action,
    HybridEdgePosInventoryAuthorizedWasteReferenceV2? AuthorizedWaste,
    decimal DesiredOrderItemQuantity,
    string ExpectedCatalogRevisionSha256,
    long ExpectedOrderItemLifecycleVersion,
    string OrderItemStableSyncId,
    string OrderStableSyncId,
    string ProductStableSyncId,
    ImmutableArray<string> SelectedOptionStableSyncIds,
    decimal TransitionOrderItemQuantity,
    string? VariantStableSyncId)
{
    /// <summary>
    /// Expected root keys in the exact order RequireExactObject demands; it matches the order
    /// CreateCanonicalPayload writes them, so a parsed payload can round-trip to identical bytes.
    /// The list is in ordinal order, e.g. "orderItemStableSyncId" precedes "orderStableSyncId"
    /// because 'I' sorts before 'S'.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "action",
        "authorizedWaste",
        "desiredOrderItemQuantity",
        "expectedCatalogRevisionSha256",
        "expectedOrderItemLifecycleVersion",
        "orderItemStableSyncId",
        "orderStableSyncId",
        "productStableSyncId",
        "selectedOptionStableSyncIds",
        "transitionOrderItemQuantity",
        "variantStableSyncId"
    ];

    /// <summary>
    /// Expected keys of a non-null authorizedWaste object, in the same order WriteAuthorizedWaste
    /// emits them; "authorityReceiptSha256" comes before "authorityReceiptStableSyncId" since 'h'
    /// sorts before 't'.
    /// </summary>
    private static readonly string[] WasteProperties =
    [
        "actorUserStableSyncId",
        "authorityReceiptSha256",
        "authorityReceiptStableSyncId",
        "branchId",
        "businessId",
        "expiresAtUtc",
        "issuedAtUtc",
        "orderItemStableSyncId",
        "orderStableSyncId",
        "permission",
        "sourceOperationStableSyncId"
    ];

    /// <summary>
    /// Upper bound in bytes, checked both on the canonical output of CreateCanonicalPayload and on
    /// the raw input to Parse before any JSON parsing.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 16_384;
    public const string ContractVersion = "pos-inventory-order-lifecycle-v2";
    /// <summary>
    /// ValidateWaste requires the receipt's Permission to equal this text exactly, using ordinal
    /// comparison.
    /// </summary>
    private const string WastePermission = "inventory.order-item.cancel-after-prep";

    /// <summary>Creates deterministic RFC 8785 payload bytes without product names, money, source bytes, or repository paths.</summary>
    public static byte[] CreateCanonicalPayload(HybridEdgePosInventoryOrderLifecyclePayloadV2 value)
    {
        // Writing from the normalized copy rather than the argument means the written ids are the
        // ones ExactId accepted and the waste reference has been through ValidateWaste; an invalid
        // value throws here before any bytes are produced.
        var normalized = Validate(value);
        using var buffer = new MemoryStream();
        byte[] utf8;
        // The writer is disposed in its own block so it flushes into buffer before ToArray reads
        // it.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("action", normalized.Action);
            // authorizedWaste is always written, as null when absent, so the key set stays equal
            // to RootProperties.
            WriteAuthorizedWaste(writer, normalized.AuthorizedWaste);
            writer.WriteNumber("desiredOrderItemQuantity", normalized.DesiredOrderItemQuantity);
            writer.WriteString("expectedCatalogRevisionSha256", normalized.ExpectedCatalogRevisionSha256);
            writer.WriteNumber("expectedOrderItemLifecycleVersion", normalized.ExpectedOrderItemLifecycleVersion);
            writer.WriteString("orderItemStableSyncId", normalized.OrderItemStableSyncId);
            writer.WriteString("orderStableSyncId", normalized.OrderStableSyncId);
            writer.WriteString("productStableSyncId", normalized.ProductStableSyncId);
            // Option ids are written in their stored order, which Validate has already forced to
            // be strictly ascending, so equal sets give equal arrays.
            writer.WritePropertyName("selectedOptionStableSyncIds");
            writer.WriteStartArray();
            foreach (var id in normalized.SelectedOptionStableSyncIds)
            {
                writer.WriteStringValue(id);
            }

            writer.WriteEndArray();
            writer.WriteNumber("transitionOrderItemQuantity", normalized.TransitionOrderItemQuantity);
            // A null variant id is written as JSON null, which OptionalString reads back as null.
            writer.WriteString("variantStableSyncId", normalized.VariantStableSyncId);
            writer.WriteEndObject();
        }

        utf8 = buffer.ToArray();
        try
        {
            // The writer's output is passed through CanonicalJsonV1 and the size cap is applied to
            // that result, not to the intermediate bytes.
            var canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(utf8);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                // An oversized result is wiped before the exception so the discarded array holds
                // no copy of the payload.
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }

            return canonical;
        }
        finally
        {
            // The intermediate serialization is wiped on every path, including when
            // canonicalization or the size check throws.
            CryptographicOperations.ZeroMemory(utf8);
        }
    }

    /// <summary>Strictly parses exact domain V2 bytes and accepts only their canonical form.</summary>
    public static HybridEdgePosInventoryOrderLifecyclePayloadV2 Parse(
        ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Empty or oversized input is rejected before copying or parsing; the cap is the same one
        // the writer enforces.
        if (canonicalPayloadJsonUtf8.IsEmpty ||
            canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw Invalid();
        }

        // The span is copied into an array so it can be compared with the re-created bytes and
        // wiped in finally; canonical starts empty so the finally block has something to zero even
        // if parsing fails before it is assigned.
        var original = canonicalPayloadJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            // MaxDepth 4 leaves room for the root object plus one nested level, the waste object
            // or the options array; deeper input fails with a JsonException, which is rewrapped
            // below.
            using var document = JsonDocument.Parse(
                original,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 4
                });
            var root = document.RootElement;
            // Checking the exact key list first means every GetProperty below finds its key, and
            // duplicate, missing, extra or reordered keys are all refused.
            RequireExactObject(root, RootProperties);
            var value = Validate(new HybridEdgePosInventoryOrderLifecyclePayloadV2(
                RequiredString(root, "action"),
                ParseAuthorizedWaste(root.GetProperty("authorizedWaste")),
                RequiredDecimal(root, "desiredOrderItemQuantity"),
                RequiredString(root, "expectedCatalogRevisionSha256"),
                RequiredInt64(root, "expectedOrderItemLifecycleVersion"),
                RequiredString(root, "orderItemStableSyncId"),
                RequiredString(root, "orderStableSyncId"),
                RequiredString(root, "productStableSyncId"),
                ParseStableIds(root, "selectedOptionStableSyncIds"),
                RequiredDecimal(root, "transitionOrderItemQuantity"),
                OptionalString(root, "variantStableSyncId")));
            // Round-trip check: the validated value is serialized again and must match the input
            // byte for byte, so extra whitespace or any other difference from the re-created
            // output is rejected even when it carries the same values. FixedTimeEquals returns
            // false when lengths differ.
            canonical = CreateCanonicalPayload(value);
            if (!CryptographicOperations.FixedTimeEquals(original, canonical))
            {
                throw Invalid();
            }

            return value;
        }
        catch (Exception inner) when (
            inner is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or
                OverflowException or FormatException)
        {
            throw Invalid(inner);
        }
        finally
        {
            // Both the input copy and the re-created bytes are wiped whether parsing succeeds or
            // fails.
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>Core assigned business action from the closed exact V2 vocabulary.</summary>
    public string Action { get; init; } = Action;

    /// <summary>Present only for an order-scoped current Waste action with an authoritative receipt.</summary>
    public HybridEdgePosInventoryAuthorizedWasteReferenceV2? AuthorizedWaste { get; init; } = AuthorizedWaste;

    /// <summary>Exact requested reservation quantity for ReconcileReservation; zero otherwise.</summary>
    public decimal DesiredOrderItemQuantity { get; init; } = DesiredOrderItemQuantity;

    /// <summary>Lowercase SHA-256 of the target exact approved catalog snapshot payload.</summary>
    public string ExpectedCatalogRevisionSha256 { get; init; } = ExpectedCatalogRevisionSha256;

    /// <summary>Non-negative semantic lifecycle version observed by core before this command; int64 max is reserved.</summary>
    public long ExpectedOrderItemLifecycleVersion { get; init; } = ExpectedOrderItemLifecycleVersion;

    /// <summary>Core order item UUIDv7 whose semantic lifecycle state is replaced.</summary>
    public string OrderItemStableSyncId { get; init; } = OrderItemStableSyncId;

    /// <summary>Core order UUIDv7 containing that item.</summary>
    public string OrderStableSyncId { get; init; } = OrderStableSyncId;

    /// <summary>Approved catalog product GUID, not a displayed name.</summary>
    public string ProductStableSyncId { get; init; } = ProductStableSyncId;

    /// <summary>Canonical option/modifier GUID set only; never an option name or quantity.</summary>
    public ImmutableArray<string> SelectedOptionStableSyncIds { get; init; } = SelectedOptionStableSyncIds;

    /// <summary>Exact positive quantity to add/remove through the matching suborder; zero for same state or non-current V2.</summary>
    public decimal TransitionOrderItemQuantity { get; init; } = TransitionOrderItemQuantity;

    /// <summary>Optional approved catalog variant GUID, never a variant label/name.</summary>
    public string? VariantStableSyncId { get; init; } = VariantStableSyncId;

    /// <summary>
    /// Checks every rule of the contract and returns a copy whose ids and waste reference are the
    /// normalized forms; since ExactId only accepts ids already equal to their normalized form,
    /// running it twice, in Parse and again in CreateCanonicalPayload, gives the same result.
    /// </summary>
    private static HybridEdgePosInventoryOrderLifecyclePayloadV2 Validate(HybridEdgePosInventoryOrderLifecyclePayloadV2 value)
    {
        var normalizedOrderId = ExactId(value.OrderStableSyncId);
        var normalizedOrderItemId = ExactId(value.OrderItemStableSyncId);
        var normalizedProductId = ExactId(value.ProductStableSyncId);
        var normalizedVariantId = value.VariantStableSyncId is null
            ? null
            : ExactId(value.VariantStableSyncId);
        // A default, uninitialized ImmutableArray is refused, while an empty one is allowed and
        // writes as [].
        var normalized = value.SelectedOptionStableSyncIds.IsDefault
            ? throw Invalid()
            : value.SelectedOptionStableSyncIds.Select(ExactId).ToImmutableArray();
        // Option ids must be strictly ascending by ordinal comparison: ["b","a"] fails the sort
        // test and ["a","a"] fails the distinct test. The version must lie in 0 to long.MaxValue -
        // 1, and both quantities must pass IsQuantity.
        if (!normalized.SequenceEqual(normalized.Order(StringComparer.Ordinal), StringComparer.Ordinal) ||
            normalized.Distinct(StringComparer.Ordinal).Count() != normalized.Length ||
            value.ExpectedOrderItemLifecycleVersion is < 0 or long.MaxValue ||
            !IsSha(value.ExpectedCatalogRevisionSha256) ||
            !IsQuantity(value.DesiredOrderItemQuantity) ||
            !IsQuantity(value.TransitionOrderItemQuantity))
        {
            throw Invalid();
        }

        var reconcile = value.Action == "ReconcileReservation";
        var wasteAction = value.Action == "RecordAuthorizedWaste";
        // Action must be one of five exact names. ReconcileReservation must carry a transition
        // quantity of zero and every other action a non-zero one, e.g. Consume with 0 or
        // ReconcileReservation with 2 is refused. A waste reference must be present for
        // RecordAuthorizedWaste and absent for all other actions.
        if (value.Action is not ("ReconcileReservation" or "Consume" or "Release" or "RecordAuthorizedWaste" or
                "RestoreRefunded") ||
            reconcile != (value.TransitionOrderItemQuantity == decimal.Zero) ||
            wasteAction != (value.AuthorizedWaste is not null))
        {
            throw Invalid();
        }

        var waste = value.AuthorizedWaste is null ? null : ValidateWaste(value.AuthorizedWaste);
        // The waste receipt must name the same order and order item as the command itself,
        // compared after both sides are normalized.
        if (waste is not null &&
            (!string.Equals(waste.OrderStableSyncId, normalizedOrderId, StringComparison.Ordinal) ||
            !string.Equals(waste.OrderItemStableSyncId, normalizedOrderItemId, StringComparison.Ordinal)))
        {
            throw Invalid();
        }

        return value with
        {
            OrderStableSyncId = normalizedOrderId,
            OrderItemStableSyncId = normalizedOrderItemId,
            ProductStableSyncId = normalizedProductId,
            VariantStableSyncId = normalizedVariantId,
            SelectedOptionStableSyncIds = normalized,
            AuthorizedWaste = waste
        };
    }

    /// <summary>
    /// Checks the receipt fields and normalizes its five ids through ExactId. The receipt hash must
    /// be lowercase hex, businessId positive, branchId null or 1 to 256 characters, both timestamps
    /// at zero offset, issuedAtUtc not the default value, and expiresAtUtc strictly later than
    /// issuedAtUtc; no comparison with the current time is made here.
    /// </summary>
    private static HybridEdgePosInventoryAuthorizedWasteReferenceV2 ValidateWaste(
        HybridEdgePosInventoryAuthorizedWasteReferenceV2 value)
    {
        var malformed =
            !IsSha(value.AuthorityReceiptSha256) ||
            !string.Equals(value.Permission, WastePermission, StringComparison.Ordinal) ||
            value.BusinessId <= 0 ||
            value.BranchId is { Length: 0 or > 256 } ||
            value.IssuedAtUtc == default ||
            value.IssuedAtUtc.Offset != TimeSpan.Zero ||
            value.ExpiresAtUtc.Offset != TimeSpan.Zero ||
            value.ExpiresAtUtc <= value.IssuedAtUtc;
        if (malformed)
        {
            throw Invalid();
        }

        return value with
        {
            AuthorityReceiptStableSyncId = ExactId(value.AuthorityReceiptStableSyncId),
            ActorUserStableSyncId = ExactId(value.ActorUserStableSyncId),
            OrderStableSyncId = ExactId(value.OrderStableSyncId),
            OrderItemStableSyncId = ExactId(value.OrderItemStableSyncId),
            SourceOperationStableSyncId = ExactId(value.SourceOperationStableSyncId)
        };
    }

    /// <summary>
    /// Writes the waste object with keys in WasteProperties order, or a JSON null when there is no
    /// reference; timestamps go through CanonicalUtcTimestampV1.Format, the same formatter
    /// RequiredUtc compares against when reading.
    /// </summary>
    private static void WriteAuthorizedWaste(
        Utf8JsonWriter writer,
        HybridEdgePosInventoryAuthorizedWasteReferenceV2? value)
    {
        writer.WritePropertyName("authorizedWaste");
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString("actorUserStableSyncId", value.ActorUserStableSyncId);
        writer.WriteString("authorityReceiptSha256", value.AuthorityReceiptSha256);
        writer.WriteString("authorityReceiptStableSyncId", value.AuthorityReceiptStableSyncId);
        writer.WriteString("branchId", value.BranchId);
        writer.WriteNumber("businessId", value.BusinessId);
        writer.WriteString("expiresAtUtc", DraviLin.Edge.Contracts.Bundles.CanonicalUtcTimestampV1.Format(
            value.ExpiresAtUtc));
        writer.WriteString("issuedAtUtc", DraviLin.Edge.Contracts.Bundles.CanonicalUtcTimestampV1.Format(
            value.IssuedAtUtc));
        writer.WriteString("orderItemStableSyncId", value.OrderItemStableSyncId);
        writer.WriteString("orderStableSyncId", value.OrderStableSyncId);
        writer.WriteString("permission", value.Permission);
        writer.WriteString("sourceOperationStableSyncId", value.SourceOperationStableSyncId);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads a null authorizedWaste as no reference; anything else must be an object with exactly
    /// the WasteProperties keys. Constructor arguments follow the record's parameter order, not the
    /// JSON key order.
    /// </summary>
    private static HybridEdgePosInventoryAuthorizedWasteReferenceV2? ParseAuthorizedWaste(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        RequireExactObject(value, WasteProperties);
        return new HybridEdgePosInventoryAuthorizedWasteReferenceV2(
            RequiredString(value, "authorityReceiptStableSyncId"),
            RequiredString(value, "authorityReceiptSha256"),
            RequiredString(value, "actorUserStableSyncId"),
            RequiredString(value, "permission"),
            RequiredInt32(value, "businessId"),
            OptionalString(value, "branchId"),
            RequiredString(value, "orderStableSyncId"),
            RequiredString(value, "orderItemStableSyncId"),
            RequiredString(value, "sourceOperationStableSyncId"),
            RequiredUtc(value, "issuedAtUtc"),
            RequiredUtc(value, "expiresAtUtc"));
    }
    /// <summary>
    /// Accepts an array of at most 100 entries, each a JSON string; sorting, uniqueness and id form
    /// are left to Validate.
    /// </summary>
    private static ImmutableArray<string> ParseStableIds(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 100)
        {
            throw Invalid();
        }

        return value.EnumerateArray().Select(static item =>
            item.ValueKind == JsonValueKind.String && item.GetString() is { } id ? id : throw Invalid())
            .ToImmutableArray();
    }

    /// <summary>
    /// Compares the object's property names, in document order, with the expected list using
    /// ordinal comparison, so order, count and duplicates all matter.
    /// </summary>
    private static void RequireExactObject(JsonElement value, string[] properties)
    {
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(static property => property.Name).SequenceEqual(
                properties,
                StringComparer.Ordinal))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Only a JSON string is accepted; null, numbers and other kinds throw.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.String && value.GetString() is { } text
            ? text
            : throw Invalid();
    }

    /// <summary>
    /// Returns null for a JSON null and the text for a string; any other kind, such as a number, is
    /// refused.
    /// </summary>
    private static string? OptionalString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Null => null,
            _ => throw Invalid()
        };
    }

    /// <summary>
    /// TryGetInt32 fails for values with a fractional part or outside the int range, e.g.
    /// 2147483648, and each such case throws Invalid.
    /// </summary>
    private static int RequiredInt32(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number
            : throw Invalid();
    }

    /// <summary>
    /// Same as RequiredInt32 for the long range; the reserved long.MaxValue is excluded later by
    /// Validate.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : throw Invalid();
    }

    /// <summary>
    /// TryGetDecimal accepts numbers that fit in decimal; range and scale limits come later from
    /// IsQuantity.
    /// </summary>
    private static decimal RequiredDecimal(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number
            : throw Invalid();
    }

    /// <summary>
    /// Requires the pattern yyyy-MM-ddTHH:mm:ss followed by exactly seven fractional digits and a
    /// trailing Z, and the re-formatted value must equal the raw string, so any text the formatter
    /// would print differently is refused.
    /// </summary>
    private static DateTimeOffset RequiredUtc(JsonElement owner, string name)
    {
        var raw = RequiredString(owner, name);
        return DateTimeOffset.TryParseExact(
                raw,
                "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var value) &&
            string.Equals(raw, DraviLin.Edge.Contracts.Bundles.CanonicalUtcTimestampV1.Format(value), StringComparison.Ordinal)
            ? value
            : throw Invalid();
    }

    /// <summary>
    /// Accepts an id only if NormalizeStableId returns it unchanged, so a value in any other
    /// spelling is refused rather than rewritten.
    /// </summary>
    private static string ExactId(string value)
    {
        var normalized = DraviLin.Edge.Contracts.Commands.HybridEdgePosOrderCommandGuardV1.
            NormalizeStableId(value, nameof(value));
        return string.Equals(normalized, value, StringComparison.Ordinal) ? normalized : throw Invalid();
    }

    /// <summary>
    /// Exactly 64 characters of lowercase hex; uppercase A to F is rejected.
    /// </summary>
    private static bool IsSha(string value) =>
        value.Length == 64 && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Allows 0 to 1000 inclusive with at most six decimal places, e.g. 2.5 passes while 0.0000001
    /// (scale 7) and 1000.5 fail.
    /// </summary>
    private static bool IsQuantity(decimal value) =>
        value >= decimal.Zero && value <= 1000m && DecimalScale(value) <= 6;

    /// <summary>
    /// Bits 16 to 23 of the fourth element of decimal.GetBits hold the scale; decimal keeps
    /// trailing zeros, so 1.50m has scale 2 and 1.5m scale 1.
    /// </summary>
    private static int DecimalScale(decimal value) =>
        (decimal.GetBits(value)[3] >> 16) & 0x7F;

    /// <summary>
    /// Every rejection uses this one message, so callers cannot tell which rule failed; only Parse
    /// attaches an inner exception.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The inventory order lifecycle V2 payload is invalid.", inner);
}
