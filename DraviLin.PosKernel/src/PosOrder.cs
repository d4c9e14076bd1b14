/*
 * Immutable records carry the data for creating a point-of-sale order: type, table, line items,
 * applied campaigns, and optional customer, notes, take-away name, delivery, initial preparation
 * status and scheduled time. The last four optional members are left out of serialized JSON when
 * null, while a null customer or notes is still written.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

/// <summary>
/// Access validity/authorization must be checked by the caller before calling this.
/// </summary>
public sealed record PosOrderCreateCommand(
    string OrderType,
    string TableStableSyncId,
    ImmutableArray<PosOrderItemCreateCommand> Items,
    ImmutableArray<string> AppliedCampaignStableSyncIds,
    string? CustomerStableSyncId = null,
    string? Notes = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TakeAwayDisplayName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PosOrderDeliveryCreateCommand? Delivery = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RequestedInitialPreparationStatus = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ScheduledForUtc = null);

/// <summary>
/// Every delivery field is nullable, and the whole object is omitted from the order's JSON when
/// Delivery is null.
/// </summary>
public sealed record PosOrderDeliveryCreateCommand(
    string? AddressLine1,
    string? AddressLine2,
    string? District,
    string? City,
    string? PostalCode,
    string? DeliveryNotes,
    int? EstimatedDeliveryMinutes,
    string? PaymentMethod);
