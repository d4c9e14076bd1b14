/*
 * Builds and reads a versioned payment-reversal payload as canonical UTF-8 JSON of at most 8192
 * bytes. CreateCanonicalPayload validates the record, writes its properties in sorted key order,
 * canonicalizes the bytes and checks the size. Parse works the other way: it accepts only input
 * that is already canonical byte for byte, allows exactly one of two root property sets (with or
 * without customerFinancialMutation), reads every field and runs the same Validate. Because both
 * directions share Validate, they enforce the same rules. Temporary buffers are zeroed after use,
 * and every failure is reported as InvalidDataException.
 */
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgePosPaymentReversalPayloadV1
{
    /// <summary>
    /// Root key set with no customerFinancialMutation, in the exact ordinal order that canonical
    /// output uses; RequireExactProperties compares against it as a sequence, so order matters.
    /// </summary>
    private static readonly string[] LegacyRootProperties =
    [
        "affectsCashDrawer", "amount", "cashClaim", "collectionMode", "currencyCode",
        "expectedOrderVersion", "expectedPaymentRevision", "orderStableSyncId",
        "originalPaymentReceiptId", "originalPaymentResultSha256",
        "paymentSourceOperationId", "paymentStableSyncId", "paymentTypeCategory",
        "paymentTypeStableSyncId", "reason", "remainingReversibleAmount"
    ];
    /// <summary>
    /// Same as the legacy set, plus customerFinancialMutation placed at its sorted position between
    /// currencyCode and expectedOrderVersion.
    /// </summary>
    private static readonly string[] RootProperties =
    [
        "affectsCashDrawer", "amount", "cashClaim", "collectionMode", "currencyCode",
        "customerFinancialMutation", "expectedOrderVersion", "expectedPaymentRevision",
        "orderStableSyncId", "originalPaymentReceiptId", "originalPaymentResultSha256",
        "paymentSourceOperationId", "paymentStableSyncId", "paymentTypeCategory",
        "paymentTypeStableSyncId", "reason", "remainingReversibleAmount"
    ];

    /// <summary>
    /// Checked on both sides: against the canonicalized output in CreateCanonicalPayload, and
    /// against the raw input in Parse before any parsing work.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 8192;

    /// <summary>
    /// Performs no checks, so any combination of values can be constructed; the rules are only
    /// applied when CreateCanonicalPayload or Parse runs Validate.
    /// </summary>
    public HybridEdgePosPaymentReversalPayloadV1(
        bool AffectsCashDrawer,
        decimal Amount,
        HybridEdgePosPaymentReversalCashClaimV1? CashClaim,
        int CollectionMode,
        string CurrencyCode,
        long ExpectedOrderVersion,
        long ExpectedPaymentRevision,
        string OrderStableSyncId,
        string OriginalPaymentReceiptId,
        string OriginalPaymentResultSha256,
        string PaymentSourceOperationId,
        string PaymentStableSyncId,
        int PaymentTypeCategory,
        string PaymentTypeStableSyncId,
        string Reason,
        decimal RemainingReversibleAmount,
        HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation = null)
    {
        this.AffectsCashDrawer = AffectsCashDrawer;
        this.Amount = Amount;
        this.CashClaim = CashClaim;
        this.CollectionMode = CollectionMode;
        this.CurrencyCode = CurrencyCode;
        this.ExpectedOrderVersion = ExpectedOrderVersion;
        this.ExpectedPaymentRevision = ExpectedPaymentRevision;
        this.OrderStableSyncId = OrderStableSyncId;
        this.OriginalPaymentReceiptId = OriginalPaymentReceiptId;
        this.OriginalPaymentResultSha256 = OriginalPaymentResultSha256;
        this.PaymentSourceOperationId = PaymentSourceOperationId;
        this.PaymentStableSyncId = PaymentStableSyncId;
        this.PaymentTypeCategory = PaymentTypeCategory;
        this.PaymentTypeStableSyncId = PaymentTypeStableSyncId;
        this.Reason = Reason;
        this.RemainingReversibleAmount = RemainingReversibleAmount;
        this.CustomerFinancialMutation = CustomerFinancialMutation;
    }

    public bool AffectsCashDrawer { get; init; }
    public decimal Amount { get; init; }
    public HybridEdgePosPaymentReversalCashClaimV1? CashClaim { get; init; }
    public int CollectionMode { get; init; }
    public string CurrencyCode { get; init; }
    public long ExpectedOrderVersion { get; init; }
    public long ExpectedPaymentRevision { get; init; }
    public string OrderStableSyncId { get; init; }
    public string OriginalPaymentReceiptId { get; init; }
    public string OriginalPaymentResultSha256 { get; init; }
    public string PaymentSourceOperationId { get; init; }
    public string PaymentStableSyncId { get; init; }
    public int PaymentTypeCategory { get; init; }
    public string PaymentTypeStableSyncId { get; init; }
    public string Reason { get; init; }
    public decimal RemainingReversibleAmount { get; init; }
    public HybridEdgeCustomerFinancialMutationV1? CustomerFinancialMutation { get; init; }

    /// <summary>
    /// Serializes the validated copy rather than this instance, so normalized values such as the
    /// collapsed Reason are what get written.
    /// </summary>
    public byte[] CreateCanonicalPayload()
    {
        var validated = Validate(this);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("affectsCashDrawer", validated.AffectsCashDrawer);
            writer.WriteNumber("amount", validated.Amount);
            // cashClaim is always emitted, as JSON null when absent, because both accepted root
            // key sets require it.
            WriteCashClaim(writer, validated.CashClaim);
            writer.WriteNumber("collectionMode", validated.CollectionMode);
            writer.WriteString("currencyCode", validated.CurrencyCode);
            // Emitted only when present, so a payload without a mutation has exactly the legacy
            // key set and older readers still match it.
            if (validated.CustomerFinancialMutation is { } customerFinancialMutation)
            {
                writer.WritePropertyName("customerFinancialMutation");
                customerFinancialMutation.WriteCanonicalValue(writer);
            }
            writer.WriteNumber("expectedOrderVersion", validated.ExpectedOrderVersion);
            writer.WriteNumber("expectedPaymentRevision", validated.ExpectedPaymentRevision);
            writer.WriteString("orderStableSyncId", validated.OrderStableSyncId);
            writer.WriteString("originalPaymentReceiptId", validated.OriginalPaymentReceiptId);
            writer.WriteString("originalPaymentResultSha256", validated.OriginalPaymentResultSha256);
            writer.WriteString("paymentSourceOperationId", validated.PaymentSourceOperationId);
            writer.WriteString("paymentStableSyncId", validated.PaymentStableSyncId);
            writer.WriteNumber("paymentTypeCategory", validated.PaymentTypeCategory);
            writer.WriteString("paymentTypeStableSyncId", validated.PaymentTypeStableSyncId);
            writer.WriteString("reason", validated.Reason);
            writer.WriteNumber("remainingReversibleAmount", validated.RemainingReversibleAmount);
            writer.WriteEndObject();
        }
        var bytes = stream.ToArray();
        try
        {
            // The writer already emits keys in sorted order; canonicalization fixes the final byte
            // form that Parse later compares against.
            var result = CanonicalJsonV1.CanonicalizeToUtf8(bytes);
            if (result.Length > MaximumCanonicalPayloadBytes)
            {
                // The oversized result is wiped before throwing, the same as the successful path
                // wipes its intermediate buffer.
                CryptographicOperations.ZeroMemory(result);
                throw Invalid();
            }
            return result;
        }
        finally
        {
            // Runs whether canonicalization succeeds, throws, or the size check fails, so the raw
            // writer output never outlives the call.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static HybridEdgePosPaymentReversalPayloadV1 Parse(ReadOnlySpan<byte> canonicalPayloadJsonUtf8)
    {
        // Rejecting empty or oversized input here limits the work done by canonicalization.
        if (canonicalPayloadJsonUtf8.IsEmpty ||
            canonicalPayloadJsonUtf8.Length > MaximumCanonicalPayloadBytes)
        {
            throw Invalid();
        }

        // Starts as an empty array so the finally block can zero it safely even if
        // canonicalization throws before assignment.
        var normalized = Array.Empty<byte>();
        try
        {
            normalized = CanonicalJsonV1.CanonicalizeToUtf8(canonicalPayloadJsonUtf8);
            // Any difference from the canonical form fails here, such as extra whitespace, a
            // different key order or different number formatting. FixedTimeEquals also returns
            // false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(canonicalPayloadJsonUtf8, normalized))
            {
                throw Invalid();
            }
            using var document = JsonDocument.Parse(normalized);
            var root = document.RootElement;
            // After this check every key read below is known to exist exactly once, so GetProperty
            // cannot pick up unexpected or duplicate keys.
            var hasCustomerFinancialMutation = RequireExactProperties(root);
            var value = new HybridEdgePosPaymentReversalPayloadV1(
                ReadBoolean(root, "affectsCashDrawer"),
                ReadDecimal(root, "amount"),
                ReadCashClaim(root.GetProperty("cashClaim")),
                ReadInt32(root, "collectionMode"),
                ReadString(root, "currencyCode"),
                ReadInt64(root, "expectedOrderVersion"),
                ReadInt64(root, "expectedPaymentRevision"),
                ReadString(root, "orderStableSyncId"),
                ReadString(root, "originalPaymentReceiptId"),
                ReadString(root, "originalPaymentResultSha256"),
                ReadString(root, "paymentSourceOperationId"),
                ReadString(root, "paymentStableSyncId"),
                ReadInt32(root, "paymentTypeCategory"),
                ReadString(root, "paymentTypeStableSyncId"),
                ReadString(root, "reason"),
                ReadDecimal(root, "remainingReversibleAmount"),
                hasCustomerFinancialMutation
                    ? ReadCustomerFinancialMutation(root.GetProperty("customerFinancialMutation"))
                    : null);
            // The returned value is Validate's copy, so its Reason is the normalized form.
            return Validate(value);
        }
        catch (Exception error) when (
            error is JsonException or KeyNotFoundException or InvalidOperationException or
            FormatException or OverflowException or ArgumentException)
        {
            // Library parsing failures are wrapped with the original as inner exception.
            // InvalidDataException from this class's own checks is not in the filter and passes
            // through unchanged.
            throw Invalid(error);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>
    /// Returns a copy with the validated cash claim, the validated mutation and the normalized
    /// reason; it throws on the first broken rule.
    /// </summary>
    private static HybridEdgePosPaymentReversalPayloadV1 Validate(
        HybridEdgePosPaymentReversalPayloadV1 value)
    {
        var cashClaim = ValidateCashClaim(value.CashClaim);
        var customerFinancialMutation = ValidateCustomerFinancialMutation(
            value.CustomerFinancialMutation,
            value.Amount);
        // Worked ranges: ExpectedOrderVersion 1 to long.MaxValue-1, ExpectedPaymentRevision 1 to
        // 4294967295, CollectionMode 1 to 3, PaymentTypeCategory 1 to 12.
        // RemainingReversibleAmount must equal Amount. A cash claim must exist exactly when
        // AffectsCashDrawer is true, and its ExpectedClosingAmount must cover Amount: a closing
        // amount of 50.00 against an Amount of 60.00 fails.
        if (!IsCanonicalGuid(value.OrderStableSyncId) ||
            !HybridEdgeOperationalReceiptIdV1.IsSupported(value.OriginalPaymentReceiptId) ||
            !IsCanonicalGuid(value.PaymentSourceOperationId) ||
            !IsCanonicalGuid(value.PaymentStableSyncId) ||
            !IsCanonicalGuid(value.PaymentTypeStableSyncId) ||
            value.PaymentStableSyncId != value.PaymentSourceOperationId ||
            !IsSha256(value.OriginalPaymentResultSha256) ||
            value.CurrencyCode != "TRY" ||
            value.ExpectedOrderVersion is <= 0L or long.MaxValue ||
            value.ExpectedPaymentRevision is <= 0L or > uint.MaxValue ||
            value.CollectionMode is < 1 or > 3 ||
            value.PaymentTypeCategory is < 1 or > 12 ||
            !IsMoney(value.Amount) ||
            value.RemainingReversibleAmount != value.Amount ||
            value.AffectsCashDrawer && cashClaim is null ||
            !value.AffectsCashDrawer && cashClaim is not null ||
            cashClaim is not null && cashClaim.ExpectedClosingAmount < value.Amount ||
            !TryNormalizeReason(value.Reason, out var reason))
        {
            throw Invalid();
        }
        // A with-expression copies the record, so the caller's instance is left unchanged.
        return value with
        {
            CashClaim = cashClaim,
            Reason = reason,
            CustomerFinancialMutation = customerFinancialMutation
        };
    }

    private static HybridEdgeCustomerFinancialMutationV1? ValidateCustomerFinancialMutation(
        HybridEdgeCustomerFinancialMutationV1? value,
        decimal amount)
    {
        if (value is null)
        {
            return null;
        }
        // After the mutation's own checks, it must be a credit of type PaymentReversal for the
        // same amount as the reversal; for example, a 25.00 reversal needs a 25.00 mutation.
        value.Validate();
        if (value.AdjustmentKind != "credit" ||
            value.TransactionType != "PaymentReversal" ||
            value.Amount != amount)
        {
            throw Invalid();
        }
        return value;
    }

    private static HybridEdgePosPaymentReversalCashClaimV1? ValidateCashClaim(
        HybridEdgePosPaymentReversalCashClaimV1? value)
    {
        if (value is null)
        {
            return null;
        }
        // ExpectedClosingAmount may be zero here, but Validate still requires it to be at least
        // the reversal Amount.
        if (!IsCanonicalGuid(value.CashShiftSyncId) ||
            !IsCanonicalGuid(value.RegisterSyncId) ||
            value.CashShiftVersion is <= 0L or long.MaxValue ||
            value.RegisterEpoch is <= 0L or long.MaxValue ||
            !IsMoney(value.ExpectedClosingAmount, allowZero: true))
        {
            throw Invalid();
        }
        return value;
    }

    /// <summary>
    /// Writes the claim's keys in ordinal order, matching the sequence that ReadCashClaim requires.
    /// </summary>
    private static void WriteCashClaim(
        Utf8JsonWriter writer,
        HybridEdgePosPaymentReversalCashClaimV1? claim)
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

    private static HybridEdgePosPaymentReversalCashClaimV1? ReadCashClaim(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // The claim must be null, or an object with exactly these five keys in this order;
        // canonical input always carries them in this order.
        if (value.ValueKind != JsonValueKind.Object ||
            !value.EnumerateObject().Select(property => property.Name)
                .SequenceEqual(
                    [
                        "cashShiftSyncId", "cashShiftVersion", "expectedClosingAmount",
                        "registerEpoch", "registerSyncId"
                    ],
                    StringComparer.Ordinal))
        {
            throw Invalid();
        }
        return new HybridEdgePosPaymentReversalCashClaimV1(
            ReadString(value, "cashShiftSyncId"),
            ReadInt64(value, "cashShiftVersion"),
            ReadDecimal(value, "expectedClosingAmount"),
            ReadInt64(value, "registerEpoch"),
            ReadString(value, "registerSyncId"));
    }

    private static HybridEdgeCustomerFinancialMutationV1 ReadCustomerFinancialMutation(
        JsonElement value)
    {
        // Requires a JSON object that the mutation type's own TryParse accepts with a non-null
        // result; anything else becomes InvalidDataException.
        if (value.ValueKind != JsonValueKind.Object ||
            !HybridEdgeCustomerFinancialMutationV1.TryParse(value, out var result) ||
            result is null)
        {
            throw Invalid();
        }
        return result;
    }

    /// <summary>
    /// Returns true for the set that includes customerFinancialMutation and false for the legacy
    /// set. Any other key list throws, including missing, extra or reordered keys.
    /// </summary>
    private static bool RequireExactProperties(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }
        var names = root.EnumerateObject().Select(property => property.Name);
        if (names.SequenceEqual(LegacyRootProperties, StringComparer.Ordinal))
        {
            return false;
        }
        if (names.SequenceEqual(RootProperties, StringComparer.Ordinal))
        {
            return true;
        }
        throw Invalid();
    }

    private static string ReadString(JsonElement root, string name)
    {
        // A JSON null gives null and is rejected here; a non-string value makes GetString throw
        // InvalidOperationException, which Parse wraps.
        return root.GetProperty(name).GetString() ?? throw Invalid();
    }

    private static decimal ReadDecimal(JsonElement root, string name)
    {
        // GetDecimal, GetInt32 and GetInt64 throw on non-number values or values out of range;
        // Parse's catch filter turns these into InvalidDataException.
        return root.GetProperty(name).GetDecimal();
    }

    private static int ReadInt32(JsonElement root, string name)
    {
        return root.GetProperty(name).GetInt32();
    }

    private static long ReadInt64(JsonElement root, string name)
    {
        return root.GetProperty(name).GetInt64();
    }

    private static bool ReadBoolean(JsonElement root, string name)
    {
        // Accepts only real JSON booleans, so strings like "true" or numbers like 1 are rejected.
        return root.GetProperty(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw Invalid()
        };
    }

    private static bool IsCanonicalGuid(string value)
    {
        // The round-trip comparison accepts only the lowercase hyphenated form, so uppercase or
        // braced input fails, and so does the all-zero GUID.
        return Guid.TryParseExact(value, "D", out var guid) &&
               guid != Guid.Empty &&
               value == guid.ToString("D");
    }

    private static bool IsSha256(string value)
    {
        // Exactly 64 lowercase hex characters; uppercase digits are rejected.
        return value is { Length: 64 } &&
               value.All(static character =>
                   character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool IsMoney(decimal value, bool allowZero = false)
    {
        // Allows at most two decimal places: 10.005 rounds to 10.01, which differs, so it fails.
        // 10.50 equals 10.5 as a decimal, so trailing zeros pass. The value must be positive, or
        // zero when allowZero is set, and must not exceed 999999999.99.
        return value <= 999999999.99m &&
               value == RoundMoney(value) &&
               (allowZero ? value >= 0m : value > 0m);
    }

    private static decimal RoundMoney(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    private static bool TryNormalizeReason(string? value, out string reason)
    {
        // A null separator array splits on any whitespace, so runs of spaces, tabs or newlines
        // collapse into single spaces: "  Wrong\tcard  " becomes "Wrong card".
        reason = string.Join(
            ' ',
            (value ?? string.Empty).Split(
                (char[]?)null,
                StringSplitOptions.RemoveEmptyEntries));
        // After collapsing, the reason must be 1 to 500 characters. Control characters that are
        // not whitespace still remain at this point and cause rejection.
        return reason is { Length: > 0 and <= 500 } &&
               !reason.Any(char.IsControl);
    }

    private static InvalidDataException Invalid(Exception? inner = null)
    {
        // Every rejection uses the same message, so callers cannot tell from the message which
        // rule failed; the inner exception is kept only when a library call threw.
        return new InvalidDataException("The payment-reversal payload is invalid.", inner);
    }
}
