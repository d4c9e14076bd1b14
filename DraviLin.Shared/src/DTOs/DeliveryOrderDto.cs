/*
 * Defines requests for creating delivery orders, either address-only or with line items, along
 * with the item and option shapes. MaxLength attributes cap the text fields. CustomerId and
 * CustomerName are both optional, and AddressLine1 is the only non-nullable address field.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class CreateDeliveryOrderRequest
{
    public int? CustomerId { get; set; }
    [MaxLength(200)]
    public string? CustomerName { get; set; }
    [MaxLength(500)]
    public string AddressLine1 { get; set; } = string.Empty;
    [MaxLength(500)]
    public string? AddressLine2 { get; set; }
    [MaxLength(100)]
    public string? District { get; set; }
    [MaxLength(100)]
    public string? City { get; set; }
    [MaxLength(20)]
    public string? PostalCode { get; set; }
    [MaxLength(1000)]
    public string? DeliveryNotes { get; set; }
}

/// <summary>
/// Repeats every address field of CreateDeliveryOrderRequest and adds timing, payment and items, so
/// any change to the shared address limits must be made in both classes.
/// </summary>
public class CreateDeliveryOrderWithItemsRequest
{
    public int? CustomerId { get; set; }
    [MaxLength(200)]
    public string? CustomerName { get; set; }
    [MaxLength(500)]
    public string AddressLine1 { get; set; } = string.Empty;
    [MaxLength(500)]
    public string? AddressLine2 { get; set; }
    [MaxLength(100)]
    public string? District { get; set; }
    [MaxLength(100)]
    public string? City { get; set; }
    [MaxLength(20)]
    public string? PostalCode { get; set; }
    [MaxLength(1000)]
    public string? DeliveryNotes { get; set; }
    /// <summary>
    /// When the client omits them, delivery is estimated at 45 minutes and the payment method is
    /// the "Kapıda Nakit" label.
    /// </summary>
    public int EstimatedDeliveryMinutes { get; set; } = 45;
    public string PaymentMethod { get; set; } = "Kapıda Nakit";
    public List<DeliveryOrderItemDto> OrderItems { get; set; } = new();
}

public class DeliveryOrderItemDto
{
    public int? ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    /// <summary>
    /// All menu-related fields are nullable, so one item type can describe a plain product line
    /// with those fields empty.
    /// </summary>
    public int? MenuId { get; set; }
    public int? MenuInstance { get; set; }
    public Guid? MenuItemSyncId { get; set; }
    public int? MenuItemInstanceIndex { get; set; }
    public string? MenuItemSelectionType { get; set; }
    public int? MenuChoiceGroupId { get; set; }
    public string? MenuChoiceGroupName { get; set; }
    [MaxLength(200)]
    public string ProductName { get; set; } = string.Empty;
    [MaxLength(200)]
    public string? VariantName { get; set; }
    /// <summary>
    /// UnitPrice, Quantity, TotalPrice and ExtraCharge are set independently; nothing here derives
    /// TotalPrice from the others.
    /// </summary>
    public decimal UnitPrice { get; set; }
    public decimal Quantity { get; set; }
    public decimal TotalPrice { get; set; }
    [MaxLength(500)]
    public string? Notes { get; set; }
    public decimal ExtraCharge { get; set; }
    public List<DeliveryOrderItemOptionDto>? Options { get; set; }
}

public class DeliveryOrderItemOptionDto
{
    public int? ProductOptionId { get; set; }
    public string OptionName { get; set; } = string.Empty;
    public decimal ExtraPrice { get; set; }
}
