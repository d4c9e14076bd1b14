/*
 * Validates a JSON item-note request body into a PosOrderItemNoteCommand and also turns a command
 * back into canonical UTF-8 JSON. TryParse checks the root object, the order id, the version and
 * the item count. It then passes each array element to TryParseItem, which shares one ordinal set
 * of seen item ids across the loop so that a repeated id fails the whole parse. Except for a null
 * request, every failed check returns false rather than throwing. CreateCanonicalPayload writes
 * the same property names the parser requires and runs the bytes through CanonicalJsonV1.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderItemNoteCommandParserV2
{
    /// <summary>
    /// Allowed names for HasExactShape: an object must contain exactly these names, each once, with
    /// no extras.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "expectedOrderVersion",
        "items",
        "orderSyncId",
    ];

    private static readonly string[] ItemProperties = ["notes", "orderItemSyncId"];

    private const int MaximumItems = 100;
    private const int MaximumNoteLength = 500;

    internal static byte[] CreateCanonicalPayload(PosOrderItemNoteCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // These property names match RootProperties and ItemProperties, so the parser accepts the
        // serialized shape of a command.
        var rawPayload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = command.ExpectedOrderVersion,
            items = command.Items.Select(item => new
            {
                notes = item.Notes,
                orderItemSyncId = item.OrderItemStableSyncId,
            }),
            orderSyncId = command.OrderStableSyncId,
        });
        try
        {
            return DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1
                .CanonicalizeToUtf8(rawPayload);
        }
        finally
        {
            // The intermediate serialized bytes are wiped even when canonicalization throws.
            CryptographicOperations.ZeroMemory(rawPayload);
        }
    }

    /// <summary>
    /// Reads the request body: exactly the root properties, a canonical order id, a positive
    /// expected version equal to the request base version, and 1 to 100 distinct item lines.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderItemNoteCommand? command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        var root = request.Payload;
        // Checks run in this order and stop at the first failure. The order id must match the
        // request entity id ordinally, and the base version string must parse to the same positive
        // expected version.
        if (!HasExactShape(root, RootProperties)
            || !TryReadCanonicalStableId(root, "orderSyncId", out var orderSyncId)
            || !string.Equals(request.EntityId, orderSyncId, StringComparison.Ordinal)
            || !TryReadPositiveInt64(root, "expectedOrderVersion", out var expectedOrderVersion)
            || !HasExactBaseVersion(request.BaseVersion, expectedOrderVersion)
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() is 0 or > MaximumItems)
        {
            return false;
        }

        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        // The capacity equals the array length, and the loop adds one line per element or returns
        // early, so MoveToImmutable sees a full builder.
        var lines = ImmutableArray.CreateBuilder<PosOrderItemNoteLineCommand>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            if (!TryParseItem(item, itemIds, out var line))
            {
                return false;
            }
            lines.Add(line);
        }

        command = new PosOrderItemNoteCommand(orderSyncId, expectedOrderVersion, lines.MoveToImmutable());
        return true;
    }

    private static bool TryParseItem(
        JsonElement item,
        ISet<string> itemIds,
        out PosOrderItemNoteLineCommand command)
    {
        command = default!;

        // The id is added to the shared set before the note is read. A repeated id, such as a
        // second line with the same orderItemSyncId, makes Add return false and rejects the
        // request.
        if (!HasExactShape(item, ItemProperties) ||
            !TryReadCanonicalStableId(item, "orderItemSyncId", out var itemId) ||
            !itemIds.Add(itemId) ||
            !TryReadCanonicalNote(item, out var notes))
        {
            return false;
        }

        command = new PosOrderItemNoteLineCommand(itemId, notes);
        return true;
    }

    private static bool TryReadCanonicalNote(
        JsonElement item,
        out string? note)
    {
        note = null;
        if (!item.TryGetProperty("notes", out var noteElement))
        {
            return false;
        }

        // An explicit JSON null is accepted and yields a null note. A missing "notes" property was
        // already rejected above.
        if (noteElement.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // A note must be a string of at most 500 characters with no control characters, not blank,
        // and equal to its own Trim. For example, " extra cheese" fails the last test.
        if (noteElement.ValueKind != JsonValueKind.String ||
            noteElement.GetString() is not { Length: <= MaximumNoteLength } rawNote ||
            rawNote.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(rawNote) ||
            !string.Equals(rawNote, rawNote.Trim(), StringComparison.Ordinal))
        {
            return false;
        }

        note = rawNote;
        return true;
    }

    private static bool TryReadCanonicalStableId(
        JsonElement parent,
        string propertyName,
        out string value)
    {
        value = null!;
        // The id must be a JSON string that parses as a Guid other than the all-zero Guid.
        if (!parent.TryGetProperty(propertyName, out var idElement) ||
            idElement.ValueKind != JsonValueKind.String ||
            idElement.GetString() is not { } rawId ||
            !Guid.TryParse(rawId, out var parsed) ||
            parsed == Guid.Empty)
        {
            return false;
        }

        // The "D" format is lowercase, hyphenated and 36 characters long. A braced or uppercase
        // form still parses, but it fails this ordinal comparison.
        var canonical = parsed.ToString("D");
        if (!string.Equals(rawId, canonical, StringComparison.Ordinal))
        {
            return false;
        }

        value = canonical;
        return true;
    }

    private static bool TryReadPositiveInt64(
        JsonElement parent,
        string propertyName,
        out long value)
    {
        value = 0;
        // TryGetInt64 fails on fractions and on values outside the long range. Zero and negative
        // numbers fail the final test.
        return parent.TryGetProperty(propertyName, out var numberElement) &&
            numberElement.ValueKind == JsonValueKind.Number &&
            numberElement.TryGetInt64(out value) &&
            value > 0;
    }

    private static bool HasExactBaseVersion(
        string baseVersion,
        long expectedOrderVersion)
    {
        // With NumberStyles.None only plain digits parse, so "7" matches an expected version of 7,
        // while " 7", "+7" or "7.0" fail.
        return long.TryParse(
                baseVersion,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed) &&
            parsed == expectedOrderVersion;
    }

    private static bool HasExactShape(
        JsonElement value,
        IReadOnlyCollection<string> properties)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // The names are collected in document order, keeping duplicates, because JSON allows a key
        // to repeat.
        var actual = value.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        // The three tests together require exactly the listed set: equal count, no repeated name,
        // and no unknown name. For example, {"notes":1,"notes":2} has two names but only one
        // distinct name, so it fails.
        return actual.Length == properties.Count &&
            actual.Distinct(StringComparer.Ordinal).Count() == actual.Length &&
            actual.All(name => properties.Contains(name, StringComparer.Ordinal));
    }
}
