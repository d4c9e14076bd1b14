/*
 * Parses a JSON payload into a customer balance adjustment command and turns a command back into
 * canonical UTF-8 JSON bytes. TryParse first checks the object's exact property set, then
 * validates each field in turn, and only then checks the optional reversal, which is handled by
 * HybridEdgePosCustomerBalanceReversalV1. Text fields must arrive already trimmed and
 * NFC-normalized, because each value is normalized and must compare equal to the raw input.
 * CreateCanonicalPayload serializes every field, adding the reversal only when one is present, and
 * passes the bytes to CanonicalJsonV1.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Closed request for a customer balance adjustment. Only the exact
/// canonical property set is accepted; a reversal is allowed only for a
/// manual adjustment without a payment method.
/// </summary>
public sealed record HybridEdgePosCustomerBalanceAdjustmentCommandV1(
    string CustomerStableSyncId,
    long ExpectedCustomerRevision,
    string AdjustmentType,
    decimal Amount,
    string Description,
    string? PaymentMethod,
    string? Reference,
    HybridEdgePosCustomerBalanceReversalV1? Reversal = null)
{
    public const int CurrentContractVersion = 1;
    public const string CurrentContractName = "pos-customer-balance-adjustment-v1";
    public const string CurrentEngineVersion = "pos-customer-balance-adjustment-kernel-v1";

    public const string Credit = "Credit";
    public const string Debit = "Debit";
    public const string ManualAdjustment = "ManualAdjustment";

    /// <summary>
    /// Ordinal names, all required, though paymentMethod and reference may hold JSON null;
    /// "reversal" is the only optional extra.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "adjustmentType",
        "amount",
        "customerStableSyncId",
        "description",
        "expectedCustomerRevision",
        "paymentMethod",
        "reference"
    ];

    public static bool TryParse(
        JsonElement payload,
        out HybridEdgePosCustomerBalanceAdjustmentCommandV1? command)
    {
        command = null;
        try
        {
            // HasExactShape runs first, so every later lookup targets a property known to exist;
            // any failing check stops the chain and yields false.
            if (!HasExactShape(payload) ||
                !TryCanonicalStableId(
                    payload,
                    out var customerStableSyncId) ||
                !TryExpectedRevision(
                    payload,
                    out var expectedCustomerRevision) ||
                !TryAdjustmentType(payload, out var type) ||
                !TryAmount(payload, out var amount) ||
                !TryRequiredText(payload, "description", 200, out var description) ||
                !TryOptionalText(payload, "paymentMethod", 50, out var paymentMethod) ||
                !TryOptionalText(payload, "reference", 100, out var reference))
            {
                return false;
            }

            HybridEdgePosCustomerBalanceReversalV1? reversal = null;
            // A reversal is rejected unless it parses on its own, the type is ManualAdjustment and
            // paymentMethod is null; e.g. a Credit with a reversal fails.
            if (payload.TryGetProperty("reversal", out var reversalElement))
            {
                if (!HybridEdgePosCustomerBalanceReversalV1.TryParse(
                        reversalElement,
                        out reversal) ||
                    type != ManualAdjustment ||
                    paymentMethod is not null)
                {
                    return false;
                }
            }

            command = new(
                customerStableSyncId,
                expectedCustomerRevision,
                type,
                amount,
                description,
                paymentMethod,
                reference,
                reversal);
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or
                InvalidOperationException or
                KeyNotFoundException or
                FormatException or
                OverflowException)
        {
            command = null;
            return false;
        }
    }

    /// <summary>
    /// The bytes include every user-settable ledger field. The intermediate
    /// serialization buffer is zeroed once canonicalized.
    /// </summary>
    public byte[] CreateCanonicalPayload()
    {
        // Two anonymous shapes are used so the "reversal" key is omitted entirely rather than
        // written as null when no reversal exists.
        byte[] payload = Reversal is null
            ? CreateAdjustmentPayload()
            : JsonSerializer.SerializeToUtf8Bytes(
                new
                {
                    adjustmentType = AdjustmentType,
                    amount = Amount,
                    customerStableSyncId = CustomerStableSyncId,
                    description = Description,
                    expectedCustomerRevision =
                        ExpectedCustomerRevision,
                    paymentMethod = PaymentMethod,
                    reference = Reference,
                    reversal = Reversal.ToCanonicalModel()
                });
        // The finally block zeroes the intermediate buffer even if canonicalization throws.
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private byte[] CreateAdjustmentPayload()
    {
        return JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                adjustmentType = AdjustmentType,
                amount = Amount,
                customerStableSyncId = CustomerStableSyncId,
                description = Description,
                expectedCustomerRevision = ExpectedCustomerRevision,
                paymentMethod = PaymentMethod,
                reference = Reference
            });
    }

    /// <summary>
    /// Checks count, uniqueness and membership together; e.g. seven valid names plus "reversal"
    /// pass, while the same seven plus an unknown name fail the membership test.
    /// </summary>
    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var names = payload.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        // Knowing whether "reversal" is present tells the count check whether to expect seven or
        // eight names.
        var hasReversal = names.Contains(
            HybridEdgePosCustomerBalanceReversalV1.PropertyName,
            StringComparer.Ordinal);
        return names.Length == ExactPropertyNames.Length + (hasReversal ? 1 : 0) &&
               names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
               // Case-sensitive membership: distinct casings remain
               // distinct unknown fields and fail closed.
               names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal) ||
                                 string.Equals(
                                     name,
                                     HybridEdgePosCustomerBalanceReversalV1.PropertyName,
                                     StringComparison.Ordinal));
    }

    private static bool TryCanonicalStableId(
        JsonElement payload,
        out string value)
    {
        value = null!;
        // A JSON null or non-string value fails here before normalization is attempted.
        if (!payload.TryGetProperty("customerStableSyncId", out var element) ||
            element.ValueKind != JsonValueKind.String ||
            element.GetString() is not { } text)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeStableId(
                text,
                "customerStableSyncId");
            // The identifier is accepted only if normalization leaves it unchanged, so
            // non-canonical spellings are rejected rather than corrected.
            return string.Equals(value, text, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null!;
            return false;
        }
    }

    private static bool TryExpectedRevision(
        JsonElement payload,
        out long value)
    {
        value = 0;
        // TryGetInt64 fails on fractions such as 1.5 and on out-of-range numbers, and the range
        // excludes zero, negatives and long.MaxValue.
        return payload.TryGetProperty(
                   "expectedCustomerRevision",
                   out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt64(out value) &&
               value is > 0 and < long.MaxValue;
    }

    private static bool TryAdjustmentType(JsonElement payload, out string value)
    {
        value = null!;
        if (!payload.TryGetProperty("adjustmentType", out var element) ||
            element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // The match is case-sensitive, so "credit" is rejected.
        value = element.GetString()!;
        return value is Credit or Debit or ManualAdjustment;
    }

    private static bool TryAmount(JsonElement payload, out decimal value)
    {
        value = 0m;
        // Amount must be above zero, at most 9,999,999.99, and carry at most two decimal places as
        // recorded in its scale.
        return payload.TryGetProperty("amount", out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetDecimal(out value) &&
               value is > 0m and <= 9_999_999.99m &&
               Scale(value) is >= 0 and <= 2;
    }

    private static bool TryRequiredText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string value)
    {
        value = null!;
        // Required text must be a non-null JSON string; null or any other kind fails.
        if (!payload.TryGetProperty(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.String ||
            element.GetString() is not { } rawValue)
        {
            return false;
        }

        try
        {
            value = NormalizeRequiredText(rawValue, maximumLength);
            // Rejects input that normalization would change; e.g. " Refund" trims to "Refund", the
            // two differ, and the result is false.
            return string.Equals(value, rawValue, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null!;
            return false;
        }
    }

    private static bool TryOptionalText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string? value)
    {
        value = null;
        // The property must be present even though its value may be null.
        if (!payload.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            // An explicit JSON null is the only accepted way to leave the value empty.
            return true;
        }

        if (element.ValueKind != JsonValueKind.String ||
            element.GetString() is not { } rawValue)
        {
            return false;
        }

        try
        {
            value = NormalizeOptionalText(rawValue, maximumLength);
            // An empty or whitespace-only string normalizes to null and is rejected, unlike JSON
            // null.
            return value is not null &&
                   string.Equals(value, rawValue, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static string NormalizeRequiredText(string? value, int maximumLength)
    {
        // Whitespace-only text yields null, which becomes an ArgumentException that
        // TryRequiredText turns into false.
        return NormalizeOptionalText(value, maximumLength) ??
               throw new ArgumentException("The required text is missing.");
    }

    private static string? NormalizeOptionalText(string? value, int maximumLength)
    {
        // Callers pass only strings already checked as non-null; the value is trimmed, then put in
        // Unicode composed form C.
        var normalized = value!.Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length == 0)
        {
            return null;
        }

        // Length is counted in UTF-16 code units after normalization, and any control character
        // such as a tab or newline rejects the text.
        if (normalized.Length > maximumLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The text is invalid.");
        }

        return normalized;
    }

    /// <summary>
    /// The scale sits in bits 16 to 23 of the decimal's flags word; e.g. 12.50m has scale 2 and
    /// passes, 1.005m has scale 3 and fails.
    /// </summary>
    private static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xFF;
}
