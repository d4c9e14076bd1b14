/*
 * Validates, parses and re-serializes the offline order-create command exchanged as one UTF-8 JSON
 * document. Parse checks the byte size and JSON syntax. It then requires every object to carry
 * exactly its listed keys, reads each value with a strictly typed reader, and hands the values to
 * the command's Create factories. Factory argument, operation and overflow failures are rewrapped
 * as one JsonException. The serializer writes the same shape back, using explicit nulls for absent
 * optional values, and omits only the two keys the parser treats as optional. Both sides share one
 * timestamp format so a written command parses back to equal values.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Normalizers that either return the canonical form of a value or throw ArgumentException carrying
/// the caller's parameter name.
/// </summary>
internal static class HybridEdgePosOrderCommandGuardV1
{
    /// <summary>
    /// Contract bounds for item, option and campaign counts and for text lengths; within this class
    /// only the notes and TakeAway limits are applied directly.
    /// </summary>
    internal const int MaximumItems = 128;
    internal const int MaximumOptionsPerItem = 64;
    internal const int MaximumCampaigns = 64;
    internal const int MaximumNotesLength = 2000;
    internal const int MaximumTakeAwayDisplayNameLength = 200;
    /// <summary>
    /// Tighter than the 256-character limit of DurableIdentityPattern, so NormalizeIdempotencyKey
    /// checks it separately after the pattern match.
    /// </summary>
    private const int MaximumIdempotencyKeyLength = 160;
    /// <summary>
    /// One leading letter or digit, then up to 127 characters from letters, digits, '.', '_', ':'
    /// and '-', giving 1 to 128 characters in total; "pos-kernel-v12" (14 characters) matches.
    /// NonBacktracking keeps matching linear in the input length.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VersionPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:-]{0,127}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    /// <summary>
    /// Same shape as VersionPattern but also allows '~' and up to 256 characters in total.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DurableIdentityPattern = new(
        "^[A-Za-z0-9][A-Za-z0-9._:~-]{0,255}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);
    /// <summary>
    /// Exactly 64 hex digits in either case; NormalizeSha256 lowercases the result.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Sha256Pattern = new(
        "^[0-9a-fA-F]{64}$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.NonBacktracking);

    /// <summary>
    /// Input padded with whitespace is rejected, not trimmed, because RequireMatch compares the
    /// value with its trimmed form.
    /// </summary>
    internal static string NormalizeVersion(string value, string parameterName)
        => RequireMatch(value, VersionPattern, parameterName);

    internal static string NormalizeEngineVersion(string value, string parameterName)
    {
        var normalized = NormalizeVersion(value, parameterName);
        // Checked only after the pattern passes, so malformed text gets the generic format error,
        // while well-formed text naming another engine gets this mismatch error.
        if (!string.Equals(normalized, "pos-kernel-v12", StringComparison.Ordinal))
        {
            throw new ArgumentException("The POS engine version does not match this command contract.", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Unlike NormalizeStableId, this neither trims nor reformats: the input must already equal the
    /// lowercase "D" rendering of its GUID.
    /// </summary>
    internal static string NormalizeOperationId(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Guid.ToString("D") emits lowercase hex, so an uppercase GUID parses but fails the
        // ordinal comparison; the all-zero GUID is rejected as well.
        if (!Guid.TryParseExact(value, "D", out var guid) || guid == Guid.Empty
            || !string.Equals(value, guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            throw new ArgumentException("The operation identity must be a non-empty canonical UUID-D.", parameterName);
        }

        // Returning the input unchanged is equivalent to returning the canonical text, because the
        // comparison above proved they are identical.
        return value;
    }

    internal static string NormalizeDurableIdentity(string value, string parameterName)
        => RequireMatch(value, DurableIdentityPattern, parameterName);

    internal static string NormalizeIdempotencyKey(string value, string parameterName)
    {
        var normalized = RequireMatch(value, DurableIdentityPattern, parameterName);
        // A key of 200 allowed characters passes the 256-character pattern but fails here.
        if (normalized.Length > MaximumIdempotencyKeyLength)
        {
            throw new ArgumentException("The idempotency identity exceeds its contract bound.", parameterName);
        }

        return normalized;
    }

    internal static string NormalizeLocalDeviceId(string value, string parameterName)
    {
        // Delegates the format rule to the transport header normalizer and turns its false result
        // into an ArgumentException.
        if (!Transport.HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(value, out var normalized))
        {
            throw new ArgumentException("The local device identity is not in the canonical contract format.", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Uppercase and lowercase digests are both accepted and end up equal after lowercasing.
    /// </summary>
    internal static string NormalizeSha256(string value, string parameterName)
        => RequireMatch(value, Sha256Pattern, parameterName).ToLowerInvariant();

    /// <summary>
    /// More lenient than NormalizeOperationId: surrounding whitespace is trimmed and any hex case
    /// is accepted, and the result is re-rendered in lowercase "D" form. "
    /// 3F2504E0-4F89-11D3-9A0C-0305E82C3301 " becomes "3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    internal static string NormalizeStableId(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        if (!Guid.TryParseExact(value.Trim(), "D", out var guid) || guid == Guid.Empty)
        {
            throw new ArgumentException("The stable identity must be a non-empty canonical UUID.", parameterName);
        }

        return guid.ToString("D", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null passes through as null, but an empty or whitespace string is not treated as absent and
    /// throws.
    /// </summary>
    internal static string? NormalizeOptionalStableId(string? value, string parameterName)
        => value is null ? null : NormalizeStableId(value, parameterName);

    /// <summary>
    /// Every element is normalized before the checks, so the count limit and the duplicate test
    /// both work on canonical text; a null element throws ArgumentNullException, which is an
    /// ArgumentException.
    /// </summary>
    internal static ImmutableArray<string> NormalizeStableIds(
        IEnumerable<string> values,
        int maximumCount,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var normalized = values.Select(value => NormalizeStableId(value, parameterName)).ToImmutableArray();
        if (normalized.Length > maximumCount)
        {
            throw new ArgumentException("The stable identity collection exceeds its contract bound.", parameterName);
        }

        // Duplicates are compared after normalization, so an uppercase and a lowercase spelling of
        // the same GUID count as one duplicate.
        if (normalized.Distinct(StringComparer.Ordinal).Count() != normalized.Length)
        {
            throw new ArgumentException("The stable identity collection contains a duplicate.", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Null and whitespace-only notes both become null. Other notes are trimmed before the length
    /// check, so surrounding spaces don't count toward the 2000-character limit.
    /// </summary>
    internal static string? NormalizeNotes(string? value, string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Length == 0)
        {
            return null;
        }

        // Control characters inside the text, such as "a\nb", are rejected; leading and trailing
        // ones have already been removed by Trim.
        if (normalized.Length > MaximumNotesLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The note violates the bounded text contract.", parameterName);
        }

        return normalized;
    }

    /// <summary>
    /// Stricter than NormalizeNotes: nothing is trimmed, so " x" throws instead of becoming "x",
    /// and an empty string throws instead of becoming null.
    /// </summary>
    internal static string? NormalizeOptionalTakeAwayDisplayName(string? value, string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        if (value.Length is < 1 or > MaximumTakeAwayDisplayNameLength
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
        {
            throw new ArgumentException("The TakeAway display name is not canonical bounded text.", parameterName);
        }

        return value;
    }

    /// <summary>
    /// Rejects null or whitespace, then rejects any value that changes when trimmed, so the
    /// returned string always equals the input.
    /// </summary>
    private static string RequireMatch(string value, System.Text.RegularExpressions.Regex pattern, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        var normalized = value.Trim();
        // The trim comparison also rejects a trailing newline, which the regex '$' anchor on its
        // own would allow before the end of the string.
        if (!string.Equals(value, normalized, StringComparison.Ordinal) || !pattern.IsMatch(normalized))
        {
            throw new ArgumentException("The value is not in the canonical contract format.", parameterName);
        }

        return normalized;
    }
}

/// <summary>Parses one JSON document as one strict order command envelope.</summary>
public static class HybridEdgePosOrderCreateCommandParserV1
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, checked before any parsing.
    /// </summary>
    private const int MaximumPayloadBytes = 1024 * 1024;
    /// <summary>
    /// Passed as MaxDepth, so nesting deeper than 32 levels makes JsonDocument.Parse throw a
    /// JsonException.
    /// </summary>
    private const int MaximumJsonDepth = 32;
    private const int OrderCreateContractVersion = 2;
    /// <summary>
    /// Each key must appear exactly once, with no extras; branchId must be present even though
    /// Parse only accepts a null value for it.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "contractVersion", "engineVersion", "operationId", "idempotencyKey", "capabilityId",
        "businessId", "branchId", "nodeId", "deviceId", "userId", "userScopeSha256", "roleVersion",
        "permissionLeaseId", "fencingEpoch", "createdAtUtc", "bootstrap", "catalog", "order"
    ];
    private static readonly string[] BundleProperties = ["generationId", "snapshotVersion", "payloadSha256"];
    /// <summary>
    /// scheduledForUtc is not listed because ReadOrder adds it to the expected set only when it is
    /// present.
    /// </summary>
    private static readonly string[] OrderProperties =
        ["orderType", "tableStableSyncId", "customerStableSyncId", "delivery", "appliedCampaignStableSyncIds", "items", "notes", "takeAwayDisplayName", "requestedInitialPreparationStatus"];
    private static readonly string[] DeliveryProperties =
        ["addressLine1", "addressLine2", "district", "city", "postalCode", "deliveryNotes", "estimatedDeliveryMinutes", "paymentMethod"];
    /// <summary>
    /// The optional "hold" key is handled the same way, through the ValidateExactObject overload.
    /// </summary>
    private static readonly string[] ItemProperties =
        ["productStableSyncId", "variantStableSyncId", "optionStableSyncIds", "quantity",
         "extraCharge", "notes", "menuStableSyncId", "menuInstance", "menuItemSyncId",
         "menuItemInstanceIndex", "menuItemSelectionType", "menuChoiceGroupName"];

    /// <summary>
    /// Checks run in order: byte size, JSON syntax, root key set, the three fixed-value fields,
    /// then typed reads and factory construction. Contract violations reach the caller as
    /// JsonException.
    /// </summary>
    public static HybridEdgePosOrderCreateCommandV1 Parse(ReadOnlyMemory<byte> utf8Json)
    {
        if (utf8Json.IsEmpty || utf8Json.Length > MaximumPayloadBytes)
        {
            throw InvalidContract();
        }

        // Trailing commas and comments are syntax errors here; duplicate keys are caught later by
        // ValidateExactObject.
        using var document = System.Text.Json.JsonDocument.Parse(utf8Json, new System.Text.Json.JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = System.Text.Json.JsonCommentHandling.Disallow,
            MaxDepth = MaximumJsonDepth
        });
        var root = document.RootElement;
        // After this check GetProperty on any root key cannot fail, because every listed key is
        // known to be present.
        ValidateExactObject(root, RootProperties);

        // contractVersion, capabilityId and branchId are checked here and are not passed to
        // Create; the serializer writes them from the command and a literal null.
        if (ReadRequiredInt32(root, "contractVersion") != OrderCreateContractVersion
            || !string.Equals(ReadRequiredString(root, "capabilityId"), "order-offline", StringComparison.Ordinal)
            || root.GetProperty("branchId").ValueKind != System.Text.Json.JsonValueKind.Null)
        {
            throw InvalidContract();
        }

        // Reader failures are already JsonException and pass through the filter unchanged; factory
        // errors are wrapped with the original kept as the inner exception.
        try
        {
            return HybridEdgePosOrderCreateCommandV1.Create(
                ReadRequiredString(root, "engineVersion"),
                ReadRequiredString(root, "operationId"),
                ReadRequiredString(root, "idempotencyKey"),
                ReadRequiredInt32(root, "businessId"),
                ReadRequiredString(root, "nodeId"),
                ReadRequiredString(root, "deviceId"),
                ReadRequiredString(root, "userId"),
                ReadRequiredString(root, "userScopeSha256"),
                ReadRequiredInt32(root, "roleVersion"),
                ReadRequiredString(root, "permissionLeaseId"),
                ReadRequiredInt64(root, "fencingEpoch"),
                ReadRequiredTimestamp(root, "createdAtUtc"),
                ReadBundle(root, "bootstrap"),
                ReadBundle(root, "catalog"),
                ReadOrder(root));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or OverflowException)
        {
            throw InvalidContract(exception);
        }
    }

    /// <summary>
    /// Parse already wraps the argument, operation and overflow failures it can raise; any
    /// exception type not listed here still propagates to the caller.
    /// </summary>
    public static bool TryParse(ReadOnlyMemory<byte> utf8Json, out HybridEdgePosOrderCreateCommandV1? command)
    {
        try
        {
            command = Parse(utf8Json);
            return true;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException
            or InvalidOperationException or OverflowException)
        {
            command = null;
            return false;
        }
    }

    /// <summary>
    /// bootstrap and catalog share this shape: an object with exactly the three string keys.
    /// </summary>
    private static HybridEdgePosOrderBundleGenerationV1 ReadBundle(System.Text.Json.JsonElement root, string propertyName)
    {
        var element = root.GetProperty(propertyName);
        ValidateExactObject(element, BundleProperties);
        return HybridEdgePosOrderBundleGenerationV1.Create(
            ReadRequiredString(element, "generationId"),
            ReadRequiredString(element, "snapshotVersion"),
            ReadRequiredString(element, "payloadSha256"));
    }

    /// <summary>
    /// All values are read before Create is called, so any JSON shape error surfaces before the
    /// factory runs.
    /// </summary>
    private static HybridEdgePosOrderCreateBodyV1 ReadOrder(System.Text.Json.JsonElement root)
    {
        var order = root.GetProperty("order");
        ValidateExactObject(order, OrderProperties, optionalProperty: "scheduledForUtc");
        var orderType = ReadRequiredString(order, "orderType");
        var tableStableSyncId = ReadOptionalString(order, "tableStableSyncId");
        var customerStableSyncId = ReadOptionalString(order, "customerStableSyncId");
        // Campaign identifiers are passed on as raw strings; any JSON string, including an empty
        // one, gets past this reader.
        var campaignIds = ReadStringArray(order, "appliedCampaignStableSyncIds");
        var items = ReadItems(order);
        var notes = ReadOptionalString(order, "notes");
        var takeAwayDisplayName = ReadOptionalString(order, "takeAwayDisplayName");
        var delivery = ReadDelivery(order);
        var requestedInitialPreparationStatus = ReadOptionalString(order, "requestedInitialPreparationStatus");
        // When scheduledForUtc is absent the result is null, but when present it must be a
        // timestamp string; an explicit null is rejected by ReadRequiredString.
        DateTimeOffset? scheduledForUtc = order.TryGetProperty("scheduledForUtc", out _)
            ? ReadRequiredTimestamp(order, "scheduledForUtc")
            : null;
        return HybridEdgePosOrderCreateBodyV1.Create(
            orderType,
            tableStableSyncId,
            customerStableSyncId,
            campaignIds,
            items,
            notes,
            takeAwayDisplayName,
            delivery,
            requestedInitialPreparationStatus,
            scheduledForUtc);
    }

    /// <summary>
    /// The delivery key is mandatory. JSON null means no delivery; otherwise all eight keys must be
    /// present and addressLine1 must be a non-null string.
    /// </summary>
    private static HybridEdgePosOrderDeliveryContextV1? ReadDelivery(System.Text.Json.JsonElement order)
    {
        var delivery = order.GetProperty("delivery");
        if (delivery.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        ValidateExactObject(delivery, DeliveryProperties);
        return HybridEdgePosOrderDeliveryContextV1.Create(
            ReadRequiredString(delivery, "addressLine1"),
            ReadOptionalString(delivery, "addressLine2"),
            ReadOptionalString(delivery, "district"),
            ReadOptionalString(delivery, "city"),
            ReadOptionalString(delivery, "postalCode"),
            ReadOptionalString(delivery, "deliveryNotes"),
            ReadOptionalInt32(delivery, "estimatedDeliveryMinutes"),
            ReadOptionalString(delivery, "paymentMethod"));
    }

    /// <summary>
    /// The items value must be an array; an empty array passes here. Each element must be an exact
    /// object, with hold as its only optional key.
    /// </summary>
    private static IEnumerable<HybridEdgePosOrderCreateItemV1> ReadItems(System.Text.Json.JsonElement order)
    {
        var items = order.GetProperty("items");
        if (items.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw InvalidContract();
        }

        var result = new List<HybridEdgePosOrderCreateItemV1>(items.GetArrayLength());
        foreach (var item in items.EnumerateArray())
        {
            ValidateExactObject(item, ItemProperties, optionalProperty: "hold");
            // The positional order of arguments to Create differs from the JSON key order:
            // extraCharge is passed after menuChoiceGroupName and hold comes last.
            result.Add(HybridEdgePosOrderCreateItemV1.Create(
                ReadOptionalString(item, "productStableSyncId"),
                ReadOptionalString(item, "variantStableSyncId"),
                ReadStringArray(item, "optionStableSyncIds"),
                ReadRequiredDecimal(item, "quantity"),
                ReadOptionalString(item, "notes"),
                ReadOptionalString(item, "menuStableSyncId"),
                ReadOptionalInt32(item, "menuInstance"),
                ReadOptionalString(item, "menuItemSyncId"),
                ReadOptionalInt32(item, "menuItemInstanceIndex"),
                ReadOptionalString(item, "menuItemSelectionType"),
                ReadOptionalString(item, "menuChoiceGroupName"),
                ReadRequiredDecimal(item, "extraCharge"),
                ReadHold(item)));
        }

        return result;
    }

    /// <summary>
    /// JSON null maps to null. A number that is fractional or outside Int32 range fails
    /// TryGetInt32, and a numeric string such as "5" is rejected by the kind check.
    /// </summary>
    private static int? ReadOptionalInt32(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        if (value.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != System.Text.Json.JsonValueKind.Number || !value.TryGetInt32(out var integer))
        {
            throw InvalidContract();
        }

        return integer;
    }

    /// <summary>
    /// Every element must be a JSON string, with null elements rejected. ToArray materializes the
    /// strings now, because a lazy sequence would read JsonElements after Parse disposes the
    /// document.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        if (value.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw InvalidContract();
        }

        return value.EnumerateArray()
            .Select(element => element.ValueKind == System.Text.Json.JsonValueKind.String
                ? element.GetString() ?? throw InvalidContract()
                : throw InvalidContract())
            .ToArray();
    }

    /// <summary>
    /// An absent key means false. A present key must be the literal true, so "hold": false is
    /// rejected; the serializer writes hold only when it is true.
    /// </summary>
    private static bool ReadHold(System.Text.Json.JsonElement item)
    {
        if (!item.TryGetProperty("hold", out var hold))
        {
            return false;
        }

        if (hold.ValueKind != System.Text.Json.JsonValueKind.True)
        {
            throw InvalidContract();
        }

        return true;
    }

    /// <summary>
    /// The optional key is added to the expected set only when it is present, so the count
    /// comparison still works. An item with hold expects 13 keys, without it 12. Non-objects fall
    /// through to the other overload, which rejects them.
    /// </summary>
    private static void ValidateExactObject(
        System.Text.Json.JsonElement element,
        IReadOnlyCollection<string> exactProperties,
        string optionalProperty)
    {
        var properties = element.ValueKind == System.Text.Json.JsonValueKind.Object
            && element.TryGetProperty(optionalProperty, out _)
                ? exactProperties.Concat([optionalProperty]).ToArray()
                : exactProperties;
        ValidateExactObject(element, properties);
    }

    /// <summary>
    /// Every key must be in the expected set and appear once. Since every actual key is expected,
    /// matching counts prove that none is missing. Key comparison is ordinal, so "OrderType" does
    /// not match "orderType".
    /// </summary>
    private static void ValidateExactObject(
        System.Text.Json.JsonElement element,
        IReadOnlyCollection<string> exactProperties)
    {
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw InvalidContract();
        }

        var expected = new HashSet<string>(exactProperties, StringComparer.Ordinal);
        var actual = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!expected.Contains(property.Name) || !actual.Add(property.Name))
            {
                throw InvalidContract();
            }
        }

        if (actual.Count != expected.Count)
        {
            throw InvalidContract();
        }
    }

    /// <summary>
    /// JSON null and non-string kinds are rejected; an empty string is accepted here and left to
    /// the factories.
    /// </summary>
    private static string ReadRequiredString(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        return value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? throw InvalidContract()
            : throw InvalidContract();
    }

    /// <summary>
    /// Only string or null is accepted; a number, boolean, object or array throws.
    /// </summary>
    private static string? ReadOptionalString(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        return value.ValueKind switch
        {
            System.Text.Json.JsonValueKind.String => value.GetString(),
            System.Text.Json.JsonValueKind.Null => null,
            _ => throw InvalidContract()
        };
    }

    /// <summary>
    /// The value must be a JSON number that TryGetInt32 accepts; anything outside Int32 range
    /// fails.
    /// </summary>
    private static int ReadRequiredInt32(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        return value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out var integer)
            ? integer
            : throw InvalidContract();
    }

    /// <summary>
    /// fencingEpoch is read as Int64, so it can exceed the Int32 range that the other integer
    /// fields are limited to.
    /// </summary>
    private static long ReadRequiredInt64(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        return value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out var integer)
            ? integer
            : throw InvalidContract();
    }

    /// <summary>
    /// Numbers that don't fit System.Decimal fail TryGetDecimal and are rejected.
    /// </summary>
    private static decimal ReadRequiredDecimal(System.Text.Json.JsonElement owner, string propertyName)
    {
        var value = owner.GetProperty(propertyName);
        return value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetDecimal(out var decimalValue)
            ? decimalValue
            : throw InvalidContract();
    }

    /// <summary>
    /// The value must be a string in the exact wire format of HybridEdgePosOrderCommandTimestampV1.
    /// </summary>
    private static DateTimeOffset ReadRequiredTimestamp(System.Text.Json.JsonElement owner, string propertyName)
    {
        var text = ReadRequiredString(owner, propertyName);
        return HybridEdgePosOrderCommandTimestampV1.TryParse(text, out var value)
            ? value
            : throw InvalidContract();
    }

    /// <summary>
    /// Every failure carries the same message; when a factory rejected a value, its exception is
    /// kept as InnerException.
    /// </summary>
    private static System.Text.Json.JsonException InvalidContract(Exception? innerException = null)
        => new("The hybrid-edge POS order command violates its V1 contract.", innerException);
}

/// <summary>Canonical serializer paired with <see cref="HybridEdgePosOrderCreateCommandParserV1"/>.</summary>
internal static class HybridEdgePosOrderCreateCommandSerializerV1
{
    /// <summary>
    /// Writes every key Parse requires, then canonicalizes the bytes. Key order here, for example
    /// delivery before appliedCampaignStableSyncIds, differs from the parser's lists, but the
    /// parser compares keys as sets.
    /// </summary>
    internal static byte[] Serialize(HybridEdgePosOrderCreateCommandV1 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        using var memory = new MemoryStream();
        // With validation on, the writer throws InvalidOperationException on structurally invalid
        // writes such as unbalanced start and end calls.
        var options = new System.Text.Json.JsonWriterOptions { Indented = false, SkipValidation = false };
        using (var writer = new System.Text.Json.Utf8JsonWriter(memory, options))
        {
            writer.WriteStartObject();
            writer.WriteNumber("contractVersion", command.ContractVersion);
            writer.WriteString("engineVersion", command.EngineVersion);
            writer.WriteString("operationId", command.OperationId);
            writer.WriteString("idempotencyKey", command.IdempotencyKey);
            writer.WriteString("capabilityId", command.CapabilityId);
            writer.WriteNumber("businessId", command.BusinessId);
            // Always null, the only value Parse accepts for this key.
            writer.WriteNull("branchId");
            writer.WriteString("nodeId", command.NodeId);
            writer.WriteString("deviceId", command.DeviceId);
            writer.WriteString("userId", command.UserId);
            writer.WriteString("userScopeSha256", command.UserScopeSha256);
            writer.WriteNumber("roleVersion", command.RoleVersion);
            writer.WriteString("permissionLeaseId", command.PermissionLeaseId);
            writer.WriteNumber("fencingEpoch", command.FencingEpoch);
            writer.WriteString("createdAtUtc", HybridEdgePosOrderCommandTimestampV1.Format(command.CreatedAtUtc));
            WriteBundle(writer, "bootstrap", command.Bootstrap);
            WriteBundle(writer, "catalog", command.Catalog);
            WriteOrder(writer, command.Order);
            writer.WriteEndObject();
        }

        // The intermediate copy is zeroed in the finally block, whether or not canonicalization
        // throws.
        var existingBytes = memory.ToArray();
        byte[] canonical;
        try
        {
            canonical = DraviLin.Edge.Contracts.Bundles.CanonicalJsonV1.CanonicalizeToUtf8(existingBytes);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(existingBytes);
        }

        return canonical;
    }

    private static void WriteBundle(
        System.Text.Json.Utf8JsonWriter writer,
        string propertyName,
        HybridEdgePosOrderBundleGenerationV1 generation)
    {
        writer.WriteStartObject(propertyName);
        writer.WriteString("generationId", generation.GenerationId);
        writer.WriteString("snapshotVersion", generation.SnapshotVersion);
        writer.WriteString("payloadSha256", generation.PayloadSha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Optional strings and numbers are written as explicit nulls, because the parser requires
    /// those keys to be present. hold and scheduledForUtc are left out when unset, because the
    /// parser rejects hold: false and scheduledForUtc: null.
    /// </summary>
    private static void WriteOrder(System.Text.Json.Utf8JsonWriter writer, HybridEdgePosOrderCreateBodyV1 order)
    {
        writer.WriteStartObject("order");
        writer.WriteString("orderType", order.OrderType);
        WriteOptionalString(writer, "tableStableSyncId", order.TableStableSyncId);
        WriteOptionalString(writer, "customerStableSyncId", order.CustomerStableSyncId);
        WriteDelivery(writer, order.Delivery);
        writer.WriteStartArray("appliedCampaignStableSyncIds");
        foreach (var campaignId in order.AppliedCampaignStableSyncIds)
        {
            writer.WriteStringValue(campaignId);
        }

        writer.WriteEndArray();
        writer.WriteStartArray("items");
        foreach (var item in order.Items)
        {
            writer.WriteStartObject();
            WriteOptionalString(writer, "productStableSyncId", item.ProductStableSyncId);
            WriteOptionalString(writer, "variantStableSyncId", item.VariantStableSyncId);
            writer.WriteStartArray("optionStableSyncIds");
            foreach (var option in item.OptionStableSyncIds)
            {
                writer.WriteStringValue(option);
            }

            writer.WriteEndArray();
            writer.WriteNumber("quantity", item.Quantity);
            writer.WriteNumber("extraCharge", item.ExtraCharge);
            WriteOptionalString(writer, "notes", item.Notes);
            WriteOptionalString(writer, "menuStableSyncId", item.MenuStableSyncId);
            // Null is written explicitly so the key stays present for ReadOptionalInt32.
            if (item.MenuInstance is { } menuInstance)
            {
                writer.WriteNumber("menuInstance", menuInstance);
            }
            else
            {
                writer.WriteNull("menuInstance");
            }
            WriteOptionalString(writer, "menuItemSyncId", item.MenuItemSyncId);
            if (item.MenuItemInstanceIndex is { } menuItemInstanceIndex)
            {
                writer.WriteNumber("menuItemInstanceIndex", menuItemInstanceIndex);
            }
            else
            {
                writer.WriteNull("menuItemInstanceIndex");
            }
            WriteOptionalString(writer, "menuItemSelectionType", item.MenuItemSelectionType);
            WriteOptionalString(writer, "menuChoiceGroupName", item.MenuChoiceGroupName);
            // Written only when true, matching ReadHold, which accepts nothing but the literal
            // true.
            if (item.Hold)
            {
                writer.WriteBoolean("hold", true);
            }
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        WriteOptionalString(writer, "notes", order.Notes);
        WriteOptionalString(writer, "takeAwayDisplayName", order.TakeAwayDisplayName);
        WriteOptionalString(writer, "requestedInitialPreparationStatus", order.RequestedInitialPreparationStatus);
        // Omitted entirely when unset; ReadOrder maps the missing key back to null.
        if (order.ScheduledForUtc is { } scheduledForUtc)
        {
            writer.WriteString("scheduledForUtc", HybridEdgePosOrderCommandTimestampV1.Format(scheduledForUtc));
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// A null context becomes "delivery": null, which ReadDelivery maps back to null; otherwise all
    /// eight keys are written.
    /// </summary>
    private static void WriteDelivery(System.Text.Json.Utf8JsonWriter writer, HybridEdgePosOrderDeliveryContextV1? delivery)
    {
        if (delivery is null)
        {
            writer.WriteNull("delivery");
            return;
        }

        writer.WriteStartObject("delivery");
        writer.WriteString("addressLine1", delivery.AddressLine1);
        WriteOptionalString(writer, "addressLine2", delivery.AddressLine2);
        WriteOptionalString(writer, "district", delivery.District);
        WriteOptionalString(writer, "city", delivery.City);
        WriteOptionalString(writer, "postalCode", delivery.PostalCode);
        WriteOptionalString(writer, "deliveryNotes", delivery.DeliveryNotes);
        if (delivery.EstimatedDeliveryMinutes is { } estimatedDeliveryMinutes)
        {
            writer.WriteNumber("estimatedDeliveryMinutes", estimatedDeliveryMinutes);
        }
        else
        {
            writer.WriteNull("estimatedDeliveryMinutes");
        }
        WriteOptionalString(writer, "paymentMethod", delivery.PaymentMethod);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes JSON null rather than skipping the key, because the parser's exact key check needs
    /// every non-optional key present.
    /// </summary>
    private static void WriteOptionalString(System.Text.Json.Utf8JsonWriter writer, string propertyName, string? value)
    {
        if (value is null)
        {
            writer.WriteNull(propertyName);
            return;
        }

        writer.WriteString(propertyName, value);
    }
}

/// <summary>
/// Shared by the serializer and the parser so that a formatted timestamp always parses back to the
/// same instant.
/// </summary>
internal static class HybridEdgePosOrderCommandTimestampV1
{
    /// <summary>
    /// Seven fractional digits match the 100-nanosecond tick resolution, so the value round-trips
    /// without losing precision; 'Z' is a literal, not a zone specifier.
    /// </summary>
    private const string WireFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

    /// <summary>
    /// Converts to UTC before formatting, so the offset is dropped; a value at +02:00 is written
    /// two hours earlier with a trailing Z.
    /// </summary>
    internal static string Format(DateTimeOffset value)
        => value.UtcDateTime.ToString(WireFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The text must match the format exactly, so fewer fractional digits or an offset such as
    /// "+00:00" fails. Because 'Z' is literal, AssumeUniversal marks the value as UTC and
    /// AdjustToUniversal gives a zero offset.
    /// </summary>
    internal static bool TryParse(string value, out DateTimeOffset timestamp)
        => DateTimeOffset.TryParseExact(
            value,
            WireFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out timestamp);
}
