/*
 * Validates and serializes a receipt that ties one committed payment-side result (a canonical JSON
 * object and its SHA-256) to an operation id, an idempotency key, an order sync id, an order
 * revision step and a commit instant. Create runs Validate before the private constructor, so
 * every instance has passed every check. Validate requires the result to already be in canonical
 * byte form, to hash to the given digest, and to fit one of three shapes that repeat the receipt's
 * own fields. Parse rebuilds the receipt through Create and accepts the input only if
 * re-serializing gives identical bytes. Temporary byte buffers are zeroed once they are no longer
 * needed.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Edge-local non-sensitive local-current post-commit receipt evidence carried on Cloud commit-result rows.</summary>
public sealed class HybridEdgeLocalCurrentPaymentCloudReceiptV1
{
    /// <summary>Maximum exact compact UTF-8 canonical payment-result bytes accepted for receipt evidence.</summary>
    public const int MaximumCanonicalResultBytes = 65536;

    /// <summary>Gets the canonical UUID receipt id.</summary>
    public string ReceiptId { get; }

    /// <summary>Gets the Edge operation id.</summary>
    public string OperationId { get; }

    /// <summary>Gets the device-scoped idempotency key.</summary>
    public string IdempotencyKey { get; }

    /// <summary>Gets the canonical UUID order stable-sync id.</summary>
    public string OrderSyncId { get; }

    /// <summary>Gets the expected order revision.</summary>
    public long ExpectedOrderRevision { get; }

    /// <summary>Gets the resulting order revision.</summary>
    public long ResultingOrderRevision { get; }

    /// <summary>Gets the raw canonical downstream result JSON.</summary>
    public JsonElement CanonicalResult { get; }

    /// <summary>Gets the lowercase result SHA-256 hash.</summary>
    public string ResultSha256 { get; }

    /// <summary>Gets the minute-floored UTC committed timestamp.</summary>
    public DateTimeOffset CommittedAtUtc { get; }

    /// <summary>
    /// Compared in order by HasExactProperties, so the reversal result must carry exactly these
    /// names in exactly this order; one missing, extra or reordered property fails the binding.
    /// </summary>
    private static readonly string[] ReversalResultProperties =
    [
        "amount", "businessId", "currencyCode", "disposition", "expectedOrderVersion", "idempotencyKey",
        "localCurrentBinding", "operationId", "orderAmountDue", "orderAmountPaid", "orderFinalAmount", "orderId",
        "orderStatus", "orderSyncId", "originalCompletedAtUtc", "originalCreatedAtUtc", "originalOrderStatus",
        "paymentId", "paymentOccurredAtUtc", "paymentSourceOperationId", "paymentTypeId", "paymentTypeName",
        "paymentTypeSyncId", "reason", "resultingOrderVersion", "reversalId", "reversedAtUtc", "reversedByUserId"
    ];
    /// <summary>
    /// Checks the reversal shape. The receipt's resulting revision is written as
    /// resultingOrderVersion, and expectedOrderVersion must be one less; for example 8 requires 7.
    /// paymentSourceOperationId must be a canonical UUID that differs from this receipt's operation
    /// id. It must also match the id inside localCurrentBinding.result, which in turn must carry a
    /// positive resultingOrderVersion and a positive reversedAmount equal to amount.
    /// </summary>
    private static bool HasExactReversalCanonicalResultBinding(
        JsonElement canonical,
        string operationId,
        string idempotencyKey,
        string orderSyncId,
        long resultingOrderRevision,
        DateTimeOffset committedAtUtc)
    {
        if (!HasExactProperties(canonical, ReversalResultProperties) ||
            !HasExactString(canonical, "disposition", "committed") ||
            !HasExactString(canonical, "operationId", operationId) ||
            !HasExactString(canonical, "idempotencyKey", idempotencyKey) ||
            !HasExactString(canonical, "orderSyncId", orderSyncId) ||
            !HasExactInt64(canonical, "expectedOrderVersion", resultingOrderRevision - 1L) ||
            !HasExactInt64(canonical, "resultingOrderVersion", resultingOrderRevision) ||
            !HasExactTimestamp(canonical, "reversedAtUtc", committedAtUtc) ||
            !HasPositiveInt64(canonical, "reversalId") ||
            !TryCanonicalUuid(canonical, "paymentSourceOperationId", out var sourcePaymentOperationId) ||
            string.Equals(sourcePaymentOperationId, operationId, StringComparison.Ordinal) ||
            !canonical.TryGetProperty("localCurrentBinding", out var binding) ||
            !HasExactProperties(binding, ["canonicalOperationSha256", "localReceiptId", "localResultSha256", "localSequence", "result"]) ||
            !HasSha256(binding, "canonicalOperationSha256") ||
            !HasSha256(binding, "localResultSha256") ||
            !TryCanonicalUuid(binding, "localReceiptId", out _) ||
            !HasPositiveInt64(binding, "localSequence") ||
            !binding.TryGetProperty("result", out var nested) ||
            nested.ValueKind != JsonValueKind.Object ||
            !HasExactString(nested, "paymentSourceOperationId", sourcePaymentOperationId) ||
            !nested.TryGetProperty("resultingOrderVersion", out var nestedResulting) ||
            nestedResulting.ValueKind != JsonValueKind.Number ||
            !nestedResulting.TryGetInt64(out var nestedResultingRevision) ||
            nestedResultingRevision <= 0 ||
            !HasMatchingAmount(canonical, "amount", nested, "reversedAmount", positive: true) ||
            !canonical.TryGetProperty("orderStatus", out var resultingStatus) ||
            resultingStatus.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(resultingStatus.GetString()))
        {
            return false;
        }

        // A nested revision that differs from the receipt's (nested 5, receipt 8) cannot be
        // compared field by field, so only non-negative order totals are required.
        if (nestedResultingRevision != resultingOrderRevision)
        {
            return HasNonNegativeAmount(canonical, "orderFinalAmount") &&
                   HasNonNegativeAmount(canonical, "orderAmountPaid") &&
                   HasNonNegativeAmount(canonical, "orderAmountDue");
        }

        // When the revisions agree, the top-level order totals and status must repeat the nested
        // result exactly. HasMatchingAmount also rejects negative totals.
        return HasMatchingAmount(canonical, "orderFinalAmount", nested, "finalAmount") &&
               HasMatchingAmount(canonical, "orderAmountPaid", nested, "amountPaid") &&
               HasMatchingAmount(canonical, "orderAmountDue", nested, "amountDue") &&
               HasExactString(nested, "status", resultingStatus.GetString() ?? string.Empty);
    }

    /// <summary>
    /// Order-sensitive: names are compared as a sequence, so a reordered, duplicated or extra
    /// property fails. A non-object value returns false.
    /// </summary>
    private static bool HasExactProperties(JsonElement value, IReadOnlyCollection<string> expected)
    {
        return value.ValueKind == JsonValueKind.Object &&
               value.EnumerateObject().Select(static property => property.Name)
                   .SequenceEqual(expected, StringComparer.Ordinal);
    }

    /// <summary>
    /// Accepts only integers from 1 to long.MaxValue - 1. Fractional numbers, and numbers that do
    /// not fit a long, fail TryGetInt64.
    /// </summary>
    private static bool HasPositiveInt64(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt64(out var number) &&
               number > 0 &&
               number < long.MaxValue;
    }

    /// <summary>
    /// Amounts are compared as decimals, so 10.50 and 10.5 are equal. With positive set, zero is
    /// rejected; otherwise zero passes and negatives fail. A missing or non-numeric property on
    /// either side gives false.
    /// </summary>
    private static bool HasMatchingAmount(
        JsonElement left,
        string leftName,
        JsonElement right,
        string rightName,
        bool positive = false)
    {
        if (left.TryGetProperty(leftName, out var first) &&
            first.ValueKind == JsonValueKind.Number &&
            right.TryGetProperty(rightName, out var second) &&
            second.ValueKind == JsonValueKind.Number &&
            first.TryGetDecimal(out var firstAmount) &&
            second.TryGetDecimal(out var secondAmount) &&
            firstAmount == secondAmount)
        {
            return positive ? firstAmount > 0 : firstAmount >= 0;
        }

        return false;
    }

    private static bool HasNonNegativeAmount(JsonElement value, string name)
    {
        return value.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetDecimal(out var amount) &&
               amount >= 0;
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters. Uppercase digests are rejected.
    /// </summary>
    private static bool HasSha256(JsonElement value, string name)
    {
        if (value.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String)
        {
            var text = property.GetString();
            return text?.Length == 64 &&
                   text.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
        }
        return false;
    }

    /// <summary>
    /// Accepts only the hyphenated "D" form, not the all-zero GUID, and only when the text
    /// round-trips exactly through ToString("D"). This rejects uppercase letters. On failure text
    /// stays empty.
    /// </summary>
    private static bool TryCanonicalUuid(JsonElement value, string name, out string text)
    {
        text = string.Empty;
        if (value.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.String)
        {
            var candidate = property.GetString();
            if (candidate is not null &&
                Guid.TryParseExact(candidate, "D", out var guid) &&
                guid != Guid.Empty &&
                guid.ToString("D") == candidate)
            {
                text = candidate;
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// Private so that instances come only from Create, which has already validated every argument.
    /// </summary>
    private HybridEdgeLocalCurrentPaymentCloudReceiptV1(
        string receiptId,
        string operationId,
        string idempotencyKey,
        string orderSyncId,
        long expectedOrderRevision,
        long resultingOrderRevision,
        JsonElement canonicalResult,
        string resultSha256,
        DateTimeOffset committedAtUtc)
    {
        ReceiptId = receiptId;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        OrderSyncId = orderSyncId;
        ExpectedOrderRevision = expectedOrderRevision;
        ResultingOrderRevision = resultingOrderRevision;
        // Cloned so that the stored element stays usable after the caller's JsonDocument is
        // disposed.
        CanonicalResult = canonicalResult.Clone();
        ResultSha256 = resultSha256;
        CommittedAtUtc = committedAtUtc;
    }

    /// <summary>Creates and validates a receipt.</summary>
    public static HybridEdgeLocalCurrentPaymentCloudReceiptV1 Create(
        string receiptId,
        string operationId,
        string idempotencyKey,
        string orderSyncId,
        long expectedOrderRevision,
        long resultingOrderRevision,
        JsonElement canonicalResult,
        string resultSha256,
        DateTimeOffset committedAtUtc)
    {
        // Throws before construction, so no instance is ever built from invalid input.
        Validate(
            receiptId,
            operationId,
            idempotencyKey,
            orderSyncId,
            expectedOrderRevision,
            resultingOrderRevision,
            canonicalResult,
            resultSha256,
            committedAtUtc);
        return new HybridEdgeLocalCurrentPaymentCloudReceiptV1(
            receiptId,
            operationId,
            idempotencyKey,
            orderSyncId,
            expectedOrderRevision,
            resultingOrderRevision,
            canonicalResult,
            resultSha256,
            committedAtUtc);
    }

    /// <summary>Returns the exact compact canonical receipt bytes.</summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("canonicalResult");
            // Validation stays on, so a raw value that is not well-formed JSON throws here instead
            // of being embedded.
            writer.WriteRawValue(CanonicalResult.GetRawText(), skipInputValidation: false);
            writer.WriteString("committedAtUtc", CanonicalUtcTimestampV1.Format(CommittedAtUtc));
            writer.WriteNumber("expectedOrderRevision", ExpectedOrderRevision);
            writer.WriteString("idempotencyKey", IdempotencyKey);
            writer.WriteString("operationId", OperationId);
            writer.WriteString("orderSyncId", OrderSyncId);
            writer.WriteString("receiptId", ReceiptId);
            writer.WriteString("resultSha256", ResultSha256);
            writer.WriteNumber("resultingOrderRevision", ResultingOrderRevision);
            writer.WriteEndObject();
        }

        var source = stream.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            // The written object is put through the shared canonicalizer, and Parse compares its
            // input against this output.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(source);
            // The limit is 65536 + 32768 = 98304 bytes: the result limit plus room for the
            // receipt's own fields. Parse applies the same limit to its input.
            if (canonical.Length > MaximumCanonicalResultBytes + 32768)
            {
                throw InvalidReceipt();
            }

            // The array is handed to the caller and canonical is reset to empty. Without this, the
            // finally block would zero the bytes being returned.
            var result = canonical;
            canonical = Array.Empty<byte>();
            return result;
        }
        finally
        {
            // Only the intermediate buffer and any failed canonical output are wiped. The returned
            // array was swapped out above.
            CryptographicOperations.ZeroMemory(source);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    internal static HybridEdgeLocalCurrentPaymentCloudReceiptV1 Parse(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidReceipt();
        }

        var inputBytes = Array.Empty<byte>();
        var reconstructedBytes = Array.Empty<byte>();
        try
        {
            // Receipts are measured on their raw UTF-8 text. An oversized payload is rejected
            // before any field is read.
            inputBytes = Encoding.UTF8.GetBytes(value.GetRawText());
            if (inputBytes.Length == 0 || inputBytes.Length > MaximumCanonicalResultBytes + 32768)
            {
                throw InvalidReceipt();
            }

            // Both the property names and their order must match. Properties out of order fail
            // here, before any value is read.
            RequireExactObject(value, [
                "canonicalResult",
                "committedAtUtc",
                "expectedOrderRevision",
                "idempotencyKey",
                "operationId",
                "orderSyncId",
                "receiptId",
                "resultSha256",
                "resultingOrderRevision"
            ]);
            // Create repeats the full validation, including the canonical-result hash and the
            // binding checks.
            var receipt = Create(
                RequiredString(value, "receiptId"),
                RequiredString(value, "operationId"),
                RequiredString(value, "idempotencyKey"),
                RequiredString(value, "orderSyncId"),
                RequiredInt64(value, "expectedOrderRevision"),
                RequiredInt64(value, "resultingOrderRevision"),
                value.GetProperty("canonicalResult"),
                RequiredString(value, "resultSha256"),
                RequiredTimestamp(value, "committedAtUtc"));
            // Re-serializing and comparing byte for byte rejects any spelling the canonical writer
            // would not produce, such as extra whitespace, other number formats or escapes.
            // FixedTimeEquals returns false when the lengths differ.
            reconstructedBytes = receipt.GetCanonicalJsonUtf8();

            if (!CryptographicOperations.FixedTimeEquals(inputBytes, reconstructedBytes))
            {
                throw InvalidReceipt();
            }

            return receipt;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException("The local-current Cloud receipt evidence is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(inputBytes);
            CryptographicOperations.ZeroMemory(reconstructedBytes);
        }
    }

    /// <summary>
    /// Runs every check that Create and Parse depend on. Argument-level guards go first, then the
    /// canonical-byte, hash and binding checks.
    /// </summary>
    private static void Validate(
        string receiptId,
        string operationId,
        string idempotencyKey,
        string orderSyncId,
        long expectedOrderRevision,
        long resultingOrderRevision,
        JsonElement canonicalResult,
        string resultSha256,
        DateTimeOffset committedAtUtc)
    {
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(receiptId, nameof(receiptId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(operationId, nameof(operationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(orderSyncId, nameof(orderSyncId));
        ValidateIdempotencyKey(idempotencyKey);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(resultSha256, nameof(resultSha256));
        // The revision must step by exactly one: expected 41 requires resulting 42. Excluding
        // long.MaxValue keeps the checked add from overflowing. The commit instant must be
        // non-default and at zero offset.
        if (expectedOrderRevision <= 0 ||
            expectedOrderRevision == long.MaxValue ||
            resultingOrderRevision != checked(expectedOrderRevision + 1) ||
            committedAtUtc == default ||
            committedAtUtc.Offset != TimeSpan.Zero ||
            canonicalResult.ValueKind != JsonValueKind.Object)
        {
            throw InvalidReceipt();
        }

        // The raw text as the caller supplied it is compared below with its canonical form. The
        // result is therefore accepted only if it is already canonical.
        var rawBytes = Encoding.UTF8.GetBytes(canonicalResult.GetRawText());
        var canonicalBytes = Array.Empty<byte>();
        try
        {
            canonicalBytes = CanonicalJsonV1.CanonicalizeToUtf8(rawBytes);
            var length = canonicalBytes.Length;
            // The result must be between 1 and 65536 canonical bytes. The digest is computed over
            // those exact bytes and compared with resultSha256.
            if (length > MaximumCanonicalResultBytes ||
                length == 0 ||
                !CryptographicOperations.FixedTimeEquals(rawBytes, canonicalBytes) ||
                !FixedTimeEqualsSha256(CanonicalJsonV1.ComputeSha256Hex(canonicalBytes), resultSha256) ||
                !HasExactCanonicalResultBinding(
                    canonicalResult,
                    operationId,
                    idempotencyKey,
                    orderSyncId,
                    resultingOrderRevision,
                    committedAtUtc))
            {
                throw InvalidReceipt();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(rawBytes);
            CryptographicOperations.ZeroMemory(canonicalBytes);
        }
    }

    /// <summary>
    /// Chooses a shape by the properties present. refundRecordId selects the refund shape. If
    /// neither response nor replayState is present, the reversal shape is used. Otherwise the
    /// object must be exactly {response, replayState}, so having only one of the two fails.
    /// </summary>
    private static bool HasExactCanonicalResultBinding(
        JsonElement canonicalResult,
        string operationId,
        string idempotencyKey,
        string orderSyncId,
        long resultingOrderRevision,
        DateTimeOffset committedAtUtc)
    {
        if (canonicalResult.TryGetProperty("refundRecordId", out _))
        {
            // The refund shape must not also contain response or replayState. It must bind the
            // order sync id and the resulting revision, report status "applied", and carry
            // sourcePaymentOperationId as a string.
            return !canonicalResult.TryGetProperty("response", out _) &&
                !canonicalResult.TryGetProperty("replayState", out _) &&
                HasExactString(canonicalResult, "orderStableSyncId", orderSyncId) &&
                HasExactInt64(canonicalResult, "resultingOrderVersion", resultingOrderRevision) &&
                HasExactString(canonicalResult, "status", "applied") &&
                   canonicalResult.TryGetProperty("sourcePaymentOperationId", out var sourceOperation) &&
                   sourceOperation.ValueKind == JsonValueKind.String;
        }
        if (!canonicalResult.TryGetProperty("response", out _) &&
            !canonicalResult.TryGetProperty("replayState", out _))
        {
            return HasExactReversalCanonicalResultBinding(
                canonicalResult,
                operationId,
                idempotencyKey,
                orderSyncId,
                resultingOrderRevision,
                committedAtUtc);
        }

        // Each wrapper must repeat the receipt's operation id, order sync id, resulting revision
        // and commit instant. replayState names this receipt's own operation as the payment
        // source.
        if (canonicalResult.EnumerateObject().Count() != 2 ||
            !canonicalResult.TryGetProperty("response", out var response) ||
            response.ValueKind != JsonValueKind.Object ||
            !canonicalResult.TryGetProperty("replayState", out var replay) ||
            replay.ValueKind != JsonValueKind.Object ||
            !HasExactString(response, "operationId", operationId) ||
            !HasExactString(response, "idempotencyKey", idempotencyKey) ||
            !HasExactString(response, "orderSyncId", orderSyncId) ||
            !HasExactInt64(response, "resultingOrderVersion", resultingOrderRevision) ||
            !HasExactTimestamp(response, "committedAtUtc", committedAtUtc) ||
            !HasExactString(replay, "paymentSourceOperationId", operationId) ||
            !HasExactString(replay, "orderStableSyncId", orderSyncId) ||
            !HasExactInt64(replay, "orderVersion", resultingOrderRevision) ||
            !HasExactTimestamp(replay, "authoritativeAtUtc", committedAtUtc))
        {
            return false;
        }

        return true;
    }

    private static bool HasExactString(JsonElement owner, string name, string expected)
    {
        return owner.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String &&
               string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    private static bool HasExactInt64(JsonElement owner, string name, long expected)
    {
        return owner.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.Number &&
               value.TryGetInt64(out var read) &&
               read == expected;
    }

    /// <summary>
    /// Parsed values are compared as instants, so the same moment written with another offset
    /// matches. A value that cannot be parsed gives false.
    /// </summary>
    private static bool HasExactTimestamp(JsonElement owner, string name, DateTimeOffset expected)
    {
        if (owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            return text is not null &&
                   DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) &&
                   parsed == expected;
        }

        return false;
    }

    /// <summary>
    /// Compares two hex digests through their ASCII bytes. Strings of different lengths compare
    /// unequal, and both buffers are wiped afterwards.
    /// </summary>
    private static bool FixedTimeEqualsSha256(string left, string right)
    {
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// GetProperty throws if the property is missing. Parse calls RequireExactObject first, which
    /// has already proven that every property exists.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.String && value.GetString() is { } text
            ? text
            : throw InvalidReceipt();
    }

    /// <summary>
    /// Fractional values, and numbers outside the long range, are rejected instead of being
    /// rounded.
    /// </summary>
    private static long RequiredInt64(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : throw InvalidReceipt();
    }

    /// <summary>
    /// Only the one spelling that CanonicalUtcTimestampV1.Format produces is accepted.
    /// GetCanonicalJsonUtf8 writes that same format, so the byte comparison in Parse can succeed.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement owner, string name)
    {
        var text = RequiredString(owner, name);
        if (!CanonicalUtcTimestampV1.TryParse(text, out var parsed) ||
            !string.Equals(text, CanonicalUtcTimestampV1.Format(parsed), StringComparison.Ordinal))
        {
            throw InvalidReceipt();
        }

        return parsed;
    }

    /// <summary>
    /// Checks the count and the order of the names, so duplicated, missing or reordered properties
    /// all throw.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> expected)
    {
        var names = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (names.Length != expected.Count || !names.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidReceipt();
        }
    }

    /// <summary>
    /// Keys are 1 to 128 characters long. The first must be an ASCII letter or digit, and the rest
    /// may also use . _ : ~ -. So "a-1" passes and "-a" fails.
    /// </summary>
    private static void ValidateIdempotencyKey(string value)
    {
        if (value is null ||
            value.Length is < 1 or > 128 ||
            !char.IsAsciiLetterOrDigit(value[0]) ||
            value.Any(static character => !char.IsAsciiLetterOrDigit(character) && "._:~-".IndexOf(character) < 0))
        {
            throw InvalidReceipt();
        }
    }

    /// <summary>
    /// Every validation failure uses this one message, so a rejected receipt gives no detail about
    /// which check failed.
    /// </summary>
    private static InvalidDataException InvalidReceipt()
    {
        return new InvalidDataException("The local-current Cloud receipt evidence is invalid.");
    }
}
