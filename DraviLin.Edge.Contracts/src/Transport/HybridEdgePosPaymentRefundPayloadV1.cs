/*
 * Turns a POS payment refund request into a canonical UTF-8 JSON payload and back, checking the
 * amounts, identifiers, hashes and optional parts the same way in both directions.
 * CreateCanonicalPayload runs Validate, writes the fields with Utf8JsonWriter and passes the bytes
 * through CanonicalJsonV1. Parse does the reverse. It first rejects any input that differs from
 * its own canonical form, then requires one of two exact property sets: the legacy set or the set
 * that adds customerFinancialMutation. It reads the fields and runs the same Validate.
 * Intermediate byte buffers are zeroed in both directions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosPaymentRefundPayloadV1(
    bool AffectsCashDrawer,
    decimal AlreadyReturnedAmount,
    string AuthorizationProofSha256,
    HybridEdgePosPaymentRefundCashClaimV1? CashClaim,
    decimal CapturedAmount,
    decimal ChangeAmount,
    string CurrencyCode,
    long ExpectedOrderVersion,
    long ExpectedPaymentRevision,
    string OrderStableSyncId,
    string OriginalPaymentReceiptId,
    string OriginalPaymentResultSha256,
    string PaymentSourceOperationId,
    string PaymentTypeStableSyncId,
    string Reason,
    decimal RemainingReturnCapacity,
    decimal RequestedAmount,
    HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation = null,
    bool PreserveOpenOrder = false)
{
    /// <summary>
    /// Size bound that Parse enforces on incoming bytes; empty input is rejected as well.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 8192;

    /// <summary>
    /// Ordinal-sorted property names of the legacy form, without customerFinancialMutation;
    /// RequireExactProperties compares against it in order, so reordered, missing or duplicated
    /// names fail.
    /// </summary>
    private static readonly string[] LegacyRootProperties =
    [
        "affectsCashDrawer", "alreadyReturnedAmount", "authorizationProofSha256", "capturedAmount",
        "cashClaim", "changeAmount", "currencyCode", "expectedOrderVersion",
        "expectedPaymentRevision", "orderStableSyncId", "originalPaymentReceiptId",
        "originalPaymentResultSha256", "paymentSourceOperationId", "paymentTypeStableSyncId", "reason",
        "remainingReturnCapacity", "requestedAmount"
    ];

    /// <summary>
    /// Ordinal-sorted property names of the long form, the legacy set plus
    /// customerFinancialMutation; a match makes Parse read the customer mutation.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "affectsCashDrawer", "alreadyReturnedAmount", "authorizationProofSha256", "capturedAmount",
        "cashClaim", "changeAmount", "currencyCode", "customerFinancialMutation", "expectedOrderVersion",
        "expectedPaymentRevision", "orderStableSyncId", "originalPaymentReceiptId",
        "originalPaymentResultSha256", "paymentSourceOperationId", "paymentTypeStableSyncId", "reason",
        "remainingReturnCapacity", "requestedAmount"
    ];

    public byte[] CreateCanonicalPayload()
    {
        // Validation runs before writing, so the written Reason is the normalized one and invalid
        // records never produce bytes.
        var value = Validate(this);
        using var stream = new MemoryStream();
        // Holds the raw writer output so the finally block can zero it once the canonical copy has
        // been made.
        byte[]? window = null;
        try
        {
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteBoolean("affectsCashDrawer", value.AffectsCashDrawer);
                writer.WriteNumber("alreadyReturnedAmount", value.AlreadyReturnedAmount);
                writer.WriteString("authorizationProofSha256", value.AuthorizationProofSha256);
                writer.WriteNumber("capturedAmount", value.CapturedAmount);
                // The cash claim is always written, as JSON null when absent, which is what
                // ReadCashClaim expects.
                WriteCashClaim(writer, value.CashClaim);
                writer.WriteNumber("changeAmount", value.ChangeAmount);
                writer.WriteString("currencyCode", value.CurrencyCode);
                // Omitting the mutation when null yields the legacy property set, so both forms
                // stay parseable.
                if (value.CustomerFinancialMutation is not null)
                {
                    writer.WritePropertyName("customerFinancialMutation");
                    value.CustomerFinancialMutation.WriteCanonicalValue(writer);
                }
                writer.WriteNumber("expectedOrderVersion", value.ExpectedOrderVersion);
                writer.WriteNumber("expectedPaymentRevision", value.ExpectedPaymentRevision);
                writer.WriteString("orderStableSyncId", value.OrderStableSyncId);
                writer.WriteString("originalPaymentReceiptId", value.OriginalPaymentReceiptId);
                writer.WriteString("originalPaymentResultSha256", value.OriginalPaymentResultSha256);
                writer.WriteString("paymentSourceOperationId", value.PaymentSourceOperationId);
                writer.WriteString("paymentTypeStableSyncId", value.PaymentTypeStableSyncId);
                // Written only when true, matching Parse's rule that preserveOpenOrder is either
                // true or omitted.
                if (value.PreserveOpenOrder)
                    writer.WriteBoolean("preserveOpenOrder", true);
                writer.WriteString("reason", value.Reason);
                writer.WriteNumber("remainingReturnCapacity", value.RemainingReturnCapacity);
                writer.WriteNumber("requestedAmount", value.RequestedAmount);
                writer.WriteEndObject();
            }
            window = stream.ToArray();
            return CanonicalJsonV1.CanonicalizeToUtf8(window);
        }
        finally
        {
            if (window is not null) CryptographicOperations.ZeroMemory(window);
        }
    }

    public static HybridEdgePosPaymentRefundPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Length is checked before any parsing, so oversize input never reaches the canonicalizer.
        if (canonicalPayloadJsonUtf8.IsEmpty || canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
            throw new InvalidDataException("The payment-refund payload is outside its durable bound.");
        byte[]? window = null;
        try
        {
            window = CanonicalJsonV1.CanonicalizeToUtf8(canonicalPayloadJsonUtf8);
            // Requires the input to already be canonical; FixedTimeEquals returns false on any
            // byte or length difference, so key order, whitespace or number spelling that
            // canonicalization would change is rejected.
            if (!CryptographicOperations.FixedTimeEquals(canonicalPayloadJsonUtf8, window))
                throw new InvalidDataException("The payment-refund payload must be canonical JSON.");
            using var document = JsonDocument.Parse(window);
            var root = document.RootElement;
            // True selects the long form, so the customer mutation is read only when that property
            // is present.
            var longForm = RequireExactProperties(root);
            return Validate(new HybridEdgePosPaymentRefundPayloadV1(
                ReadBoolean(root, "affectsCashDrawer"),
                ReadDecimal(root, "alreadyReturnedAmount"),
                ReadString(root, "authorizationProofSha256"),
                ReadCashClaim(root.GetProperty("cashClaim")),
                ReadDecimal(root, "capturedAmount"),
                ReadDecimal(root, "changeAmount"),
                ReadString(root, "currencyCode"),
                ReadInt64(root, "expectedOrderVersion"),
                ReadInt64(root, "expectedPaymentRevision"),
                ReadString(root, "orderStableSyncId"),
                ReadString(root, "originalPaymentReceiptId"),
                ReadString(root, "originalPaymentResultSha256"),
                ReadString(root, "paymentSourceOperationId"),
                ReadString(root, "paymentTypeStableSyncId"),
                ReadString(root, "reason"),
                ReadDecimal(root, "remainingReturnCapacity"),
                ReadDecimal(root, "requestedAmount"),
                longForm
                    ? ReadCustomerFinancialMutation(root.GetProperty("customerFinancialMutation"))
                    : null,
                root.TryGetProperty("preserveOpenOrder", out var preserveProperty)
                    && ReadBoolean(root, "preserveOpenOrder")));
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or OverflowException or ArgumentException)
        {
            // Reader and conversion failures are wrapped here; InvalidDataException thrown by the
            // checks themselves propagates unwrapped.
            throw new InvalidDataException("The payment-refund payload is invalid.", exception);
        }
        finally
        {
            if (window is not null) CryptographicOperations.ZeroMemory(window);
        }
    }

    /// <summary>
    /// Shared by both directions and returns a copy with the normalized reason. Example: captured
    /// 100.00 and already returned 40.00 require a remaining capacity of exactly 60.00, and
    /// requested must be at most 60.00. Versions must lie in 1..long.MaxValue-1, the payment
    /// revision in 1..uint.MaxValue, and only TRY is accepted. A cash claim needs AffectsCashDrawer
    /// and an expected closing amount at least the requested amount.
    /// </summary>
    private static HybridEdgePosPaymentRefundPayloadV1 Validate(HybridEdgePosPaymentRefundPayloadV1 value)
    {
        var cashClaim = ValidateCashClaim(value.CashClaim);
        var customer = ValidateCustomerFinancialMutation(
            value.CustomerFinancialMutation,
            value.RequestedAmount);
        if (!IsCanonicalGuid(value.OrderStableSyncId)
            || !HybridEdgeOperationalReceiptIdV1.IsSupported(value.OriginalPaymentReceiptId)
            || !IsCanonicalGuid(value.PaymentSourceOperationId)
            || !IsCanonicalGuid(value.PaymentTypeStableSyncId)
            || value.ExpectedOrderVersion <= 0
            || value.ExpectedOrderVersion == long.MaxValue
            || value.ExpectedPaymentRevision <= 0
            || value.ExpectedPaymentRevision > uint.MaxValue
            || !IsSha256(value.AuthorizationProofSha256)
            || !IsSha256(value.OriginalPaymentResultSha256)
            || value.CurrencyCode != "TRY"
            || !IsMoney(value.CapturedAmount, allowZero: false)
            || !IsMoney(value.AlreadyReturnedAmount, allowZero: true)
            || !IsMoney(value.RemainingReturnCapacity, allowZero: false)
            || !IsMoney(value.RequestedAmount, allowZero: false)
            || !IsMoney(value.ChangeAmount, allowZero: true)
            || value.AlreadyReturnedAmount > value.CapturedAmount
            || value.RemainingReturnCapacity != RoundMoney(value.CapturedAmount - value.AlreadyReturnedAmount)
            || value.RequestedAmount > value.RemainingReturnCapacity
            || (!value.AffectsCashDrawer && cashClaim is not null)
            || (cashClaim is not null && cashClaim.ExpectedClosingAmount < value.RequestedAmount)
            || !TryNormalizeReason(value.Reason, out var reason))
        {
            throw new InvalidDataException("The payment-refund payload evidence is invalid.");
        }
        return value with { CashClaim = cashClaim, Reason = reason, CustomerFinancialMutation = customer };
    }

    /// <summary>
    /// A customer mutation must be a credit of type PaymentReversal whose amount equals the
    /// requested amount exactly, after its own Validate passes.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1? ValidateCustomerFinancialMutation(
        HybridEdgeCustomerFinancialMutationV1? value,
        decimal requestedAmount)
    {
        if (value is null) return null;
        value.Validate();
        if (value.AdjustmentKind != "credit"
            || value.TransactionType != "PaymentReversal"
            || value.Amount != requestedAmount)
        {
            throw new InvalidDataException("The payment-refund customer mutation is invalid.");
        }
        return value;
    }

    /// <summary>
    /// The claim's sync ids must be canonical GUIDs, its version and epoch must lie in
    /// 1..long.MaxValue-1, and its closing amount must be non-negative money.
    /// </summary>
    private static HybridEdgePosPaymentRefundCashClaimV1? ValidateCashClaim(
        HybridEdgePosPaymentRefundCashClaimV1? value)
    {
        if (value is null) return null;
        if (!IsCanonicalGuid(value.CashShiftSyncId)
            || !IsCanonicalGuid(value.RegisterSyncId)
            || value.CashShiftVersion <= 0
            || value.CashShiftVersion == long.MaxValue
            || value.RegisterEpoch <= 0
            || value.RegisterEpoch == long.MaxValue
            || !IsMoney(value.ExpectedClosingAmount, allowZero: true))
        {
            throw new InvalidDataException("The payment-refund cash claim is invalid.");
        }
        return value;
    }

    /// <summary>
    /// Properties are written in the same ordinal order that ReadCashClaim requires.
    /// </summary>
    private static void WriteCashClaim(
        Utf8JsonWriter writer,
        HybridEdgePosPaymentRefundCashClaimV1? claim)
    {
        writer.WritePropertyName("cashClaim");
        if (claim is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteString("cashShiftSyncId", claim.CashShiftSyncId);
        writer.WriteNumber("cashShiftVersion", claim.CashShiftVersion);
        writer.WriteNumber("expectedClosingAmount", claim.ExpectedClosingAmount);
        writer.WriteNumber("registerEpoch", claim.RegisterEpoch);
        writer.WriteString("registerSyncId", claim.RegisterSyncId);
        writer.WriteEndObject();
    }

    private static HybridEdgePosPaymentRefundCashClaimV1 ReadCashClaim(JsonElement value)
    {
        // JSON null maps to no cash claim; Validate then accepts it whatever AffectsCashDrawer is.
        if (value.ValueKind == JsonValueKind.Null) return null!;
        if (value.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The payment-refund cash claim must be an object or null.");
        var properties = value.EnumerateObject().Select(property => property.Name).ToArray();
        string[] expected =
        [
            "cashShiftSyncId", "cashShiftVersion", "expectedClosingAmount",
            "registerEpoch", "registerSyncId"
        ];
        // The nested object must list exactly these five names in this order, so extra, missing or
        // reordered properties are rejected.
        if (!properties.AsSpan().SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException("The payment-refund cash claim properties are not exact.");
        return new HybridEdgePosPaymentRefundCashClaimV1(
            ReadString(value, "cashShiftSyncId"),
            ReadInt64(value, "cashShiftVersion"),
            ReadDecimal(value, "expectedClosingAmount"),
            ReadInt64(value, "registerEpoch"),
            ReadString(value, "registerSyncId"));
    }

    private static HybridEdgeCustomerFinancialMutationV1? ReadCustomerFinancialMutation(
        JsonElement value)
    {
        // Accepts only an object that the mutation type's own TryParse turns into a non-null
        // value.
        if (value.ValueKind != JsonValueKind.Object
            || !HybridEdgeCustomerFinancialMutationV1.TryParse(value, out var mutation)
            || mutation is null)
        {
            throw new InvalidDataException("The payment-refund customer mutation is invalid.");
        }

        return mutation;
    }

    /// <summary>
    /// Returns false for the legacy set and true for the long set; any other set throws.
    /// </summary>
    private static bool RequireExactProperties(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("The payment-refund payload must be an object.");
        var properties = root.EnumerateObject().Select(property => property.Name).ToArray();
        if (root.TryGetProperty("preserveOpenOrder", out var preserveValue))
        {
            // Any value other than JSON true, including false, is rejected here, so a payload has
            // one spelling for "not preserved".
            if (preserveValue.ValueKind != JsonValueKind.True)
                throw new InvalidDataException("The open-order refund opt-in must be true or omitted.");
            // The opt-in is removed before comparing, so it may appear in either form.
            properties = properties.Where(name => name != "preserveOpenOrder").ToArray();
        }
        if (properties.AsSpan().SequenceEqual(LegacyRootProperties, StringComparer.Ordinal))
            return false;
        if (properties.AsSpan().SequenceEqual(RootProperties, StringComparer.Ordinal))
            return true;
        throw new InvalidDataException("The payment-refund payload properties are not exact.");
    }

    /// <summary>
    /// A JSON null yields null from GetString and is rejected here; non-string kinds throw
    /// InvalidOperationException, which Parse wraps.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
        => root.GetProperty(name).GetString() ?? throw new InvalidDataException($"{name} is required.");

    /// <summary>
    /// Non-numbers and values outside decimal's range throw, and Parse wraps those exceptions.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name)
        => root.GetProperty(name).GetDecimal();

    private static long ReadInt64(JsonElement root, string name)
        => root.GetProperty(name).GetInt64();

    /// <summary>
    /// Only literal true or false is accepted; strings such as "true" throw.
    /// </summary>
    private static bool ReadBoolean(JsonElement root, string name)
        => root.GetProperty(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException($"{name} must be boolean.")
        };

    /// <summary>
    /// Requires the lowercase hyphenated "D" form that round-trips exactly and rejects the all-zero
    /// GUID, so uppercase or braced spellings fail.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => Guid.TryParseExact(value, "D", out var parsed)
            && parsed != Guid.Empty && value == parsed.ToString("D");

    /// <summary>
    /// Exactly 64 lowercase hex digits; uppercase hex is rejected.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// At most 9,999,999.99 and at most two decimal places. For example, 12.345 rounds to 12.35,
    /// differs, and fails; zero passes only when allowZero is set.
    /// </summary>
    private static bool IsMoney(decimal value, bool allowZero)
        => value <= 9999999.99m
            && value == RoundMoney(value)
            && (allowZero ? value >= 0m : value > 0m);

    /// <summary>
    /// Two places with midpoints away from zero; Validate uses it to compare the remaining capacity
    /// with captured minus returned.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    private static bool TryNormalizeReason(string? value, out string reason)
    {
        // A null separator splits on whitespace. Example: "  damaged\t item " becomes "damaged
        // item", because tabs and newlines count as whitespace and disappear.
        reason = string.Join(
            ' ',
            (value ?? string.Empty).Split(
                null as char[],
                StringSplitOptions.RemoveEmptyEntries));
        // The joined text must be 1 to 500 characters, and any control character that survived the
        // split fails the check.
        return reason is { Length: > 0 and <= 500 } && !reason.Any(char.IsControl);
    }
}
