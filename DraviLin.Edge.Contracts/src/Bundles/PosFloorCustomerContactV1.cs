/*
 * Carries optional contact and delivery details tied to one order sync id. Each text field goes
 * through ValidateOptionalText with its own length cap. The coordinates are checked one by one and
 * then as a pair, so a caller can omit all location data but never half of it. JSON input goes
 * through the same constructor, so these rules hold for deserialized values too.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail rather than being dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorCustomerContactV1
{
    public PosFloorCustomerContactV1(
        string orderSyncId,
        string? customerSyncId,
        string? displayName,
        string? phone,
        string? addressLine1,
        string? addressLine2,
        string? district,
        string? city,
        string? postalCode,
        double? latitude,
        double? longitude,
        string? deliveryNotes)
    {
        OrderSyncId = PosBundleContractGuardV1.NormalizeSyncId(orderSyncId, nameof(orderSyncId));
        CustomerSyncId = PosBundleContractGuardV1.NormalizeOptionalSyncId(customerSyncId, nameof(customerSyncId));
        DisplayName = PosBundleContractGuardV1.ValidateOptionalText(displayName, 200, nameof(displayName));
        Phone = PosBundleContractGuardV1.ValidateOptionalText(phone, 32, nameof(phone));
        AddressLine1 = PosBundleContractGuardV1.ValidateOptionalText(addressLine1, 255, nameof(addressLine1));
        AddressLine2 = PosBundleContractGuardV1.ValidateOptionalText(addressLine2, 255, nameof(addressLine2));
        District = PosBundleContractGuardV1.ValidateOptionalText(district, 100, nameof(district));
        City = PosBundleContractGuardV1.ValidateOptionalText(city, 100, nameof(city));
        PostalCode = PosBundleContractGuardV1.ValidateOptionalText(postalCode, 20, nameof(postalCode));
        Latitude = PosBundleContractGuardV1.ValidateLatitude(latitude, nameof(latitude));
        Longitude = PosBundleContractGuardV1.ValidateLongitude(longitude, nameof(longitude));
        // This runs on the already checked values. A latitude of 12.5 with a null longitude throws
        // here, while both null or both present passes. The error names longitude whichever side
        // is missing.
        if (Latitude.HasValue != Longitude.HasValue)
        {
            throw new ArgumentException("Latitude and longitude must be supplied together.", nameof(longitude));
        }

        // Notes are validated after the coordinate pair check, so a mismatched pair is reported
        // before any problem with the notes.
        DeliveryNotes = PosBundleContractGuardV1.ValidateOptionalText(deliveryNotes, 1000, nameof(deliveryNotes));
    }

    public string OrderSyncId { get; }
    public string? CustomerSyncId { get; }
    public string? DisplayName { get; }
    public string? Phone { get; }
    public string? AddressLine1 { get; }
    public string? AddressLine2 { get; }
    public string? District { get; }
    public string? City { get; }
    public string? PostalCode { get; }
    public double? Latitude { get; }
    public double? Longitude { get; }
    public string? DeliveryNotes { get; }
}
