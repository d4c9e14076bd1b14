/*
 * Builds immutable, validated JSON projections of a delivery order and its delivery details for
 * the floor screen. Each constructor is the JSON constructor, so deserialization runs the same
 * checks as direct construction. Text, sync ids and timestamps go through helpers on
 * PosFloorScreenDeliveryReadContractV1 and PosBundleContractGuardV1, and any failed check throws
 * ArgumentException. The order may carry one details record, whose OrderId must equal the order's
 * Id.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped, so extra fields in a
/// payload surface as errors.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenDeliveryOrderV1
{
    /// <summary>
    /// Ceiling passed with finalAmount to ValidateNonNegative.
    /// </summary>
    private const decimal MaximumMoney = 999_999_999.99m;

    [JsonConstructor]
    public PosFloorScreenDeliveryOrderV1(
        int id,
        string syncId,
        string orderSyncId,
        string orderNumber,
        string orderType,
        string status,
        string? customerName,
        string? customerPhone,
        decimal finalAmount,
        int businessId,
        int version,
        bool isPrePaid,
        DateTimeOffset createdAt,
        DateTimeOffset? updatedAt,
        PosFloorScreenDeliveryDetailsV1 deliveryDetails,
        DateTimeOffset? scheduledForUtc = null,
        bool hasWaitingItems = false)
    {
        // The integer and order-type checks run before any normalization. The order type must
        // match "Delivery" exactly under ordinal comparison, so "delivery" is rejected.
        if (id <= 0
            || businessId <= 0
            || version <= 0
            || !string.Equals(orderType, "Delivery", StringComparison.Ordinal))
        {
            throw new ArgumentException("Delivery-order projection data is invalid.");
        }

        SyncId = PosBundleContractGuardV1.NormalizeSyncId(syncId, nameof(syncId));
        OrderSyncId = PosBundleContractGuardV1.NormalizeSyncId(orderSyncId, nameof(orderSyncId));
        // Both ids are compared after NormalizeSyncId, so the ordinal comparison sees the
        // normalized forms rather than the raw inputs.
        if (!string.Equals(SyncId, OrderSyncId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Delivery-order stable identities must agree.",
                nameof(orderSyncId));
        }

        Id = id;
        OrderNumber = PosFloorScreenDeliveryReadContractV1.RequiredText(orderNumber, 200, nameof(orderNumber));
        // Stored as given, because the earlier check already limits it to "Delivery".
        OrderType = orderType;
        Status = PosFloorScreenDeliveryReadContractV1.RequiredText(status, 50, nameof(status));
        CustomerName = PosFloorScreenDeliveryReadContractV1.OptionalText(customerName, 200, nameof(customerName));
        CustomerPhone = PosFloorScreenDeliveryReadContractV1.OptionalText(customerPhone, 64, nameof(customerPhone));
        FinalAmount = PosBundleContractGuardV1.ValidateNonNegative(finalAmount, MaximumMoney, nameof(finalAmount));
        BusinessId = businessId;
        Version = version;
        IsPrePaid = isPrePaid;
        CreatedAt = PosFloorScreenDeliveryReadContractV1.RequiredUtc(createdAt, nameof(createdAt));
        UpdatedAt = PosFloorScreenDeliveryReadContractV1.OptionalUtc(updatedAt, nameof(updatedAt));
        // Compares against the normalized CreatedAt, and equal times are allowed. For example,
        // created 10:00Z and updated 09:59Z throws, while updated 10:00Z passes.
        if (UpdatedAt is { } updated && updated < CreatedAt)
        {
            throw new ArgumentException("Delivery-order update time cannot precede creation.", nameof(updatedAt));
        }

        // A null deliveryDetails passes this check and leaves DeliveryDetails null. Otherwise the
        // ids must match: order id 42 with details OrderId 41 throws.
        if (deliveryDetails is not null && deliveryDetails.OrderId != id)
        {
            throw new ArgumentException("Delivery details do not belong to the projected order.", nameof(deliveryDetails));
        }

        DeliveryDetails = deliveryDetails;
        ScheduledForUtc = PosFloorScreenDeliveryReadContractV1.OptionalUtc(scheduledForUtc, nameof(scheduledForUtc));
        HasWaitingItems = hasWaitingItems;
    }

    public int Id { get; }
    public string SyncId { get; }
    public string OrderSyncId { get; }
    public string OrderNumber { get; }
    public string OrderType { get; }
    public string Status { get; }
    public string? CustomerName { get; }
    public string? CustomerPhone { get; }
    public decimal FinalAmount { get; }
    public int BusinessId { get; }
    public int Version { get; }
    public bool IsPrePaid { get; }

    /// <summary>
    /// CreatedAt is read and written through the canonical UTC converter.
    /// </summary>
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CreatedAt { get; }

    /// <summary>
    /// When UpdatedAt is null it is left out of the written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? UpdatedAt { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PosFloorScreenDeliveryDetailsV1? DeliveryDetails { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ScheduledForUtc { get; }

    /// <summary>
    /// False is the default, so the property is written only when true. When it is missing on read,
    /// the constructor default of false applies, so a round trip keeps the value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasWaitingItems { get; }

}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScreenDeliveryDetailsV1
{
    [JsonConstructor]
    public PosFloorScreenDeliveryDetailsV1(
        int orderId,
        string? addressLine1,
        string? addressLine2,
        string? district,
        string? city,
        string? postalCode,
        double? latitude,
        double? longitude,
        int? courierId,
        string? courierUserId,
        string? courierName,
        string? deliveryNotes,
        DateTimeOffset? estimatedDeliveryTime,
        DateTimeOffset? deliveredAt,
        string? deliveryStatus,
        bool isDeliveryWorkflowBypassed,
        bool isActuallyDeliveredToCustomer,
        string? paymentMethod)
    {
        // The pattern only matches a value, so a null courierId passes, while 0 or a negative id
        // throws.
        if (orderId <= 0 || courierId is <= 0)
        {
            throw new ArgumentException("Delivery-details projection data is invalid.");
        }

        OrderId = orderId;
        AddressLine1 = PosFloorScreenDeliveryReadContractV1.OptionalText(addressLine1, 255, nameof(addressLine1));
        AddressLine2 = PosFloorScreenDeliveryReadContractV1.OptionalText(addressLine2, 255, nameof(addressLine2));
        District = PosFloorScreenDeliveryReadContractV1.OptionalText(district, 100, nameof(district));
        City = PosFloorScreenDeliveryReadContractV1.OptionalText(city, 100, nameof(city));
        PostalCode = PosFloorScreenDeliveryReadContractV1.OptionalText(postalCode, 20, nameof(postalCode));
        // Latitude and longitude are validated separately by calls that each take one coordinate,
        // so these lines do not require both to be present together.
        Latitude = PosBundleContractGuardV1.ValidateLatitude(latitude, nameof(latitude));
        Longitude = PosBundleContractGuardV1.ValidateLongitude(longitude, nameof(longitude));
        CourierId = courierId;
        // The courier user id is normalized like the order sync ids, but null is permitted.
        CourierUserId = PosBundleContractGuardV1.NormalizeOptionalSyncId(courierUserId, nameof(courierUserId));
        CourierName = PosFloorScreenDeliveryReadContractV1.OptionalText(courierName, 100, nameof(courierName));
        DeliveryNotes = PosFloorScreenDeliveryReadContractV1.OptionalText(deliveryNotes, 1000, nameof(deliveryNotes));
        EstimatedDeliveryTime = PosFloorScreenDeliveryReadContractV1.OptionalUtc(
            estimatedDeliveryTime,
            nameof(estimatedDeliveryTime));
        DeliveredAt = PosFloorScreenDeliveryReadContractV1.OptionalUtc(deliveredAt, nameof(deliveredAt));
        DeliveryStatus = PosFloorScreenDeliveryReadContractV1.OptionalText(
            deliveryStatus,
            50,
            nameof(deliveryStatus));
        IsDeliveryWorkflowBypassed = isDeliveryWorkflowBypassed;
        // Derived from the already normalized DeliveryStatus. The result is true only when the
        // workflow is not bypassed and the status equals "Delivered" ignoring case. Examples: not
        // bypassed with "delivered" gives true, bypassed with "Delivered" gives false, and a null
        // status gives false.
        var derivedDeliveredToCustomer = !isDeliveryWorkflowBypassed
                                         && string.Equals(DeliveryStatus, "Delivered", StringComparison.OrdinalIgnoreCase);
        // The caller's flag must equal the derived value, so a payload with bypassed true, status
        // "Delivered" and flag true throws.
        if (isActuallyDeliveredToCustomer != derivedDeliveredToCustomer)
        {
            throw new ArgumentException(
                "Delivery completion presentation is not canonical.",
                nameof(isActuallyDeliveredToCustomer));
        }

        // At this point the stored flag is known to equal the derived value.
        IsActuallyDeliveredToCustomer = isActuallyDeliveredToCustomer;
        PaymentMethod = PosFloorScreenDeliveryReadContractV1.OptionalText(
            paymentMethod,
            50,
            nameof(paymentMethod));
    }

    public int OrderId { get; }
    public string? AddressLine1 { get; }
    public string? AddressLine2 { get; }
    public string? District { get; }
    public string? City { get; }
    public string? PostalCode { get; }
    public double? Latitude { get; }
    public double? Longitude { get; }
    public int? CourierId { get; }
    public string? CourierUserId { get; }
    public string? CourierName { get; }
    public string? DeliveryNotes { get; }

    /// <summary>
    /// A null estimate is omitted from the JSON. Nullable text fields without this attribute are
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? EstimatedDeliveryTime { get; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? DeliveredAt { get; }

    public string? DeliveryStatus { get; }
    public bool IsDeliveryWorkflowBypassed { get; }
    public bool IsActuallyDeliveredToCustomer { get; }
    public string? PaymentMethod { get; }

}
