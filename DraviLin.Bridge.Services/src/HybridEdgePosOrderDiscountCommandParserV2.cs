/*
 * Validates discount commands that apply or reverse a discount on an order, turns them into draft
 * records, and writes drafts back as canonical JSON. TryParse checks an intake request's envelope
 * and the shared payload fields, then hands the payload to TryParseApply or TryParseReverse.
 * TryParseExact reads a typed command's canonical payload through TryParsePayload, which reuses
 * those two parsers but also admits priorClaims and an optional currentDiscountOrder.
 * CreateCanonicalPayload writes the same property sets back out. Buffers holding payload JSON are
 * zeroed in finally blocks, and JSON or format errors of the caught exception types become a false
 * result.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Holds a parsed discount command. For a reversal, DiscountType is null, Amount is 0 and
/// PercentValue is null, and only DiscountSourceOperationId is set. For an apply, the reverse is
/// true.
/// </summary>
internal sealed record HybridEdgePosOrderDiscountCommandDraftV2(string CommandType, string OrderStableSyncId,
    long ExpectedOrderVersion, string DiscountType, decimal Amount, decimal? PercentValue,
    string? DiscountSourceOperationId, string? Reason)
{
    /// <summary>
    /// Set only by TryParseExact, from the payload's optional currentDiscountOrder. When it is
    /// present, CreateCanonicalPayload demands an empty prior-claims list.
    /// </summary>
    internal PosDiscountLedgerOrderV1? CurrentOrder { get; init; }
}

internal static class HybridEdgePosOrderDiscountCommandParserV2
{
    /// <summary>
    /// The exact property set an apply payload must have, with nothing extra and nothing missing.
    /// ExactProperties extends it for typed commands.
    /// </summary>
    private static readonly string[] ApplyProperties = ["amount", "discountType", "expectedOrderVersion",
        "orderSyncId", "percentValue", "reason"];
    private static readonly string[] ReverseProperties = ["discountSourceOperationId",
        "expectedOrderVersion", "orderSyncId", "reason"];
    /// <summary>
    /// The largest fixed discount amount accepted. Amounts must also have at most two decimal
    /// places.
    /// </summary>
    private const decimal MaximumMoney = 9_999_999.99m;

    internal static bool TryParse(HybridEdgeOperationIntakeRequestV2 request,
        out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        // A null request throws here, outside the try, rather than returning false.
        ArgumentNullException.ThrowIfNull(request);
        command = null;
        try
        {
            // The checks run in order and stop at the first failure. BaseVersion must be a
            // canonical positive integer string, and the payload's numeric expectedOrderVersion
            // must equal it. EntityId must be the same lowercase GUID as the payload's
            // orderSyncId. For example, BaseVersion "5" with expectedOrderVersion 5 passes, but
            // "05" fails.
            if (!HasSupportedEnvelope(request) || !TryCanonicalGuid(request.OperationId, out _)
                || !TryPositiveCanonicalInt64(request.BaseVersion, out var expectedVersion)
                || !TryRequiredCanonicalGuid(request.Payload, "orderSyncId", out var orderId)
                || !string.Equals(request.EntityId, orderId, StringComparison.Ordinal)
                || !request.Payload.TryGetProperty("expectedOrderVersion", out var versionProperty)
                || !versionProperty.TryGetInt64(out var payloadVersion) || payloadVersion != expectedVersion
                || !TryCanonicalReason(request.Payload, out var reason))
            {
                return false;
            }

            // HasSupportedEnvelope has already limited OperationType to the two discount types, so
            // anything that is not an apply is a reversal.
            return string.Equals(request.OperationType, "order.discount-applied", StringComparison.Ordinal)
                ? TryParseApply(request, orderId, payloadVersion, reason, out command)
                : TryParseReverse(request, orderId, payloadVersion, reason, out command);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or InvalidOperationException or JsonException or OverflowException)
        {
            command = null;
            return false;
        }
    }

    internal static byte[] CreateCanonicalPayload(HybridEdgePosOrderDiscountCommandDraftV2 command)
        => CreateCanonicalPayloadCore(command, priorClaims: null);
    /// <summary>
    /// Writes the priorClaims property. A default (uninitialised) array is rejected, but an empty
    /// one is accepted.
    /// </summary>
    internal static byte[] CreateCanonicalPayload(
        HybridEdgePosOrderDiscountCommandDraftV2 command,
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> priorClaims)
    {
        if (priorClaims.IsDefault)
            throw new ArgumentException("The order-discount prior claims are required.", nameof(priorClaims));
        return CreateCanonicalPayloadCore(command, priorClaims);
    }

    internal static bool TryParseExact(HybridEdgeTypedPosCommandV2 command,
        out HybridEdgePosOrderDiscountCommandDraftV2? draft,
        out ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> priorClaims)
    {
        ArgumentNullException.ThrowIfNull(command);
        draft = null;
        priorClaims = default;
        byte[] payload = System.Array.Empty<byte>();
        byte[] claimsBytes = System.Array.Empty<byte>();
        try
        {
            long expectedVersion;
            // Only contract version 2 commands are accepted, and they must have no branch and must
            // carry an expected aggregate version. That version then takes the role BaseVersion
            // plays in TryParse.
            if (command.CommandContractVersion != 2 || command.BranchId is not null
                || command.ExpectedAggregateVersion is not { } aggregateVersion)
                return false;
            expectedVersion = aggregateVersion;

            payload = command.GetCanonicalPayloadJsonUtf8();
            // The document is disposed when the try block exits, which is before the finally
            // clears the bytes it was parsed from.
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            var hasPriorClaims = command.CommandContractVersion == 2;
            // The payload must agree with the command's AggregateId and expected version, and must
            // pass the same apply or reverse rules with priorClaims allowed.
            if (!TryParsePayload(command.CommandType, command.AggregateId, expectedVersion,
                root, hasPriorClaims, out draft) || draft is null)
                return false;
            if (!hasPriorClaims)
            {
                priorClaims = ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2>.Empty;
                return true;
            }
            // A version 2 payload must carry priorClaims. The raw JSON of that property is
            // re-encoded and checked against the same order id and version.
            if (!root.TryGetProperty("priorClaims", out var claimsProperty))
                return false;
            claimsBytes = Encoding.UTF8.GetBytes(claimsProperty.GetRawText());
            priorClaims = HybridEdgePosOrderDiscountPriorClaimsContractV2
                .ParseCanonicalJson(claimsBytes, command.AggregateId, expectedVersion);
            // CurrentOrder is attached only after the claims parse succeeds, so a draft returned
            // with false never carries it.
            draft = draft with
            {
                CurrentOrder = HybridEdgeCurrentDiscountOrderV1.ReadOptional(root)
            };
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException
            or InvalidDataException or InvalidOperationException or JsonException or OverflowException)
        {
            draft = null;
            priorClaims = default;
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(claimsBytes);
        }
    }

    /// <summary>
    /// A null priorClaims, from the one-argument overload, omits the priorClaims property
    /// altogether. A non-null value writes the serialized claims for the command's order and
    /// version.
    /// </summary>
    private static byte[] CreateCanonicalPayloadCore(
        HybridEdgePosOrderDiscountCommandDraftV2 command,
        ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2>? priorClaims)
    {
        ArgumentNullException.ThrowIfNull(command);
        byte[] claimBytes = System.Array.Empty<byte>();
        byte[]? serialized = null;
        try
        {
            if (priorClaims is { } suppliedClaims)
            {
                claimBytes = HybridEdgePosOrderDiscountPriorClaimsContractV2
                    .SerializeCanonicalJson(suppliedClaims, command.OrderStableSyncId, command.ExpectedOrderVersion);
            }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                if (command.CurrentOrder is { } currentOrder)
                {
                    // A current order is allowed only alongside a supplied, empty claims list.
                    // Through the one-argument overload (null claims), any draft with CurrentOrder
                    // throws InvalidDataException.
                    if (priorClaims is not { IsEmpty: true })
                        throw new InvalidDataException("Current discount authority requires empty prior claims.");
                    writer.WritePropertyName("currentDiscountOrder");
                    writer.WriteRawValue(HybridEdgeCurrentDiscountOrderV1.Serialize(currentOrder), skipInputValidation: false);
                }
                // The properties written mirror ApplyProperties or ReverseProperties, plus
                // priorClaims and currentDiscountOrder when given. This keeps the output within
                // the exact shape that TryParseApply and TryParseReverse check.
                if (string.Equals(command.CommandType, "order.discount-applied", StringComparison.Ordinal))
                {
                    writer.WriteNumber("amount", command.Amount);
                    writer.WriteString("discountType", command.DiscountType);
                }
                else
                {
                    writer.WriteString("discountSourceOperationId", command.DiscountSourceOperationId);
                }
                writer.WriteNumber("expectedOrderVersion", command.ExpectedOrderVersion);
                writer.WriteString("orderSyncId", command.OrderStableSyncId);
                if (string.Equals(command.CommandType, "order.discount-applied", StringComparison.Ordinal))
                {
                    // The percentValue and reason properties are always present, written as JSON
                    // null when absent. The parsers require the property to exist even when it is
                    // null.
                    if (command.PercentValue is { } percentValue) { writer.WriteNumber("percentValue", percentValue); }
                    else { writer.WriteNull("percentValue"); }
                }
                if (priorClaims is ImmutableArray<HybridEdgePosOrderDiscountPriorClaimV2> claims)
                {
                    writer.WritePropertyName("priorClaims");
                    writer.WriteRawValue(claimBytes, skipInputValidation: false);
                }
                if (command.Reason is { } reason) { writer.WriteString("reason", reason); }
                else { writer.WriteNull("reason"); }
                writer.WriteEndObject();
            }
            // The raw writer output is canonicalized before it is returned. The intermediate copy
            // and the claim bytes are zeroed in the finally.
            serialized = stream.ToArray();
            return CanonicalJsonV1.CanonicalizeToUtf8(serialized);
        }
        finally
        {
            if (serialized is not null)
                CryptographicOperations.ZeroMemory(serialized);
            CryptographicOperations.ZeroMemory(claimBytes);
        }
    }

    private static bool TryParsePayload(
        string commandType,
        string orderId,
        long expectedVersion,
        JsonElement payload,
        bool hasPriorClaims,
        out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        command = null;
        if (!TryRequiredCanonicalGuid(payload, "orderSyncId", out var payloadOrderId)
            || !string.Equals(payloadOrderId, orderId, StringComparison.Ordinal)
            || !payload.TryGetProperty("expectedOrderVersion", out var versionElement)
            || !versionElement.TryGetInt64(out var payloadVersion)
            || payloadVersion != expectedVersion
            || !TryCanonicalReason(payload, out var reason))
        {
            return false;
        }
        // TryParseApply and TryParseReverse read only OperationType and Payload from this request.
        // The other envelope values are fixed and are not validated on this path.
        var request = new HybridEdgeOperationIntakeRequestV2(
            "11111111-1111-4111-8111-111111111111",
            null,
            "22222222-2222-4222-8222-222222222222",
            "33333333-3333-4333-8333-333333333333",
            "order",
            orderId,
            commandType,
            expectedVersion.ToString(CultureInfo.InvariantCulture),
            payload,
            "exact-discount-payload",
            1,
            DateTimeOffset.UnixEpoch);
        // A command type other than the two discount types returns false through the && chain.
        return string.Equals(commandType, "order.discount-applied", StringComparison.Ordinal)
            ? TryParseApply(request, orderId, expectedVersion, reason, hasPriorClaims, out command)
            : string.Equals(commandType, "order.discount-reversed", StringComparison.Ordinal)
                && TryParseReverse(request, orderId, expectedVersion, reason, hasPriorClaims, out command);
    }

    private static bool TryParseApply(HybridEdgeOperationIntakeRequestV2 request, string orderId,
        long expectedVersion, string? reason, out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        return TryParseApply(request, orderId, expectedVersion, reason, false, out command);
    }

    private static bool TryParseApply(HybridEdgeOperationIntakeRequestV2 request, string orderId,
        long expectedVersion, string? reason, bool hasPriorClaims,
        out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        command = null;
        var payload = request.Payload;
        // With prior claims, the allowed set grows to include priorClaims and, when present,
        // currentDiscountOrder. Otherwise the base set must match exactly.
        if (!HasExactShape(payload, hasPriorClaims ? ExactProperties(ApplyProperties, payload) : ApplyProperties)
            || !TryRequiredString(payload, "discountType", out var discountType)
            || !payload.TryGetProperty("amount", out var amountProperty)
            || !amountProperty.TryGetDecimal(out var amount)
            || !payload.TryGetProperty("percentValue", out var percentProperty))
        {
            return false;
        }

        decimal? percentValue = null;
        if (percentProperty.ValueKind != JsonValueKind.Null)
        {
            // percentValue must be present, but it may be JSON null. Any other non-number kind
            // throws inside TryGetDecimal and is caught by the callers.
            if (!percentProperty.TryGetDecimal(out var parsedPercent)) { return false; }
            percentValue = parsedPercent;
        }
        var amountType = string.Equals(discountType, "Amount", StringComparison.Ordinal);
        var percentType = string.Equals(discountType, "Percent", StringComparison.Ordinal);
        // An "Amount" discount needs 0 < amount ≤ 9,999,999.99, at most two decimals and a null
        // percent. For example, 12.50 passes, while 12.505 fails on scale. A "Percent" discount
        // needs amount equal to 0 (0.00 also qualifies), and a percent in (0, 100] with at most
        // four decimals. Any other discountType fails.
        if ((amountType && (amount <= 0m || amount > MaximumMoney || MoneyScale(amount) > 2 || percentValue is not null))
            || (percentType && (amount != 0m || percentValue is null || percentValue <= 0m
                || percentValue > 100m || MoneyScale(percentValue.Value) > 4))
            || (!amountType && !percentType))
        {
            return false;
        }

        command = new HybridEdgePosOrderDiscountCommandDraftV2(request.OperationType, orderId,
            expectedVersion, discountType, amount, percentValue, null, reason);
        return true;
    }

    private static bool TryParseReverse(HybridEdgeOperationIntakeRequestV2 request, string orderId,
        long expectedVersion, string? reason, out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        return TryParseReverse(request, orderId, expectedVersion, reason, false, out command);
    }

    private static bool TryParseReverse(HybridEdgeOperationIntakeRequestV2 request, string orderId,
        long expectedVersion, string? reason, bool hasPriorClaims,
        out HybridEdgePosOrderDiscountCommandDraftV2? command)
    {
        command = null;
        // A reversal names the earlier apply operation by a canonical lowercase GUID. It carries
        // no amount fields.
        if (!HasExactShape(request.Payload, hasPriorClaims ? ExactProperties(ReverseProperties, request.Payload) : ReverseProperties)
            || !TryRequiredCanonicalGuid(request.Payload, "discountSourceOperationId", out var sourceOperationId))
        {
            return false;
        }
        command = new HybridEdgePosOrderDiscountCommandDraftV2(request.OperationType, orderId,
            expectedVersion, null!, 0m, null, sourceOperationId, reason);
        return true;
    }

    /// <summary>
    /// Collection expressions build a new array on each call, so the static property arrays are
    /// never modified.
    /// </summary>
    private static string[] ExactProperties(string[] properties, JsonElement payload)
        => payload.TryGetProperty("currentDiscountOrder", out _)
            ? [.. properties, "priorClaims", "currentDiscountOrder"]
            : [.. properties, "priorClaims"];

    /// <summary>
    /// The envelope must be an order entity at schema version 1 with no branch. CreatedAtUtc must
    /// be a non-default UTC value, and the idempotency key must be canonical.
    /// </summary>
    private static bool HasSupportedEnvelope(HybridEdgeOperationIntakeRequestV2 request)
        => request.EntityType.Equals("order", StringComparison.Ordinal)
            && request.OperationType is "order.discount-applied" or "order.discount-reversed"
            && request.SchemaVersion == 1 && request.BranchId is null && request.CreatedAtUtc is { } createdAt
            && createdAt != default && createdAt.Offset == TimeSpan.Zero
            && IsCanonicalIdempotencyKey(request.IdempotencyKey);

    private static bool TryCanonicalReason(JsonElement root, out string? reason)
    {
        reason = null;
        if (!root.TryGetProperty("reason", out var reasonElement)) { return false; }
        if (reasonElement.ValueKind == JsonValueKind.Null) { return true; }
        if (reasonElement.ValueKind != JsonValueKind.String) { return false; }
        var value = reasonElement.GetString();
        // A non-null reason must be 1 to 500 UTF-16 units with no leading or trailing whitespace.
        // It must already be in Unicode form C and contain no control characters. An empty string
        // is rejected, while JSON null is accepted as no reason.
        if (value is null || value.Length <= 0 || value.Length > 500
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || !value.IsNormalized(NormalizationForm.FormC) || value.Any(char.IsControl))
        {
            return false;
        }
        reason = value;
        return true;
    }

    private static bool HasExactShape(JsonElement element, IReadOnlyCollection<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object) { return false; }
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        // The equal count, the distinct names and membership in the expected set together require
        // exactly the expected names. For example, {"a":1,"a":2} against ["a","b"] passes the
        // count check but fails the distinct check.
        return names.Length == expected.Count
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => expected.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryRequiredCanonicalGuid(JsonElement parent, string propertyName,
        out string value)
    {
        value = string.Empty;
        return TryRequiredString(parent, propertyName, out var candidate)
            && TryCanonicalGuid(candidate, out value);
    }

    private static bool TryRequiredString(JsonElement parent, string propertyName, out string value)
    {
        value = string.Empty;
        return parent.TryGetProperty(propertyName, out var property)
            && property.ValueKind == JsonValueKind.String && property.GetString() is { } text
            && (value = text) is not null;
    }

    private static bool TryCanonicalGuid(string? candidate, out string value)
    {
        value = string.Empty;
        // Format "D" requires the 36-character hyphenated form, and the all-zero GUID is refused.
        // Because ToString("D") gives lowercase, the round-trip comparison rejects uppercase hex.
        if (!Guid.TryParseExact(candidate, "D", out var parsed) || parsed == Guid.Empty)
        {
            return false;
        }
        value = parsed.ToString("D");
        return string.Equals(candidate, value, StringComparison.Ordinal);
    }

    /// <summary>
    /// NumberStyles.None forbids signs and whitespace. The round-trip comparison rejects leading
    /// zeros: "007" parses to 7 but does not equal "7".
    /// </summary>
    private static bool TryPositiveCanonicalInt64(string? value, out long parsed)
        => long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
            && parsed > 0 && parsed != long.MaxValue
            && string.Equals(value, parsed.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal);

    private static bool IsCanonicalIdempotencyKey(string? value)
    {
        // Keys are 1 to 128 characters drawn only from ASCII letters, digits and the characters -
        // _ . : ~.
        if (value is null || value.Length is <= 0 or > 128
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
        {
            return false;
        }
        foreach (var character in value)
        {
            if (character is not (>= 'A' and <= 'Z') and not (>= 'a' and <= 'z')
                and not (>= '0' and <= '9') and not '-' and not '_' and not '.' and not ':' and not '~')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Bits 16 to 23 of the fourth int from decimal.GetBits hold the scale, meaning the number of
    /// decimal places. For example, 12.50m gives 2 and 0.0001m gives 4.
    /// </summary>
    private static int MoneyScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7F;
}
