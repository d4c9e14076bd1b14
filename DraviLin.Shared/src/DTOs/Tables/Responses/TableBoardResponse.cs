/*
 * Builds a table-board snapshot: a list of table cards and a list of orders with their items,
 * stamped with a UTC generation time. FromTable copies a Table model's identity, layout and state
 * into a card, and forces the status to Closed for closed tables. It leaves every occupancy and
 * order-summary field at its default; those fields have public setters, so they can be filled
 * afterwards. Order DTOs keep their platform and daily-number inputs as JSON-ignored backing
 * values and expose derived get-only properties instead, which are written only when non-null.
 * Computed properties are output-only and are not restored when JSON is read back.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using DraviLin.Shared.Constants;
using DraviLin.Shared.Models;
using DraviLin.Shared.Orders;

namespace DraviLin.Shared.DTOs.Tables.Responses;

public sealed class TableBoardResponse
{
    /// <summary>
    /// The default is taken in UTC when the object is constructed. A deserialized payload replaces
    /// it with the sent value through the init accessor.
    /// </summary>
    public DateTime GeneratedAt { get; init; } = DateTime.UtcNow;
    public List<TableBoardTableDto> Tables { get; init; } = new();
    public List<TableBoardOrderDto> Orders { get; init; } = new();
}

public sealed class TableBoardTableDto
{
    public int Id { get; init; }
    /// <summary>
    /// JSON tables.id owner synchronization identity.
    /// </summary>
    public Guid? SyncId { get; init; }
    /// <summary>
    /// Immutable occupying-order sync id for offline order request preconditions.
    /// </summary>
    public Guid? OccupyingOrderSyncId { get; set; }
    /// <summary>
    /// JSON tables.occupancy_version for order request preconditions.
    /// </summary>
    public long OccupancyVersion { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Capacity { get; init; }
    /// <summary>
    /// Unlike the identity fields, this is mutable. FromTable starts it false whatever the table's
    /// state, so occupancy must be set after mapping for it to show.
    /// </summary>
    public bool IsOccupied { get; set; }
    public bool IsActive { get; init; }
    public bool IsClosed { get; init; }
    /// <summary>
    /// FromTable writes Closed here for any closed table; otherwise it copies the table's own
    /// status.
    /// </summary>
    public string? Status { get; set; }
    public int? AreaId { get; init; }
    public string? AreaName { get; init; }
    public int? AreaColumns { get; init; }
    public int BusinessId { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public int Position { get; init; }
    public string? LastMovedFromTableName { get; init; }
    public DateTime? LastMovedAt { get; init; }
    /// <summary>
    /// From here down, FromTable leaves each field at its default of false, null or zero. A card
    /// built only by FromTable therefore reports no active order, no amounts and no open QR
    /// session.
    /// </summary>
    public bool HasActiveOrder { get; set; }
    public int? ActiveOrderId { get; set; }
    public int? CurrentOrderId { get; set; }
    public decimal? OrderTotalAmount { get; set; }
    public decimal? TotalPaid { get; set; }
    public decimal AmountDue { get; set; }
    public decimal ChangeAmount { get; set; }
    public decimal RefundDueAmount { get; set; }
    public bool HasUnpaidAmount { get; set; }
    public bool HasOperationalWork { get; set; }
    public bool KitchenGap { get; set; }
    public bool DeliveryGap { get; set; }
    public int? ElapsedMinutes { get; set; }
    public DateTime? OrderCreatedAt { get; set; }
    public bool HasOpenQrSession { get; set; }

    /// <summary>
    /// Maps one Table into a card by plain field copy. For example, a table with IsClosed true and
    /// Status Occupied yields Status Closed, IsOccupied false and AmountDue 0.
    /// </summary>
    public static TableBoardTableDto FromTable(Table table)
        => new()
        {
            Id = table.Id,
            SyncId = table.SyncId,
            OccupancyVersion = table.OccupancyVersion,
            Name = table.Name,
            Capacity = table.Capacity,
            IsOccupied = false,
            IsActive = table.IsActive,
            IsClosed = table.IsClosed,
            Status = table.IsClosed ? "Closed" : table.Status,
            AreaId = table.AreaId,
            AreaName = table.AreaName,
            AreaColumns = table.AreaColumns,
            BusinessId = table.BusinessId,
            CreatedAt = table.CreatedAt,
            UpdatedAt = table.UpdatedAt,
            Position = table.Position,
            LastMovedFromTableName = table.LastMovedFromTableName,
            LastMovedAt = table.LastMovedAt
        };
}

/// <summary>
/// One order on the board. Payment amounts and a few flags are settable after construction, while
/// identity and totals are init-only.
/// </summary>
public sealed class TableBoardOrderDto
{
    public int Id { get; init; }
    public Guid? SyncId { get; init; }
    public string OrderNumber { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to the numeric Id when OrderNumber is null, empty or whitespace, so the result is
    /// never null despite its nullable type. For example, Id 42 with OrderNumber "  " gives "42".
    /// </summary>
    public string? DisplayNumber =>
        string.IsNullOrWhiteSpace(OrderNumber)
            ? Id.ToString()
            : OrderNumber;
    public int BusinessId { get; init; }
    public int? TableId { get; init; }
    public Guid? TableSyncId { get; init; }
    public string? TableName { get; init; }
    public string? TableAreaName { get; init; }
    public string OrderType { get; init; } = "DineIn";
    public string? CustomerName { get; init; }
    public int? CustomerId { get; init; }
    public Guid? CustomerSyncId { get; init; }
    public string? OrderSource { get; init; }
    public string Status { get; init; } = "New";
    public bool IsPrePaid { get; set; }
    public decimal TotalAmount { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal? TaxAmount { get; init; }
    public decimal FinalAmount { get; init; }
    public decimal AmountPaid { get; set; }
    public decimal AmountDue { get; set; }
    public decimal? ChangeAmount { get; init; }
    public decimal RefundDueAmount { get; set; }
    /// <summary>
    /// JsonIgnore without a condition hides this both when writing and when reading, so the value
    /// is lost in any JSON round trip. The same holds for the other unconditional JsonIgnore
    /// members below.
    /// </summary>
    [JsonIgnore]
    public decimal RemainingReturnCapacity { get; set; }
    [JsonIgnore]
    public DateTime? LatestActivePaymentAt { get; init; }
    [JsonIgnore]
    public DateTime? LatestCancellationAt { get; init; }
    public int Version { get; init; }
    /// <summary>
    /// Omitted from the JSON when null, rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? GuestCount { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? ScheduledForUtc { get; init; }
    [JsonIgnore]
    public DateOnly? DailyBusinessDateValue { get; init; }
    [JsonIgnore]
    public string? DailyLaneValue { get; init; }
    [JsonIgnore]
    public int? DailySeqValue { get; init; }
    /// <summary>
    /// Produced only when a daily sequence exists. The lane is passed on unchanged, even when null,
    /// and DailyOrderNumberText decides the resulting text.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyOrderNumber
        => DailySeqValue is { } sequence
            ? DailyOrderNumberText.Number(DailyLaneValue, sequence)
            : null;
    /// <summary>
    /// Needs both the sequence and the business date; a date without a sequence still yields null.
    /// The invariant culture keeps the yyyy-MM-dd digits and separators independent of the thread
    /// culture.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyBusinessDate
        => DailySeqValue.HasValue && DailyBusinessDateValue.HasValue
            ? DailyBusinessDateValue.Value.ToString(
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture)
            : null;
    /// <summary>
    /// WhenWritingDefault drops the flag when it is false, so only true is ever written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasWaitingItems { get; init; }
    [JsonIgnore]
    public string? PlatformSourceValue { get; init; }
    [JsonIgnore]
    public string? PlatformExternalOrderIdValue { get; init; }
    [JsonIgnore]
    public string? PlatformOrderDataValue { get; init; }
    [JsonIgnore]
    public string? PlatformFulfilmentValue { get; init; }
    [JsonIgnore]
    public string? PlatformCollectionValue { get; init; }
    /// <summary>
    /// Non-null only when AcceptedFoodPlatformChannel accepts the order source, external id and
    /// platform source. In that case a BrandChannel read from the raw platform data wins; if the
    /// data has none, the accepted channel is returned.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformOrderChannel
        => PlatformOrderIdentity.AcceptedFoodPlatformChannel(
            OrderSource,
            PlatformExternalOrderIdValue,
            PlatformSourceValue) is { } channel
                ? PlatformOrderFacts.Read(
                    PlatformOrderDataValue).BrandChannel ?? channel
                : null;
    /// <summary>
    /// Gated on PlatformOrderChannel, so it is null for any order without an accepted channel.
    /// PlatformOrderFacts.Read runs again on each access, both here and in the properties below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformDisplayCode
        => PlatformOrderChannel is null
            ? null
            : PlatformOrderFacts.Read(
                PlatformOrderDataValue).DisplayCode;
    /// <summary>
    /// A stored fulfilment value takes precedence. The value parsed from the platform data is used
    /// only when the stored one is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformFulfilment
        => PlatformOrderChannel is not null
            ? PlatformFulfilmentValue
                ?? PlatformOrderFacts.Read(
                    PlatformOrderDataValue).Fulfilment
            : null;
    /// <summary>
    /// Uses the same precedence as PlatformFulfilment: the stored value first, then the parsed
    /// value. It is null for orders without an accepted channel.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlatformCollection
        => PlatformOrderChannel is not null
            ? PlatformCollectionValue
                ?? PlatformOrderFacts.Read(
                    PlatformOrderDataValue).Collection
            : null;
    /// <summary>
    /// The == comparison is ordinal and case-sensitive, so only the exact courier-pays text
    /// matches. Because PlatformCollection is null without an accepted channel, orders without one
    /// never carry this amount.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? CourierPaysAmount
        => PlatformCollection == "courier-pays"
            ? PlatformOrderFacts.Read(
                PlatformOrderDataValue).CourierPays
            : null;
    public string? Notes { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public DateTime? CancelledAt { get; init; }
    public DateTime? RefundedAt { get; init; }
    public string? RefundReason { get; init; }
    public bool HasCustomerAccountCharge { get; init; }
    public bool IsCustomerAccountChargeFullyPaid { get; init; }
    public decimal CustomerAccountChargeAmount { get; init; }
    /// <summary>
    /// Nullable and omitted when null, so it can be absent independently of
    /// HasCustomerAccountCharge, which is always written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? HasActiveCustomerAccountCharge { get; set; }
    /// <summary>
    /// Omitted when null, but an empty list is still written as an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? CustomerAccountSettlementPaymentSourceOperationIds
    { get; set; }
    public bool HasOperationalWork { get; init; }
    public bool KitchenGap { get; init; }
    public bool DeliveryGap { get; init; }
    public string? DeliveryPaymentMethod { get; init; }
    public TableBoardDeliveryDetailsDto? DeliveryDetails { get; init; }
    /// <summary>
    /// Immutable accepted orders.create receipt required before success markers for this
    /// bootstrap overlay become complete and carried forward unchanged.
    /// </summary>
    public TableBoardOperationalPredecessorReceiptDto?
        OperationalPredecessor { get; set; }
    /// <summary>
    /// Starts as an empty list, so items can be added without a null check.
    /// </summary>
    public List<TableBoardOrderItemDto> Items { get; init; } = new();
}

/// <summary>
/// Every receipt field is init-only. The order's OperationalPredecessor reference can be replaced,
/// but a built receipt cannot be changed.
/// </summary>
public sealed class TableBoardOperationalPredecessorReceiptDto
{
    public Guid OperationId { get; init; }
    public Guid ReceiptId { get; init; }
    public Guid AggregateId { get; init; }
    public long ResultingAggregateVersion { get; init; }
    public string ResultSha256 { get; init; } = string.Empty;
}

public sealed class TableBoardOrderItemDto
{
    public int Id { get; init; }
    public Guid? SyncId { get; init; }
    public int OrderId { get; init; }
    public int Version { get; init; }
    public int? ProductId { get; init; }
    public Guid? ProductSyncId { get; init; }
    public int? ProductVariantId { get; init; }
    public Guid? ProductVariantSyncId { get; init; }
    public Guid? VariantSyncId { get; init; }
    public string? VariantName { get; init; }
    public string ProductName { get; init; } = string.Empty;
    /// <summary>
    /// Quantities are decimal, so fractional amounts such as 0.5 can be represented. QuantityPaid
    /// is tracked separately from Quantity.
    /// </summary>
    public decimal Quantity { get; init; }
    public decimal QuantityPaid { get; init; }
    public decimal UnitPrice { get; init; }
    public decimal TotalPrice { get; init; }
    public decimal ExtraCharge { get; init; }
    public string? Notes { get; init; }
    public OrderItemPreparationStatus PreparationStatus { get; init; }
    public bool IsPreparationWorkflowBypassed { get; init; }
    public string Status { get; init; } = string.Empty;
    public int? MenuId { get; init; }
    public Guid? MenuSyncId { get; init; }
    public int? MenuInstance { get; init; }
    public Guid? MenuItemSyncId { get; init; }
    public int? MenuItemInstanceIndex { get; init; }
    public string? MenuItemSelectionType { get; init; }
    public int? MenuChoiceGroupId { get; init; }
    public string? MenuChoiceGroupName { get; init; }
    public List<TableBoardOrderItemOptionDto> Options { get; init; } = new();
    public DateTime CreatedAt { get; init; }
}
