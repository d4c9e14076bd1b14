using DraviLin.Shared.Models;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.DTOs.Tables.Responses;

/// <summary>
/// Option on an active table-board order item.
/// </summary>
public sealed class TableBoardOrderItemOptionDto
{
    public int Id { get; init; }
    public int OrderItemId { get; init; }
    public int ProductOptionId { get; init; }
    /// <summary>
    /// Both sync ids are nullable, so the option may be matched by ProductOptionId alone when they
    /// are absent.
    /// </summary>
    public Guid? ProductOptionSyncId { get; init; }
    public Guid? OptionSyncId { get; init; }
    public string OptionName { get; init; } = string.Empty;
    public decimal ExtraPrice { get; init; }
    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// Courier/payment details for a delivery order on the table board.
/// </summary>
public sealed class TableBoardDeliveryDetailsDto
{
    /// <summary>
    /// Order the delivery details belong to; one instance describes one delivery order.
    /// </summary>
    public int OrderId { get; init; }
    public int? CourierId { get; init; }
    public Guid? CourierUserId { get; init; }
    public string? CourierName { get; init; }
    public string? DeliveryStatus { get; init; }
    /// <summary>
    /// True when the order skipped the courier workflow, so DeliveryStatus may not reflect a real
    /// hand-over.
    /// </summary>
    public bool IsDeliveryWorkflowBypassed { get; init; }
    public bool IsActuallyDeliveredToCustomer { get; init; }
    public string? PaymentMethod { get; init; }
}

/// <summary>
/// Table-board row: a table plus the state of its active order, if any.
/// </summary>
public class TableWithStatus : Table
{
    /// <summary>
    /// When false, ActiveOrderId, OrderTotalAmount, TotalPaid and AmountDue stay null as set by
    /// FromTable.
    /// </summary>
    public bool HasActiveOrder { get; set; }
    public int? ActiveOrderId { get; set; }
    public decimal? OrderTotalAmount { get; set; }
    /// <summary>
    /// Total amount paid so far for the active order (cash, card, credit, etc.)
    /// </summary>
    public decimal? TotalPaid { get; set; }
    /// <summary>
    /// Remaining amount to be paid for the active order (OrderTotalAmount - TotalPaid)
    /// null if there is no active order.
    /// </summary>
    public decimal? AmountDue { get; set; }
    /// <summary>
    /// Amount returned to the customer after a close-with-refund; 0 otherwise.
    /// </summary>
    public decimal RefundDueAmount { get; set; }
    /// <summary>
    /// Set independently of AmountDue, so a maintainer cannot assume it is derived from AmountDue
    /// being above zero.
    /// </summary>
    public bool HasUnpaidAmount { get; set; } // Indicates if there are any unpaid orders on this table
    public bool IsClosed { get; set; }

    /// <summary>
    /// Any property later added to Table must also be copied here, or it reaches the board with its
    /// default value.
    /// </summary>
    public static TableWithStatus FromTable(Table table)
    {
        // Only the table's own fields are copied here; every active-order field starts at its
        // empty value (no order, null totals, zero refund) until the service layer fills it in.
        return new TableWithStatus
        {
            Id = table.Id,
            Name = table.Name,
            Capacity = table.Capacity,
            IsOccupied = table.IsOccupied,
            IsActive = table.IsActive,
            Status = table.Status,
            AreaId = table.AreaId,
            AreaName = table.AreaName,
            AreaColumns = table.AreaColumns,
            BusinessId = table.BusinessId,
            CreatedAt = table.CreatedAt,
            UpdatedAt = table.UpdatedAt,
            Position = table.Position,
            LastMovedFromTableName = table.LastMovedFromTableName,
            LastMovedAt = table.LastMovedAt,
            // Active order fields are populated separately by service layer
            HasActiveOrder = false,
            ActiveOrderId = null,
            OrderTotalAmount = null,
            TotalPaid = null,
            AmountDue = null,
            RefundDueAmount = 0,
            HasUnpaidAmount = false,
            IsClosed = table.IsClosed,
            OccupancyVersion = table.OccupancyVersion
        };
    }
}
