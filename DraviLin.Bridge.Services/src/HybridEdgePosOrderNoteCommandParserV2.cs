/*
 * Validates an order-note intake request into a PosOrderNoteCommand and writes such a command back
 * out as canonical JSON bytes. TryParse checks the payload's exact property set first. It then
 * reads the order id, the expected version and the note, and cross-checks them against the
 * request's EntityId and BaseVersion. Any mismatch, or any of the listed parsing exceptions,
 * yields false with a null command.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderNoteCommandParserV2
{
    /// <summary>
    /// The complete set of payload property names; HasExactShape requires each to appear exactly
    /// once and nothing else.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "expectedOrderVersion",
        "notes",
        "orderSyncId",
    ];

    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderNoteCommand? command)
    {
        // The null check sits outside the try, so a null request throws instead of being turned
        // into false by the catch below.
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        try
        {
            // Checks short-circuit left to right, so later reads run only on a payload of the
            // exact shape. BaseVersion is parsed with NumberStyles.None, which admits digits only:
            // "12" matches a payload version of 12, while "+12" or " 12" fail.
            if (!HasExactShape(request.Payload)
                || !TryReadCanonicalStableId(request.Payload, "orderSyncId", out var orderStableSyncId)
                || !TryReadPositiveInt64(
                    request.Payload,
                    "expectedOrderVersion",
                    out var expectedOrderVersion)
                || !long.TryParse(
                    request.BaseVersion,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var aggregateVersion)
                || aggregateVersion != expectedOrderVersion
                || !string.Equals(
                    request.EntityId,
                    orderStableSyncId,
                    StringComparison.Ordinal)
                || !TryReadCanonicalNote(request.Payload, out var notes))
            {
                return false;
            }

            command = new PosOrderNoteCommand(
                orderStableSyncId!,
                expectedOrderVersion,
                notes);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidOperationException
            or KeyNotFoundException
            or FormatException
            or OverflowException)
        {
            command = null;
            return false;
        }
    }

    internal static byte[] CreateCanonicalPayload(PosOrderNoteCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Serializes to an intermediate buffer, which is canonicalized and then zeroed in the
        // finally block even if canonicalization throws.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = command.ExpectedOrderVersion,
            notes = command.Notes,
            orderSyncId = command.OrderStableSyncId,
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    private static bool TryReadCanonicalNote(JsonElement parent, out string? notes)
    {
        notes = null;
        if (!parent.TryGetProperty("notes", out var property))
        {
            return false;
        }
        // An explicit JSON null is a valid note and yields null notes, whereas a missing property
        // is rejected above.
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // A string note passes only if it is already NFC and PosNoteTextV1 leaves it unchanged;
        // the ordinal comparison below rejects any text that normalization alters.
        if (property is not { ValueKind: JsonValueKind.String }
            || property.GetString() is not { } raw
            || !raw.IsNormalized(NormalizationForm.FormC)
            || !PosNoteTextV1.TryNormalize(raw, out notes)
            || notes is null)
        {
            return false;
        }
        return string.Equals(raw, notes, StringComparison.Ordinal);
    }

    private static bool TryReadCanonicalStableId(
        JsonElement parent,
        string propertyName,
        out string? value)
    {
        value = null;
        // Accepts only a non-empty GUID in hyphenated "D" form whose text equals its own lowercase
        // round trip, so uppercase or braced GUIDs fail; value is assigned only after every check
        // passes.
        return parent.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String
            && property.GetString() is { } raw
            && Guid.TryParseExact(raw, "D", out var parsed)
            && parsed != Guid.Empty
            && string.Equals(raw, parsed.ToString("D"), StringComparison.Ordinal)
            && (value = raw) is not null;
    }

    private static bool TryReadPositiveInt64(
        JsonElement parent,
        string propertyName,
        out long value)
    {
        value = 0;
        return parent.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value > 0;
    }

    private static bool HasExactShape(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var names = value.EnumerateObject().Select(static property => property.Name).ToArray();
        // EnumerateObject yields duplicate keys, so the Distinct check matters: notes, notes,
        // orderSyncId has length 3 but only 2 distinct names.
        return names.Length == RootProperties.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => RootProperties.Contains(name, StringComparer.Ordinal));
    }
}
