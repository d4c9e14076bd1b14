/*
 * Defines the command that creates a POS customer and converts it to and from JSON. TryParse
 * accepts only an object with exactly the six expected keys, where every string is already in the
 * form the PosCustomerContactV1 normalizers return. It rejects, rather than repairs, anything
 * else. CreateCanonicalPayload writes the same six keys and passes them to CanonicalJsonV1, so a
 * parsed command re-serializes from the same field values.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Yeni müşteri kaydı komutu. Kanonik yükü sabit bir alan kümesinden oluşur.
/// </summary>
public sealed record HybridEdgePosCustomerCreateCommandV1(
    string CustomerStableSyncId,
    string Name,
    string? Phone,
    string? Email,
    string? Address,
    bool IsActive)
{
    public const int CurrentContractVersion = 1;

    public const string CurrentContractName = "pos-customer-create-v1";

    public const string CurrentEngineVersion = "pos-customer-create-kernel-v1";

    /// <summary>
    /// Exact six-key shape with every value already in its normalized form; false otherwise.
    /// </summary>
    public static bool TryParse(JsonElement payload, out HybridEdgePosCustomerCreateCommandV1? command)
    {
        command = null;
        try
        {
            // Each helper returns false instead of throwing on a bad value, and the first failure
            // ends parsing with command left null.
            if (!HasExactShape(payload)
                || !TryCanonicalStableId(payload, "customerStableSyncId", out var customerStableSyncId)
                || !TryRequiredText(payload, "name", PosCustomerContactV1.MaximumNameLength, out var name)
                || !TryOptionalText(payload, "phone", PosCustomerContactV1.MaximumPhoneLength, out var phone)
                || !TryEmail(payload, out var email)
                || !TryOptionalText(payload, "address", PosCustomerContactV1.MaximumAddressLength, out var address)
                || !payload.TryGetProperty("isActive", out var isActive)
                || isActive.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            command = new HybridEdgePosCustomerCreateCommandV1(
                customerStableSyncId!, name!, phone, email, address, isActive.GetBoolean());
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public byte[] CreateCanonicalPayload()
    {
        // The names are the camelCase ExactPropertyNames that TryParse reads back.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                address = Address,
                customerStableSyncId = CustomerStableSyncId,
                email = Email,
                isActive = IsActive,
                name = Name,
                phone = Phone,
            });
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(bytes);
        }
        finally
        {
            // The intermediate bytes hold the customer's contact data. They are zeroed even if
            // canonicalization throws, and only the canonical copy is returned.
            CryptographicOperations.ZeroMemory(bytes.AsSpan());
        }
    }

    private static readonly string[] ExactPropertyNames =
        { "address", "customerStableSyncId", "email", "isActive", "name", "phone" };

    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        // Example: an object with "name" twice and no "phone" has six names but five distinct
        // ones, so it fails even though the count matches.
        var names = payload.EnumerateObject().Select(property => property.Name).ToArray();
        return names.Length == ExactPropertyNames.Length
            && names.Distinct(StringComparer.Ordinal).Count() == names.Length
            && names.All(name => ExactPropertyNames.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryCanonicalStableId(JsonElement payload, string propertyName, out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeStableId(raw, propertyName);
            // The value must already be normalized: if the normalizer changes anything, the input
            // is rejected, so the parsed value is exactly what was sent.
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryRequiredText(JsonElement payload, string propertyName, int maximumLength, out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element)
            || element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeRequiredText(raw, maximumLength, propertyName);
            return string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryOptionalText(JsonElement payload, string propertyName, int maximumLength, out string? value)
    {
        value = null;
        if (!payload.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        // A JSON null means no value and is accepted, but the key itself must still be present.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeOptionalText(raw, maximumLength, propertyName);
            // A string that the normalizer turns into null is rejected, so absence must be sent as
            // JSON null, never as a string.
            return value is not null && string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }

    private static bool TryEmail(JsonElement payload, out string? value)
    {
        value = null;
        if (!payload.TryGetProperty("email", out var element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeEmail(raw);
            // Same rules as TryOptionalText, but using the email normalizer with no length
            // argument.
            return value is not null && string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            value = null;
            return false;
        }
    }
}
