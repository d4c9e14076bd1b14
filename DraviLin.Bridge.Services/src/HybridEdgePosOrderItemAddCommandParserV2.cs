/*
 * Checks an order item add request against a strict JSON contract, turns it into a
 * PosOrderItemAddCommand, and also writes such a command back out as canonical JSON bytes.
 * TryParse checks the root object and its binding to the request's entity id and base version. It
 * then passes each array element to TryParseItem, sharing one set of line ids across the whole
 * request so that a repeated line id is rejected. Each field reader accepts only values that are
 * already in normalized form, so input that normalization would change is refused rather than
 * rewritten. CreateCanonicalPayload writes extraCharge only when it is nonzero and hold only when
 * it is set, which matches the item shapes the parser accepts.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgePosOrderItemAddCommandParserV2
{
    private const int MaximumItems = 128;
    private const int MaximumOptionsPerItem = 64;
    private const int MaximumNotesLength = 2000;
    /// <summary>
    /// HasExactShape compares these sets by membership and count only, so the order of names here
    /// does not matter.
    /// </summary>
    private static readonly string[] RootProperties =
        ["expectedOrderVersion", "items", "orderSyncId"];
    private static readonly string[] ItemProperties =
    [
        "notes",
        "optionStableSyncIds",
        "orderItemSyncId",
        "productStableSyncId",
        "quantity",
        "variantStableSyncId"
    ];
    /// <summary>
    /// This is the item shape for a line that carries an extra charge. TryParseItem accepts either
    /// this set or ItemProperties, and either one may also include hold.
    /// </summary>
    private static readonly string[] ItemPropertiesWithExtraCharge =
    [
        "extraCharge",
        "notes",
        "optionStableSyncIds",
        "orderItemSyncId",
        "productStableSyncId",
        "quantity",
        "variantStableSyncId"
    ];

    /// <summary>
    /// The bytes are built from the command's values, not from the original request, so any command
    /// accepted by TryParse is re-emitted in the same property shape.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(PosOrderItemAddCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var rawPayload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            expectedOrderVersion = command.ExpectedOrderVersion,
            items = command.Items.Select(CreateCanonicalItemPayload),
            orderSyncId = command.OrderStableSyncId
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(rawPayload);
        }
        finally
        {
            // Only the intermediate serialization is wiped. The canonical bytes returned by the
            // canonicalizer belong to the caller.
            CryptographicOperations.ZeroMemory(rawPayload);
        }
    }

    /// <summary>
    /// Reads the request body: exactly the root properties, a canonical order id bound to the
    /// request entity, a positive expected version equal to the request base version, and 1 to 128
    /// distinct item lines.
    /// </summary>
    internal static bool TryParse(
        HybridEdgeOperationIntakeRequestV2 request,
        out PosOrderItemAddCommand? command)
    {
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        var root = request.Payload;
        // The steps short-circuit in order. orderSyncId must be read before the entity binding can
        // compare against it. expectedOrderVersion must be read before it can be matched to the
        // base version. For example, a base version of "007" parses to 7 but fails the exact
        // string match, so the request is rejected.
        if (!HasExactShape(root, RootProperties)
            || !TryReadCanonicalStableId(root, "orderSyncId", out var orderSyncId)
            || !HasExactEntityBinding(request.EntityId, orderSyncId)
            || !TryReadPositiveInt64(root, "expectedOrderVersion", out var expectedOrderVersion)
            || !HasExactBaseVersion(request.BaseVersion, expectedOrderVersion)
            || !root.TryGetProperty("items", out var items)
            || items.ValueKind != JsonValueKind.Array
            || items.GetArrayLength() is 0 or > MaximumItems)
        {
            return false;
        }

        var itemIds = new HashSet<string>(StringComparer.Ordinal);
        // MoveToImmutable needs Count to equal the capacity. That holds because every element
        // either adds one line or ends the parse.
        var lines = System.Collections.Immutable.ImmutableArray.CreateBuilder<PosOrderItemAddLineCommand>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            // The null check lets the compiler treat line as non-null. TryParseItem always sets a
            // line when it returns true.
            if (!TryParseItem(item, itemIds, out var line) || line is null)
            {
                return false;
            }
            lines.Add(line);
        }

        command = new PosOrderItemAddCommand(orderSyncId, expectedOrderVersion, lines.MoveToImmutable());
        return true;
    }

    private static bool TryParseItem(
        JsonElement item,
        ISet<string> itemIds,
        out PosOrderItemAddLineCommand? command)
    {
        command = null;
        var holdElement = default(JsonElement);
        // hold is optional, but when present it must be literally true. A false value or any other
        // value rejects the item instead of being treated as absent.
        var hasHold = item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty("hold", out holdElement);
        if (hasHold && holdElement.ValueKind != JsonValueKind.True)
        {
            return false;
        }
        var itemProperties = hasHold
            ? [.. ItemProperties, "hold"]
            : ItemProperties;
        var itemPropertiesWithExtraCharge = hasHold
            ? [.. ItemPropertiesWithExtraCharge, "hold"]
            : ItemPropertiesWithExtraCharge;
        // Because && binds tighter than ||, the shape check fails only when the item matches
        // neither the plain shape nor the extra charge shape.
        if (!HasExactShape(item, itemProperties)
            && !HasExactShape(item, itemPropertiesWithExtraCharge)
            || !TryReadCanonicalStableId(
                item,
                "orderItemSyncId",
                out var orderItemStableSyncId)
            || !itemIds.Add(orderItemStableSyncId)
            || !TryReadCanonicalStableId(
                item,
                "productStableSyncId",
                out var productStableSyncId)
            || !TryReadOptionalCanonicalStableId(
                item,
                "variantStableSyncId",
                out var variantStableSyncId)
            || !TryReadOptions(item, out var options)
            || !TryReadQuantity(item, out var quantity)
            || !TryReadNotes(item, out var notes)
            || !TryReadExtraCharge(item, out var extraCharge))
        {
            return false;
        }
        command = new PosOrderItemAddLineCommand(
            orderItemStableSyncId,
            productStableSyncId,
            quantity,
            variantStableSyncId,
            options,
            notes,
            extraCharge,
            hasHold);
        return true;
    }

    /// <summary>
    /// Anonymous types have a fixed set of members, so a held line is converted to a JsonObject in
    /// order to add the hold property.
    /// </summary>
    private static object CreateCanonicalItemPayload(PosOrderItemAddLineCommand item)
    {
        var payload = CreateCanonicalItemPayloadWithoutHold(item);
        if (!item.Hold)
        {
            return payload;
        }

        var node = JsonSerializer
            .SerializeToNode(payload)!
            .AsObject();
        node["hold"] = true;
        return node;
    }

    private static object CreateCanonicalItemPayloadWithoutHold(
        PosOrderItemAddLineCommand item)
    {
        // An extra charge of zero is left out, matching parsed lines that had no extraCharge
        // property, for which TryReadExtraCharge yields zero.
        if (item.ExtraCharge != 0m)
        {
            return new
            {
                extraCharge = item.ExtraCharge,
                notes = item.Notes,
                optionStableSyncIds = item.OptionStableSyncIds,
                orderItemSyncId = item.OrderItemStableSyncId,
                productStableSyncId = item.ProductStableSyncId,
                quantity = item.Quantity,
                variantStableSyncId = item.VariantStableSyncId
            };
        }

        return new
        {
            notes = item.Notes,
            optionStableSyncIds = item.OptionStableSyncIds,
            orderItemSyncId = item.OrderItemStableSyncId,
            productStableSyncId = item.ProductStableSyncId,
            quantity = item.Quantity,
            variantStableSyncId = item.VariantStableSyncId
        };
    }

    /// <summary>
    /// The options array must be present, even if empty, and may hold at most 64 ids. The order of
    /// the ids is kept as given.
    /// </summary>
    private static bool TryReadOptions(
        JsonElement item,
        out System.Collections.Immutable.ImmutableArray<string> options)
    {
        options = System.Collections.Immutable.ImmutableArray<string>.Empty;
        if (!item.TryGetProperty("optionStableSyncIds", out var optionsElement)
            || optionsElement.ValueKind != JsonValueKind.Array
            || optionsElement.GetArrayLength() > MaximumOptionsPerItem)
        {
            return false;
        }

        var values = new List<string>(optionsElement.GetArrayLength());
        foreach (var option in optionsElement.EnumerateArray())
        {
            if (option.ValueKind != JsonValueKind.String
                || option.GetString() is not { } raw
                || !TryNormalizeStableId(raw, out var normalized)
                || !string.Equals(raw, normalized, StringComparison.Ordinal))
            {
                return false;
            }
            values.Add(normalized!);
        }
        // A repeated option id rejects the whole item instead of being merged.
        if (values.Distinct(StringComparer.Ordinal).Count() != values.Count)
        {
            return false;
        }
        options = System.Collections.Immutable.ImmutableArray.ToImmutableArray(values);
        return true;
    }

    private static bool TryReadQuantity(JsonElement item, out decimal quantity)
    {
        quantity = default;
        // Any decimal scale is accepted. For example, 0.5 and 1000 pass, while 0 and 1000.01 fail.
        return item.TryGetProperty("quantity", out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDecimal(out quantity)
            && quantity is > 0m and <= 1000m;
    }

    private static bool TryReadExtraCharge(JsonElement item, out decimal extraCharge)
    {
        extraCharge = 0m;
        if (!item.TryGetProperty("extraCharge", out var element))
        {
            return true;
        }

        // The property is optional. When present it must be positive, within the upper bound, and
        // have at most two decimal places.
        return element.ValueKind == JsonValueKind.Number
            && element.TryGetDecimal(out extraCharge)
            && extraCharge is > 0m and <= 9999999999999999.99m
            && HasPersistedMoneyScale(extraCharge);
    }

    private static bool HasPersistedMoneyScale(decimal value)
    {
        // For example, 1.50 equals its rounded value and passes. 1.005 rounds to 1.01, so it is
        // not equal and fails.
        return value == Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static bool TryReadNotes(JsonElement item, out string? notes)
    {
        notes = null;
        if (!item.TryGetProperty("notes", out var element))
        {
            // notes is required. A line without a note must send null instead of omitting the
            // property.
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // An empty or whitespace-only string normalizes to null and is rejected. Leading or
        // trailing whitespace fails the equality check. A note over 2000 characters or containing
        // control characters makes NormalizeNotes throw ArgumentException, so TryParse does not
        // return false in that case.
        if (element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } raw
            || NormalizeNotes(raw) is not { } normalized
            || !string.Equals(raw, normalized, StringComparison.Ordinal))
        {
            return false;
        }

        notes = normalized;
        return true;
    }

    private static bool TryReadCanonicalStableId(
        JsonElement parent,
        string propertyName,
        out string value)
    {
        value = null!;
        return parent.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.String
            && element.GetString() is { } raw
            && TryNormalizeStableId(raw, out var normalized)
            && string.Equals(raw, normalized, StringComparison.Ordinal)
            && Assign(normalized!, out value);
    }

    private static bool TryReadOptionalCanonicalStableId(
        JsonElement parent,
        string propertyName,
        out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        // The property must be present, but null is allowed and yields a null variant.
        return element.ValueKind switch
        {
            JsonValueKind.String =>
                element.GetString() is { } raw
                && TryNormalizeStableId(raw, out var normalized)
                && string.Equals(raw, normalized, StringComparison.Ordinal)
                && Assign(normalized, out value),
            JsonValueKind.Null => true,
            _ => false
        };
    }

    private static bool TryNormalizeStableId(string? input, out string? normalized)
    {
        normalized = null;
        // Format "D" needs the 36-character hyphenated form, and the empty GUID is refused. Output
        // is lowercase, so callers comparing raw input to this result reject uppercase ids.
        if (!Guid.TryParseExact(input, "D", out var value) || value == Guid.Empty)
        {
            return false;
        }
        normalized = value.ToString("D", CultureInfo.InvariantCulture);
        return true;
    }

    private static string? NormalizeNotes(string? input)
    {
        if (input is null)
        {
            return null;
        }
        var normalized = input.Trim();
        if (normalized.Length == 0)
        {
            return null;
        }
        if (normalized.Length > MaximumNotesLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException(
                "The item note violates its bounded text contract.",
                nameof(input));
        }
        return normalized;
    }

    private static bool TryReadPositiveInt64(
        JsonElement parent,
        string propertyName,
        out long value)
    {
        value = 0;
        return parent.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value)
            && value > 0;
    }

    private static bool HasExactBaseVersion(string? baseVersion, long expectedVersion)
    {
        // NumberStyles.None refuses signs and whitespace. The ordinal comparison also refuses
        // leading zeros, so only the plain decimal form of the version matches.
        return long.TryParse(
                baseVersion,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var parsed)
            && parsed == expectedVersion
            && string.Equals(
                baseVersion,
                expectedVersion.ToString(CultureInfo.InvariantCulture),
                StringComparison.Ordinal);
    }

    private static bool HasExactEntityBinding(
        string? entityId,
        string orderSyncId)
    {
        // The entity id must itself be a canonical id, and it must equal orderSyncId ordinally.
        return TryNormalizeStableId(entityId, out var normalized)
            && string.Equals(entityId, normalized, StringComparison.Ordinal)
            && string.Equals(entityId, orderSyncId, StringComparison.Ordinal);
    }

    private static bool HasExactShape(
        JsonElement value,
        IReadOnlyCollection<string> expectedNames)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        var names = value.EnumerateObject().Select(property => property.Name).ToArray();
        // Counting distinct names catches a JSON object that repeats a property name, which
        // enumeration would otherwise list twice.
        return names.Length == expectedNames.Count
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => expectedNames.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// This helper lets a value be set to an out parameter inside a chain of &amp;&amp; conditions.
    /// </summary>
    private static bool Assign<T>(T input, out T output)
    {
        output = input;
        return true;
    }
}
