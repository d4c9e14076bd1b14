/*
 * Holds the optional phone, delivery address and delivery notes copied onto a POS order, each
 * normalized and length-capped by PosCustomerContactV1.NormalizeOptionalText. The constructor
 * normalizes on every construction path, including System.Text.Json deserialization, which also
 * refuses unknown members. TryParse is a stricter manual path: all three keys must be present with
 * no extras or duplicates, and each may be null. A string is accepted there only when
 * normalization returns it unchanged. Validate rechecks the current values and throws for any
 * value the normalizer rejects.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// During deserialization, unknown JSON members cause an error instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record HybridEdgePosOrderCustomerContactSnapshotV1
{
    /// <summary>
    /// These per-field limits are passed to the normalizer, and both parsing and Validate use the
    /// same values.
    /// </summary>
    public const int MaximumPhoneLength = 20;
    public const int MaximumDeliveryAddressLength = 500;
    public const int MaximumDeliveryNotesLength = 1_000;

    private static readonly string[] ExactPropertyNames =
    [
        "deliveryAddress",
        "deliveryNotes",
        "phone"
    ];

    /// <summary>
    /// Stores the normalized values, so the properties can differ from the arguments when
    /// normalization changes them.
    /// </summary>
    [JsonConstructor]
    public HybridEdgePosOrderCustomerContactSnapshotV1(
        string? phone,
        string? deliveryAddress,
        string? deliveryNotes)
    {
        Phone = PosCustomerContactV1.NormalizeOptionalText(
            phone,
            MaximumPhoneLength,
            nameof(phone));
        DeliveryAddress = PosCustomerContactV1.NormalizeOptionalText(
            deliveryAddress,
            MaximumDeliveryAddressLength,
            nameof(deliveryAddress));
        DeliveryNotes = PosCustomerContactV1.NormalizeOptionalText(
            deliveryNotes,
            MaximumDeliveryNotesLength,
            nameof(deliveryNotes));
    }

    public string? Phone { get; }
    public string? DeliveryAddress { get; }
    public string? DeliveryNotes { get; }

    /// <summary>
    /// Returns false and a null snapshot instead of throwing for the listed exception types.
    /// </summary>
    public static bool TryParse(
        JsonElement payload,
        out HybridEdgePosOrderCustomerContactSnapshotV1? snapshot)
    {
        snapshot = null;

        try
        {
            if (!HasExactShape(payload)
                || !TryOptionalText(payload, "phone", MaximumPhoneLength, out var phone)
                || !TryOptionalText(
                    payload,
                    "deliveryAddress",
                    MaximumDeliveryAddressLength,
                    out var deliveryAddress)
                || !TryOptionalText(
                    payload,
                    "deliveryNotes",
                    MaximumDeliveryNotesLength,
                    out var deliveryNotes))
            {
                return false;
            }

            snapshot = new HybridEdgePosOrderCustomerContactSnapshotV1(
                phone,
                deliveryAddress,
                deliveryNotes);
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or InvalidOperationException
                or KeyNotFoundException
                or FormatException
                or OverflowException)
        {
            snapshot = null;
            return false;
        }
    }

    /// <summary>
    /// The normalized results are discarded, so the method only throws the normalizer's exception
    /// for a field it rejects.
    /// </summary>
    public void Validate()
    {
        PosCustomerContactV1.NormalizeOptionalText(
            Phone,
            MaximumPhoneLength,
            nameof(Phone));
        PosCustomerContactV1.NormalizeOptionalText(
            DeliveryAddress,
            MaximumDeliveryAddressLength,
            nameof(DeliveryAddress));
        PosCustomerContactV1.NormalizeOptionalText(
            DeliveryNotes,
            MaximumDeliveryNotesLength,
            nameof(DeliveryNotes));
    }

    private static bool HasExactShape(JsonElement payload)
    {
        if (payload.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var propertyNames = payload
            .EnumerateObject()
            .Select(static property => property.Name)
            .ToArray();

        // The length check runs first. The duplicate test then catches a case such as a repeated
        // "phone" taking the place of "deliveryNotes".
        return propertyNames.Length == ExactPropertyNames.Length
            && propertyNames.Distinct(StringComparer.Ordinal).Count()
                == propertyNames.Length
            && propertyNames.All(name =>
                ExactPropertyNames.Contains(name, StringComparer.Ordinal));
    }

    private static bool TryOptionalText(
        JsonElement payload,
        string propertyName,
        int maximumLength,
        out string? value)
    {
        value = null;
        // A missing key fails even though the value is optional: the key must be present, and only
        // its value may be null.
        if (!payload.TryGetProperty(propertyName, out var element))
        {
            return false;
        }

        // An explicit null is accepted and leaves value null.
        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (element.ValueKind != JsonValueKind.String
            || element.GetString() is not { } raw)
        {
            return false;
        }

        try
        {
            value = PosCustomerContactV1.NormalizeOptionalText(
                raw,
                maximumLength,
                propertyName);
            // A string that the normalizer maps to null, or changes in any way, is refused, so
            // only text that is already normalized gets through.
            return value is not null
                && string.Equals(value, raw, StringComparison.Ordinal);
        }
        catch (ArgumentException)
        {
            // Over-length or otherwise rejected text surfaces here as an ArgumentException and
            // becomes false.
            value = null;
            return false;
        }
    }
}
