/*
 * Defines a command that moves a positive balance amount from one customer to another, with each
 * customer identified by a stable sync id and guarded by an expected revision. TryParse accepts a
 * JSON object only when it has exactly the seven expected keys and every value is already in
 * canonical form, so no input is silently rewritten. Any failed check, or any of the listed parse
 * exceptions, yields false and a null command. CreateCanonicalPayload goes the other way: it
 * serializes the record and passes the bytes through CanonicalJsonV1 to get one fixed UTF-8
 * encoding.
 */
using System.Security.Cryptography;
using System.Buffers;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

public sealed record HybridEdgePosCustomerBalanceTransferCommandV1(
    string SourceCustomerStableSyncId,
    long SourceExpectedCustomerRevision,
    string TargetCustomerStableSyncId,
    long TargetExpectedCustomerRevision,
    decimal Amount,
    string Description,
    string? Reference)
{
    public const int CurrentContractVersion = 1;
    public const string CurrentContractName = "pos-customer-balance-transfer-v1";
    public const string CurrentEngineVersion = "pos-customer-balance-transfer-kernel-v1";
    /// <summary>
    /// Ordinal key set that HasExactShape compares against; order here does not matter, since
    /// membership is tested with Contains.
    /// </summary>
    private static readonly string[] ExactPropertyNames =
    [
        "amount", "description", "reference",
        "sourceCustomerStableSyncId", "sourceExpectedCustomerRevision",
        "targetCustomerStableSyncId", "targetExpectedCustomerRevision"
    ];

    public static bool TryParse(JsonElement payload, out HybridEdgePosCustomerBalanceTransferCommandV1? command)
    {
        command = null;
        try
        {
            // Conditions run left to right and stop at the first failure, so the shape check
            // guarantees every key exists before the field readers look it up. The last test
            // rejects a transfer whose source and target ids are equal under ordinal comparison.
            if (!HasExactShape(payload) ||
                !TryStableId(payload, "sourceCustomerStableSyncId", out var source) ||
                !TryRevision(payload, "sourceExpectedCustomerRevision", out var sourceRevision) ||
                !TryStableId(payload, "targetCustomerStableSyncId", out var target) ||
                !TryRevision(payload, "targetExpectedCustomerRevision", out var targetRevision) ||
                !TryAmount(payload, out var amount) ||
                !TryRequiredText(payload, "description", 200, out var description) ||
                !TryOptionalText(payload, "reference", 100, out var reference) ||
                string.Equals(source, target, StringComparison.Ordinal))
            {
                return false;
            }

            command = new HybridEdgePosCustomerBalanceTransferCommandV1(
                source, sourceRevision, target, targetRevision,
                amount, description, reference);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
                                           KeyNotFoundException or FormatException or OverflowException)
        {
            // Exceptions from the JSON accessors or the normalizers become a false result;
            // exception types not listed still propagate.
            command = null;
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // Anonymous-object members are written in ordinal key order, and a null Reference is
        // serialized as JSON null by the default serializer options.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            amount = Amount,
            description = Description,
            reference = Reference,
            sourceCustomerStableSyncId = SourceCustomerStableSyncId,
            sourceExpectedCustomerRevision = SourceExpectedCustomerRevision,
            targetCustomerStableSyncId = TargetCustomerStableSyncId,
            targetExpectedCustomerRevision = TargetExpectedCustomerRevision
        });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            // The intermediate buffer is cleared in the finally block whether canonicalization
            // succeeds or throws.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Rejects duplicate keys as well as missing or extra ones: seven names with amount twice and
    /// reference missing pass the length test but fail the Distinct count.
    /// </summary>
    private static bool HasExactShape(JsonElement payload) =>
        payload.ValueKind == JsonValueKind.Object &&
        payload.EnumerateObject().Select(static property => property.Name).ToArray() is var names &&
        names.Length == ExactPropertyNames.Length &&
        names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
        names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal));

    private static bool TryStableId(JsonElement payload, string propertyName, out string value)
    {
        value = null!;
        if (!payload.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            // The id is accepted only if normalization leaves it unchanged, so an id the
            // normalizer would alter is rejected rather than corrected; an ArgumentException from
            // the normalizer also gives false.
            value = PosCustomerContactV1.NormalizeStableId(raw, propertyName);
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null!;
            return false;
        }
    }

    private static bool TryRevision(JsonElement payload, string propertyName, out long value)
    {
        value = 0;
        // Accepts integers from 1 through long.MaxValue minus 1; a fractional number, or one
        // outside the Int64 range, fails TryGetInt64.
        return payload.TryGetProperty(propertyName, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt64(out value) &&
               value is > 0 and < long.MaxValue;
    }

    private static bool TryAmount(JsonElement payload, out decimal value)
    {
        value = 0m;
        // The amount must be above zero and at most 999,999,999.99, with at most two decimal
        // places as stored: 10.25 has scale 2 and passes, while 10.255 has scale 3 and is
        // rejected.
        return payload.TryGetProperty("amount", out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetDecimal(out value) &&
               value is > 0m and <= 999_999_999.99m &&
               Scale(value) <= 2;
    }

    private static bool TryRequiredText(JsonElement payload, string propertyName, int maximumLength, out string value)
    {
        value = null!;
        if (!payload.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String ||
            property.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            // An empty or all-whitespace description normalizes to null and becomes an
            // ArgumentException, which the catch maps to false. " Rent" normalizes to "Rent",
            // differs from the input and is rejected.
            value = NormalizeOptionalText(raw, maximumLength) ??
                    throw new ArgumentException($"{propertyName} must not be empty.");
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null!;
            return false;
        }
    }

    private static bool TryOptionalText(JsonElement payload, string propertyName, int maximumLength, out string? value)
    {
        value = null;
        // The reference key must be present, and absence is expressed only by JSON null, which
        // succeeds with a null value. An empty or whitespace-only string normalizes to null and is
        // rejected.
        if (!payload.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (property.ValueKind != JsonValueKind.String || property.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = NormalizeOptionalText(raw, maximumLength);
            return value is not null && string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static string? NormalizeOptionalText(string value, int maximumLength)
    {
        // Trims, then composes to Unicode NFC. The length limit applies to the result in UTF-16
        // code units, and any remaining control character, such as an inner tab or newline,
        // throws.
        var normalized = value.Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length == 0)
        {
            return null;
        }
        if (normalized.Length > maximumLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The text is invalid.");
        }
        return normalized;
    }

    /// <summary>
    /// Reads the decimal's scale from bits 16 to 23 of the flags element returned by GetBits; for
    /// 12.34m this is 2.
    /// </summary>
    private static int Scale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0xFF;
}
