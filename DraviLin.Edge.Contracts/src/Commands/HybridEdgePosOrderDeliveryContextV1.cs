/*
 * Builds an immutable delivery context for an order from raw text fields. Each field is trimmed
 * and NFC-normalized, blank optional fields become null, and per-field length limits and a minutes
 * range are enforced. Instances come only from Create, since the constructor is private, so every
 * instance holds values that passed these checks.
 */
using System.Text;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Stores optional delivery presentation data for an order.
/// </summary>
public sealed record HybridEdgePosOrderDeliveryContextV1
{
    private HybridEdgePosOrderDeliveryContextV1(
        string addressLine1,
        string? addressLine2,
        string? district,
        string? city,
        string? postalCode,
        string? deliveryNotes,
        int? estimatedDeliveryMinutes,
        string? paymentMethod)
    {
        AddressLine1 = addressLine1;
        AddressLine2 = addressLine2;
        District = district;
        City = city;
        PostalCode = postalCode;
        DeliveryNotes = deliveryNotes;
        EstimatedDeliveryMinutes = estimatedDeliveryMinutes;
        PaymentMethod = paymentMethod;
    }

    public string AddressLine1 { get; }
    public string? AddressLine2 { get; }
    public string? District { get; }
    public string? City { get; }
    public string? PostalCode { get; }
    public string? DeliveryNotes { get; }
    public int? EstimatedDeliveryMinutes { get; }
    public string? PaymentMethod { get; }

    public static HybridEdgePosOrderDeliveryContextV1 Create(
        string addressLine1,
        string? addressLine2,
        string? district,
        string? city,
        string? postalCode,
        string? deliveryNotes,
        int? estimatedDeliveryMinutes,
        string? paymentMethod)
    {
        var requiredAddress = RequiredText(addressLine1, 255, nameof(addressLine1));
        var optionalAddress = OptionalText(addressLine2, 255, nameof(addressLine2));
        var optionalDistrict = OptionalText(district, 100, nameof(district));
        var optionalCity = OptionalText(city, 100, nameof(city));
        var optionalPostalCode = OptionalText(postalCode, 20, nameof(postalCode));
        var optionalNotes = OptionalText(deliveryNotes, 1000, nameof(deliveryNotes));
        // When given, the minutes must run from 1 to 1440, which is one full day, so 0 or 1441
        // throws.
        if (estimatedDeliveryMinutes is not null and
            (< 1 or > 1440))
        {
            throw new ArgumentOutOfRangeException(nameof(estimatedDeliveryMinutes));
        }

        return new HybridEdgePosOrderDeliveryContextV1(
            requiredAddress,
            optionalAddress,
            optionalDistrict,
            optionalCity,
            optionalPostalCode,
            optionalNotes,
            estimatedDeliveryMinutes,
            OptionalText(paymentMethod, 50, nameof(paymentMethod)));
    }

    /// <summary>
    /// OptionalText turns null, empty or whitespace-only input into null, and this method turns
    /// that null into an ArgumentException.
    /// </summary>
    private static string RequiredText(string? value, int maximumLength, string name)
        => OptionalText(value, maximumLength, name) ?? throw new ArgumentException(
            "A delivery address is required.",
            name);

    private static string? OptionalText(string? value, int maximumLength, string name)
    {
        if (value is null)
        {
            return null;
        }

        // Trimming comes before composition, and length is counted afterwards, so "e" followed by
        // a combining acute accent counts as one character.
        var normalized = value.Trim().Normalize(NormalizationForm.FormC);
        if (normalized.Length == 0)
        {
            return null;
        }

        // A control character anywhere in the text throws, such as a tab or newline inside the
        // notes; Trim has already removed leading or trailing tabs and newlines.
        if (normalized.Length > maximumLength || normalized.Any(char.IsControl))
        {
            throw new ArgumentException("The delivery value is invalid.", name);
        }

        return normalized;
    }
}
