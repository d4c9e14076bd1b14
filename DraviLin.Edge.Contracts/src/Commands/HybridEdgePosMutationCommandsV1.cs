/*
 * Parses and re-serializes two kinds of point-of-sale mutation payload: customer updates and the
 * apply or reverse of an order campaign. Each TryParse accepts only a JSON object with an exact
 * key set whose values are already in normalized form, so a command it returns re-serializes to
 * the same content. CreateCanonicalPayload builds a JSON object from the record's properties and
 * passes it through CanonicalJsonV1.CanonicalizeToUtf8. It then zeroes the intermediate buffer.
 * Parse failures come back as false rather than as exceptions, but only for the exception types
 * each TryParse names.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Customer update command with three accepted shapes: the eight contact keys alone, plus a card,
/// or plus an address list. The card and the address list may also appear together.
/// </summary>
public sealed record HybridEdgePosCustomerUpdateCommandV1
{
    public const int CurrentContractVersion = 1;
    public const string CurrentContractName = "pos-customer-update-v1";
    public const string CurrentEngineVersion = "pos-customer-update-kernel-v1";

    /// <summary>
    /// The constructor assigns its values without checking them, so only an instance produced by
    /// TryParse is known to hold normalized values.
    /// </summary>
    public HybridEdgePosCustomerUpdateCommandV1(
        string CustomerStableSyncId,
        long ExpectedCustomerRevision,
        string Name,
        string Phone,
        string Email,
        string Address,
        string Notes,
        bool IsActive,
        HybridEdgePosCustomerCardV1 Card = null,
        IReadOnlyList<HybridEdgePosCustomerAddressChangeV1> Addresses = null)
    {
        this.CustomerStableSyncId = CustomerStableSyncId;
        this.ExpectedCustomerRevision = ExpectedCustomerRevision;
        this.Name = Name;
        this.Phone = Phone;
        this.Email = Email;
        this.Address = Address;
        this.Notes = Notes;
        this.IsActive = IsActive;
        this.Card = Card;
        this.Addresses = Addresses;
    }

    public string CustomerStableSyncId { get; init; }
    public long ExpectedCustomerRevision { get; init; }
    public string Name { get; init; }
    public string Phone { get; init; }
    public string Email { get; init; }
    public string Address { get; init; }
    public string Notes { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// Card and Addresses being null or not is what chooses the shape CreateCanonicalPayload
    /// writes.
    /// </summary>
    public HybridEdgePosCustomerCardV1? Card { get; init; }
    public IReadOnlyList<HybridEdgePosCustomerAddressChangeV1>? Addresses { get; init; }

    /// <summary>
    /// Reads one of the three canonical shapes (contact only, with card, with addresses); every
    /// value must already be in its normalized form. Returns false for anything else.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosCustomerUpdateCommandV1? command)
    {
        // The output is cleared first so that every false return, including one from the catch
        // block, leaves the command null.
        command = null;
        try
        {
            // HasExactShape runs first, so each field helper below can treat a missing key as a
            // failure. Phone, email, address and notes may each be JSON null, giving a null value.
            // Name may not be null. The 1000-character limit for notes is set here, not taken from
            // PosCustomerContactV1. isActive must be a literal true or false; a string or a number
            // fails.
            if (!HasExactShape(payload)
                || !TryCanonicalStableId(payload, "customerStableSyncId", out string customerStableSyncId)
                || !TryExpectedRevision(payload, out long expectedRevision)
                || !TryRequiredText(payload, "name", PosCustomerContactV1.MaximumNameLength, out string name)
                || !TryOptionalText(payload, "phone", PosCustomerContactV1.MaximumPhoneLength, out string phone)
                || !TryEmail(payload, out string email)
                || !TryOptionalText(payload, "address", PosCustomerContactV1.MaximumAddressLength, out string address)
                || !TryOptionalText(payload, "notes", 1000, out string notes)
                || !payload.TryGetProperty("isActive", out JsonElement isActive)
                || isActive.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            HybridEdgePosCustomerCardV1? card = null;
            IReadOnlyList<HybridEdgePosCustomerAddressChangeV1>? addresses = null;
            // An absent card key leaves card null. A card key that is present but fails its own
            // parser rejects the whole command. HasExactShape has already ensured the key occurs
            // at most once.
            if (payload.TryGetProperty(HybridEdgePosCustomerCardV1.PropertyName, out JsonElement cardElement)
                && !HybridEdgePosCustomerCardV1.TryParse(cardElement, out card))
            {
                return false;
            }
            if (payload.TryGetProperty(HybridEdgePosCustomerAddressChangeV1.PropertyName, out JsonElement addressElement)
                && !HybridEdgePosCustomerAddressChangeV1.TryParseList(addressElement, out addresses))
            {
                return false;
            }

            // GetBoolean cannot throw here, because the value kind was checked above.
            command = new HybridEdgePosCustomerUpdateCommandV1(
                customerStableSyncId, expectedRevision, name, phone, email, address, notes,
                isActive.GetBoolean(), card, addresses);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            command = null;
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // An address list selects CreateAddressesPayload, which also writes the card when there is
        // one. Without addresses, a null card gives the contact-only shape. Otherwise this
        // anonymous object is used, with card listed between address and customerStableSyncId in
        // alphabetical key order.
        byte[] canonical = Addresses is not null
            ? CreateAddressesPayload()
            : Card is null
                ? CreateContactPayload()
                : JsonSerializer.SerializeToUtf8Bytes(
                    new
                    {
                        address = Address,
                        card = Card.ToCanonicalModel(),
                        customerStableSyncId = CustomerStableSyncId,
                        email = Email,
                        expectedCustomerRevision = ExpectedCustomerRevision,
                        isActive = IsActive,
                        name = Name,
                        notes = Notes,
                        phone = Phone
                    });
        // The intermediate bytes are zeroed whether canonicalization succeeds or throws.
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// A SortedDictionary with the ordinal comparer orders its keys ordinally. Because of that, the
    /// optional card key lands in the same place it would take in a hand-ordered object. The
    /// null-forgiving operator on Address only silences the compiler warning: a null address still
    /// serializes as JSON null.
    /// </summary>
    private byte[] CreateAddressesPayload()
    {
        var canonicalObject = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["address"] = Address!,
            ["addresses"] = Addresses!.Select(change => change.ToCanonicalModel()).ToArray(),
            ["customerStableSyncId"] = CustomerStableSyncId,
            ["email"] = Email,
            ["expectedCustomerRevision"] = ExpectedCustomerRevision,
            ["isActive"] = IsActive,
            ["name"] = Name,
            ["notes"] = Notes,
            ["phone"] = Phone
        };
        if (Card is not null)
        {
            canonicalObject["card"] = Card.ToCanonicalModel();
        }
        return JsonSerializer.SerializeToUtf8Bytes(canonicalObject);
    }

    /// <summary>
    /// This is the contact-only shape; its keys match ExactPropertyNames one for one.
    /// </summary>
    private byte[] CreateContactPayload() => JsonSerializer.SerializeToUtf8Bytes(
        new
        {
            address = Address,
            customerStableSyncId = CustomerStableSyncId,
            email = Email,
            expectedCustomerRevision = ExpectedCustomerRevision,
            isActive = IsActive,
            name = Name,
            notes = Notes,
            phone = Phone
        });

    /// <summary>
    /// These are the keys every customer update payload must carry. The optional card and addresses
    /// keys are counted separately in HasExactShape.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "address", "customerStableSyncId", "email", "expectedCustomerRevision",
        "isActive", "name", "notes", "phone"
    ];

    /// <summary>
    /// The expected count is eight plus one for each optional key present. For example, the eight
    /// keys plus card expect nine names. A payload with the eight keys and card written twice has
    /// ten names, so it fails the count check. The Distinct check and the membership check then
    /// reject repeated or unknown names that happen to reach the right total.
    /// </summary>
    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object) return false;
        var names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        bool hasCard = names.Contains("card", StringComparer.Ordinal);
        bool hasAddresses = names.Contains("addresses", StringComparer.Ordinal);
        bool shapeIsExact = names.Length == ExactPropertyNames.Length + (hasCard ? 1 : 0) + (hasAddresses ? 1 : 0)
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name =>
                ExactPropertyNames.Contains(name, StringComparer.Ordinal)
                || string.Equals(name, "card", StringComparison.Ordinal)
                || string.Equals(name, "addresses", StringComparison.Ordinal));
        return shapeIsExact;
    }

    /// <summary>
    /// The candidate is passed through NormalizeStableId and accepted only if the result equals it
    /// ordinally. Any change made by normalization therefore rejects the input instead of silently
    /// rewriting it. An ArgumentException from the normalizer also becomes false.
    /// </summary>
    private static bool TryCanonicalStableId(
        JsonElement payload, string propertyName, out string value)
    {
        value = null;
        string candidate;
        if (!payload.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || (candidate = property.GetString()) is null)
        {
            return false;
        }
        try
        {
            value = PosCustomerContactV1.NormalizeStableId(candidate, propertyName);
            return string.Equals(value, candidate, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Accepts whole numbers from 1 to long.MaxValue minus one. A fractional or out-of-range number
    /// fails TryGetInt64. A numeric string fails the value-kind check.
    /// </summary>
    private static bool TryExpectedRevision(JsonElement payload, out long value)
    {
        value = 0;
        return payload.TryGetProperty("expectedCustomerRevision", out JsonElement property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out value)
            && value > 0
            && value < long.MaxValue;
    }

    /// <summary>
    /// JSON null is rejected here, unlike in TryOptionalText. The value must survive
    /// NormalizeRequiredText unchanged, under the given length limit.
    /// </summary>
    private static bool TryRequiredText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } candidate)
        {
            return false;
        }
        try
        {
            value = PosCustomerContactV1.NormalizeRequiredText(
                candidate, maximumLength, propertyName);
            return string.Equals(value, candidate, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// The key must exist even when its value is empty. JSON null is the only way to express
    /// absence: if the normalizer returns null for a string input, the property is rejected. A
    /// string accepted here must equal its normalized form exactly.
    /// </summary>
    private static bool TryOptionalText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out JsonElement property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } candidate)
        {
            return false;
        }
        try
        {
            value = PosCustomerContactV1.NormalizeOptionalText(
                candidate, maximumLength, propertyName);
            return value is not null
                && string.Equals(value, candidate, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Follows the same rules as TryOptionalText, but uses NormalizeEmail, which takes no length
    /// argument here.
    /// </summary>
    private static bool TryEmail(JsonElement payload, out string value)
    {
        value = null;
        if (!payload.TryGetProperty("email", out JsonElement property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } candidate)
        {
            return false;
        }
        try
        {
            value = PosCustomerContactV1.NormalizeEmail(candidate);
            return value is not null
                && string.Equals(value, candidate, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }
}

public sealed partial record HybridEdgePosOrderCampaignCommandV1
{
    /// <summary>
    /// Order campaign command, either "order.campaign-applied" or "order.campaign-reversed". The
    /// three engine version strings are only declared in this file.
    /// </summary>
    public const int CurrentContractVersion = 1;
    public const int CurrentPayloadSchemaVersion = 1;
    public const string HistoricalEngineVersion = "pos-order-campaign-kernel-v1";
    public const string HistoricalStatusEngineVersion = "pos-order-campaign-kernel-v2";
    public const string CurrentEngineVersion = "pos-order-campaign-kernel-v3";
    /// <summary>
    /// This is the exact key set for an apply payload. ReverseKeys adds the source operation
    /// identifier and the reason. Both lists are in ordinal order, matching the canonical output.
    /// </summary>
    private static readonly string[] ApplyKeys =
    [
        "campaignSyncId", "expectedOrderVersion", "orderSyncId"
    ];
    private static readonly string[] ReverseKeys =
    [
        "campaignSourceOperationId", "campaignSyncId", "expectedOrderVersion",
        "orderSyncId", "reason"
    ];

    /// <summary>
    /// The constructor assigns its values without validation. A command type other than the two
    /// supported ones only fails later, in CreateCanonicalPayload.
    /// </summary>
    public HybridEdgePosOrderCampaignCommandV1(
        string CommandType,
        string OrderStableSyncId,
        long ExpectedOrderVersion,
        string CampaignStableSyncId,
        string CampaignSourceOperationId,
        string Reason)
    {
        this.CommandType = CommandType;
        this.OrderStableSyncId = OrderStableSyncId;
        this.ExpectedOrderVersion = ExpectedOrderVersion;
        this.CampaignStableSyncId = CampaignStableSyncId;
        this.CampaignSourceOperationId = CampaignSourceOperationId;
        this.Reason = Reason;
    }

    public string CommandType { get; init; }
    public string OrderStableSyncId { get; init; }
    public long ExpectedOrderVersion { get; init; }
    public string CampaignStableSyncId { get; init; }
    public string CampaignSourceOperationId { get; init; }
    public string Reason { get; init; }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, an unknown command type returns false before any
    /// key is examined. Both the order and the campaign identifiers must be lower-case canonical
    /// GUID strings. The reverse-only fields are read afterwards.
    /// </summary>
    public static bool TryParse(
        string commandType,
        JsonElement payload,
        out HybridEdgePosOrderCampaignCommandV1 command)
    {
        command = null;
        try
        {
            bool apply = string.Equals(commandType, "order.campaign-applied", StringComparison.Ordinal);
            bool reverse = string.Equals(commandType, "order.campaign-reversed", StringComparison.Ordinal);
            if (!apply && !reverse
                || !HasExactKeys(payload, apply ? ApplyKeys : ReverseKeys)
                || !TryCanonicalGuid(payload, "orderSyncId", out string orderStableSyncId)
                || !TryPositiveVersion(payload, out long expectedOrderVersion)
                || !TryCanonicalGuid(payload, "campaignSyncId", out string campaignStableSyncId))
            {
                return false;
            }
            // For an apply command both stay null; the apply key set has no place for them.
            string campaignSourceOperationId = null;
            string reason = null;
            if (reverse
                && (!TryDurableIdentity(payload, "campaignSourceOperationId", out campaignSourceOperationId)
                    || !TryOptionalText(payload, "reason", 500, out reason)))
            {
                return false;
            }
            command = new HybridEdgePosOrderCampaignCommandV1(
                commandType,
                orderStableSyncId,
                expectedOrderVersion,
                campaignStableSyncId,
                campaignSourceOperationId,
                reason);
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException
            or FormatException or OverflowException)
        {
            command = null;
            return false;
        }
    }

    /// <summary>
    /// A null reason on a reverse command serializes as JSON null rather than being omitted. That
    /// keeps the reason key that TryParse requires to be present.
    /// </summary>
    public byte[] CreateCanonicalPayload()
    {
        byte[] canonical;
        if (string.Equals(CommandType, "order.campaign-applied", StringComparison.Ordinal))
        {
            canonical = JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    campaignSyncId = CampaignStableSyncId,
                    expectedOrderVersion = ExpectedOrderVersion,
                    orderSyncId = OrderStableSyncId
                });
        }
        else if (string.Equals(CommandType, "order.campaign-reversed", StringComparison.Ordinal))
        {
            canonical = JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    campaignSourceOperationId = CampaignSourceOperationId,
                    campaignSyncId = CampaignStableSyncId,
                    expectedOrderVersion = ExpectedOrderVersion,
                    orderSyncId = OrderStableSyncId,
                    reason = Reason
                });
        }
        else
        {
            // TryParse never produces a command type that reaches this branch; only direct
            // construction can.
            throw new InvalidOperationException("The campaign command type is unsupported.");
        }
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Guid.TryParseExact with "D" accepts hex digits in either case, but ToString("D") writes
    /// lower case. The ordinal comparison therefore rejects an upper-case identifier that parses
    /// correctly. The empty GUID is rejected explicitly.
    /// </summary>
    private static bool TryCanonicalGuid(
        JsonElement payload, string propertyName, out string value)
    {
        value = null;
        string candidate;
        if (!payload.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || (candidate = property.GetString()) is null
            || !Guid.TryParseExact(candidate, "D", out Guid parsed)
            || parsed == Guid.Empty
            || !string.Equals(candidate, parsed.ToString("D"), StringComparison.Ordinal))
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// An object holding exactly these keys, each once.
    /// </summary>
    private static bool HasExactKeys(JsonElement payload, string[] keys)
    {
        // The length check together with Distinct rejects repeated names. For example, an apply
        // payload holding orderSyncId twice and campaignSyncId once has three names but only two
        // distinct ones, so it fails.
        if (payload.ValueKind != JsonValueKind.Object) return false;
        var names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == keys.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => keys.Contains(name, StringComparer.Ordinal));
    }

    /// <summary>
    /// This uses the same 1 to long.MaxValue minus one range as the customer revision check.
    /// </summary>
    private static bool TryPositiveVersion(JsonElement payload, out long version)
    {
        version = 0;
        return payload.TryGetProperty("expectedOrderVersion", out JsonElement property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetInt64(out version)
            && version > 0
            && version < long.MaxValue;
    }

    /// <summary>
    /// Accepts 1 to 256 characters drawn only from ASCII letters, digits and the five listed
    /// punctuation marks. JSON null is not accepted.
    /// </summary>
    private static bool TryDurableIdentity(
        JsonElement payload, string propertyName, out string value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } candidate
            || candidate.Length == 0
            || candidate.Length > 256
            || candidate != candidate.Trim()
            || !candidate.All(character =>
                char.IsAsciiLetterOrDigit(character)
                || character is '-' or '.' or ':' or '_' or '~'))
        {
            return false;
        }
        value = candidate;
        return true;
    }

    /// <summary>
    /// Unlike the customer helper of the same name, this one calls no normalizer. It checks the
    /// string directly: JSON null is allowed; an empty string, a string over the limit, surrounding
    /// whitespace and any control character are rejected.
    /// </summary>
    private static bool TryOptionalText(
        JsonElement payload, string propertyName, int maximumLength, out string value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out JsonElement property))
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String
            || property.GetString() is not { } candidate
            || candidate.Length == 0
            || candidate.Length > maximumLength
            || candidate != candidate.Trim()
            || candidate.Any(char.IsControl))
        {
            return false;
        }
        value = candidate;
        return true;
    }
}
