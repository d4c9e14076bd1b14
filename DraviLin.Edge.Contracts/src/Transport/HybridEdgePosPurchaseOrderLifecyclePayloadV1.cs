/*
 * Builds and parses the canonical JSON bytes of a purchase-order lifecycle command. Creation
 * validates the record, writes every property in a fixed order, passes the bytes through
 * CanonicalJsonV1 and caps the size. Parsing reads exactly the expected property names, validates
 * them the same way, then re-serializes and requires byte-for-byte equality with the input, so
 * only the canonical encoding is accepted. Validation applies one shape for Create and Update, one
 * for Receive, and one for Send and Cancel, and it sorts items by their purchase-order item id.
 * Intermediate byte buffers are zeroed after use, and rejections surface as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Canonical purchase-order lifecycle payload.</summary>
public sealed record HybridEdgePosPurchaseOrderLifecyclePayloadV1(
    string Action, string? ExpectedDeliveryDateUtc, long ExpectedPurchaseOrderRevision,
    ImmutableArray<HybridEdgePosPurchaseOrderLifecycleItemPayloadV1> Items,
    string? Notes, string? OrderDateUtc, string PurchaseOrderStableSyncId, string? SupplierStableSyncId)
{
    /// <summary>
    /// The limit applies to the canonical bytes on both paths: creation checks it after
    /// canonicalization, and Parse checks it before any copying. 32 * 1024 is 32768 bytes.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 32 * 1024;
    public const int MaximumItems = 100;
    /// <summary>
    /// RequireExactObject compares these names with SequenceEqual, so the set and its order must
    /// match exactly. A missing, extra, duplicated or reordered property fails. The order here
    /// matches the order in which CreateCanonicalPayload writes them.
    /// </summary>
    private static readonly string[] RootProperties = ["action", "expectedDeliveryDateUtc", "expectedPurchaseOrderRevision", "items", "notes", "orderDateUtc", "purchaseOrderStableSyncId", "supplierStableSyncId"];
    private static readonly string[] ItemProperties = ["itemKind", "itemStableSyncId", "notes", "purchaseOrderItemStableSyncId", "quantity", "receivedQuantity", "unitPrice"];

    public static byte[] CreateCanonicalPayload(HybridEdgePosPurchaseOrderLifecyclePayloadV1 value)
    {
        // Validation comes first so that only checked values are written, and the items arrive
        // already sorted by purchase-order item id.
        var v = Validate(value);
        using var raw = new MemoryStream();
        using (var writer = new Utf8JsonWriter(raw))
        {
            writer.WriteStartObject();
            writer.WriteString("action", v.Action);
            writer.WriteString("expectedDeliveryDateUtc", v.ExpectedDeliveryDateUtc);
            writer.WriteNumber("expectedPurchaseOrderRevision", v.ExpectedPurchaseOrderRevision);
            writer.WritePropertyName("items");
            writer.WriteStartArray();
            foreach (var item in v.Items)
            {
                writer.WriteStartObject();
                writer.WriteString("itemKind", item.ItemKind);
                writer.WriteString("itemStableSyncId", item.ItemStableSyncId);
                writer.WriteString("notes", item.Notes);
                writer.WriteString("purchaseOrderItemStableSyncId", item.PurchaseOrderItemStableSyncId);
                writer.WriteNumber("quantity", item.Quantity);
                writer.WriteNumber("receivedQuantity", item.ReceivedQuantity);
                // A missing price is written as an explicit null so the property is always
                // present, because ParseItems requires every item property.
                if (item.UnitPrice is decimal p) writer.WriteNumber("unitPrice", p); else writer.WriteNull("unitPrice");
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteString("notes", v.Notes);
            writer.WriteString("orderDateUtc", v.OrderDateUtc);
            writer.WriteString("purchaseOrderStableSyncId", v.PurchaseOrderStableSyncId);
            writer.WriteString("supplierStableSyncId", v.SupplierStableSyncId);
            writer.WriteEndObject();
        }
        var rawBytes = raw.ToArray();
        try
        {
            // The size cap is applied to the canonicalized output, which is the form that Parse
            // compares against.
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(rawBytes);
            if (canonical.Length > MaximumCanonicalPayloadBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw Invalid();
            }
            return canonical;
        }
        finally { CryptographicOperations.ZeroMemory(rawBytes); }
    }

    public byte[] CreateCanonicalPayload() => CreateCanonicalPayload(this);

    public static HybridEdgePosPurchaseOrderLifecyclePayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // This rejects empty or oversized input before it is copied or parsed.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes) throw Invalid();
        // The copy can be zeroed in the finally block and passed to FixedTimeEquals, which needs
        // byte arrays here.
        var input = canonicalPayloadJsonUtf8.ToArray();
        byte[] material = [];
        try
        {
            // The payload nests only root object, items array and item object, three levels deep,
            // so a depth of 8 leaves headroom while capping deeper input.
            using var document = JsonDocument.Parse(input, new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
            var root = document.RootElement;
            RequireExactObject(root, RootProperties);
            var parsed = Validate(new HybridEdgePosPurchaseOrderLifecyclePayloadV1(RequiredString(root, "action"), OptionalString(root, "expectedDeliveryDateUtc"), RequiredInt64(root, "expectedPurchaseOrderRevision"), ParseItems(root), OptionalString(root, "notes"), OptionalString(root, "orderDateUtc"), RequiredString(root, "purchaseOrderStableSyncId"), OptionalString(root, "supplierStableSyncId")));
            material = CreateCanonicalPayload(parsed);
            // Round-trip check: any input that re-serializes differently is rejected, such as
            // extra whitespace or items not in sorted id order. For example, items arriving in
            // order "b","a" are sorted by Validate, so the rebuilt bytes differ and the input
            // fails.
            if (!CryptographicOperations.FixedTimeEquals(input, material)) throw Invalid();
            return parsed;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException or OverflowException or FormatException) { throw Invalid(ex); }
        finally { CryptographicOperations.ZeroMemory(input); CryptographicOperations.ZeroMemory(material); }
    }

    private static HybridEdgePosPurchaseOrderLifecyclePayloadV1 Validate(HybridEdgePosPurchaseOrderLifecyclePayloadV1 value)
    {
        var action = value.Action;
        var purchaseOrderId = ExactId(value.PurchaseOrderStableSyncId);
        var delivery = value.ExpectedDeliveryDateUtc is null ? null : ExactUtc(value.ExpectedDeliveryDateUtc);
        var orderDate = value.OrderDateUtc is null ? null : ExactUtc(value.OrderDateUtc);
        var supplier = value.SupplierStableSyncId is null ? null : ExactId(value.SupplierStableSyncId);
        var notes = value.Notes is null ? null : ExactText(value.Notes, 1000, true);
        // The IsDefault check stops the later Select from throwing on an uninitialized array.
        // long.MaxValue is excluded from the allowed revisions along with negative values.
        if (value.Items.IsDefault || value.ExpectedPurchaseOrderRevision is < 0 or long.MaxValue || action is not ("Create" or "Update" or "Send" or "Receive" or "Cancel")) throw Invalid();
        var mutable = action == "Create" || action == "Update";
        var receive = action == "Receive";
        // Because && binds tighter than ||, this reads as: Create must carry revision 0, and every
        // other action must carry revision 1 or more.
        if (action == "Create" && value.ExpectedPurchaseOrderRevision != 0 || action != "Create" && value.ExpectedPurchaseOrderRevision <= 0) throw Invalid();
        var items = value.Items.Select(ValidateItem).ToImmutableArray();
        // Item ids must be unique under ordinal comparison, and there can be at most MaximumItems
        // of them.
        if (items.Length > MaximumItems || items.Select(item => item.PurchaseOrderItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != items.Length) throw Invalid();
        // Ordinal sorting makes the serialized item order independent of input order.
        // AsImmutableArray wraps the sorted array without copying it.
        items = ImmutableCollectionsMarshal.AsImmutableArray(items.OrderBy(item => item.PurchaseOrderItemStableSyncId, StringComparer.Ordinal).ToArray());
        if (mutable)
        {
            // Create and Update need a supplier, an order date and at least one item. A delivery
            // date must not compare below the order date under ordinal string comparison. Each
            // item needs a kind, a stable id, a positive quantity and no received quantity. Each
            // kind-and-id pair must be unique, so two "Product:x" lines are rejected.
            if (supplier is null || orderDate is null || items.Length == 0 || delivery is not null && string.CompareOrdinal(delivery, orderDate) < 0 ||
                items.Any(item => item.ItemKind is null || item.ItemStableSyncId is null || item.Quantity <= 0 || item.ReceivedQuantity != 0) ||
                items.Select(item => item.ItemKind + ":" + item.ItemStableSyncId).Distinct(StringComparer.Ordinal).Count() != items.Length) throw Invalid();
        }
        else if (receive)
        {
            // Receive carries only item ids, optional item notes are not allowed, and each item
            // needs a positive received quantity. Every order-level field except the id and
            // revision must be null.
            if (supplier is not null || orderDate is not null || delivery is not null || notes is not null || items.Length == 0 ||
                items.Any(item => item.ItemKind is not null || item.ItemStableSyncId is not null || item.Notes is not null || item.UnitPrice is not null || item.Quantity != 0 || item.ReceivedQuantity <= 0)) throw Invalid();
        }
        else if (supplier is not null || orderDate is not null || delivery is not null || notes is not null || items.Length != 0) throw Invalid();
        // Send and Cancel reach this point only with no supplier, dates, notes or items. The
        // returned record holds the checked values, with items in sorted order.
        return new(action, delivery, value.ExpectedPurchaseOrderRevision, items, notes, orderDate, purchaseOrderId, supplier);
    }

    private static HybridEdgePosPurchaseOrderLifecycleItemPayloadV1 ValidateItem(HybridEdgePosPurchaseOrderLifecycleItemPayloadV1 value)
    {
        var itemId = ExactId(value.PurchaseOrderItemStableSyncId);
        var kind = value.ItemKind; var stable = value.ItemStableSyncId; var itemNotes = value.Notes is null ? null : ExactText(value.Notes, 500, true);
        // Kind and stable id must be both null or both set. Quantities range from 0 to 1,000,000
        // with at most 3 decimal places, so 1.2345 (scale 4) fails. A unit price ranges from 0 to
        // 99,999,999.99 with at most 2 decimal places.
        if ((kind is null) != (stable is null) || kind is not null and not ("Product" or "Ingredient") || value.Quantity is < 0 or > 1000000m || value.ReceivedQuantity is < 0 or > 1000000m ||
            DecimalScale(value.Quantity) > 3 || DecimalScale(value.ReceivedQuantity) > 3 || value.UnitPrice is decimal p && (p is < 0 or > 99999999.99m || DecimalScale(p) > 2)) throw Invalid();
        return new(kind, stable is null ? null : ExactId(stable), itemNotes, itemId, value.Quantity, value.ReceivedQuantity, value.UnitPrice);
    }

    private static ImmutableArray<HybridEdgePosPurchaseOrderLifecycleItemPayloadV1> ParseItems(JsonElement root)
    {
        var array = root.GetProperty("items");
        // The length check runs before any item is read, so an oversized array fails without
        // parsing its elements.
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > MaximumItems) throw Invalid();
        return array.EnumerateArray().Select(item => {
            RequireExactObject(item, ItemProperties);
            return new HybridEdgePosPurchaseOrderLifecycleItemPayloadV1(OptionalString(item, "itemKind"), OptionalString(item, "itemStableSyncId"), OptionalString(item, "notes"), RequiredString(item, "purchaseOrderItemStableSyncId"), RequiredDecimal(item, "quantity"), RequiredDecimal(item, "receivedQuantity"), OptionalDecimal(item, "unitPrice"));
        }).ToImmutableArray();
    }

    private static void RequireExactObject(JsonElement value, IReadOnlyList<string> properties)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(property => property.Name).SequenceEqual(properties, StringComparer.Ordinal)) throw Invalid();
    }
    /// <summary>
    /// A missing property makes GetProperty throw KeyNotFoundException, which Parse turns into
    /// InvalidDataException.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind == JsonValueKind.String ? value.GetString() ?? throw Invalid() : throw Invalid(); }
    private static string? OptionalString(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Null => null, _ => throw Invalid() }; }
    /// <summary>
    /// TryGetInt64 fails for fractional numbers and for values outside the long range.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var result) ? result : throw Invalid(); }
    private static decimal RequiredDecimal(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var result) ? result : throw Invalid(); }
    private static decimal? OptionalDecimal(JsonElement owner, string name) { var value = owner.GetProperty(name); return value.ValueKind switch { JsonValueKind.Number when value.TryGetDecimal(out var result) => result, JsonValueKind.Null => null, _ => throw Invalid() }; }
    /// <summary>
    /// The id is not rewritten. It must already equal its normalized form, otherwise it is
    /// rejected.
    /// </summary>
    private static string ExactId(string value) { var normalized = HybridEdgePosOrderCommandGuardV1.NormalizeStableId(value, nameof(value)); return normalized == value ? normalized : throw Invalid(); }
    /// <summary>
    /// A timestamp is accepted only if formatting its parsed value reproduces the same string.
    /// </summary>
    private static string ExactUtc(string value) => CanonicalUtcTimestampV1.TryParse(value, out var parsed) && string.Equals(value, CanonicalUtcTimestampV1.Format(parsed), StringComparison.Ordinal) ? value : throw Invalid();
    private static string ExactText(string value, int maximumLength, bool allowEmpty)
    {
        // The && groups before the ||, so emptiness matters only when allowEmpty is false. The
        // text must have no leading or trailing whitespace, must already be in Unicode form C and
        // must contain no control characters.
        if (!allowEmpty && string.IsNullOrWhiteSpace(value) || value.Length > maximumLength || !string.Equals(value, value.Trim(), StringComparison.Ordinal) || !string.Equals(value, value.Normalize(NormalizationForm.FormC), StringComparison.Ordinal) || value.Any(char.IsControl)) throw Invalid();
        return value;
    }
    /// <summary>
    /// Element 3 of decimal.GetBits keeps the scale in bits 16 to 23. For 12.345 the scale is 3.
    /// </summary>
    private static int DecimalScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7F;
    private static InvalidDataException Invalid(Exception? inner = null) => new("The purchase-order lifecycle payload is invalid.", inner);
}
