/*
 * Links a payment to the order item it covers, recording the quantity, unit price, total amount
 * and a copy of the product name.
 */
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public class PaymentItem : IEntity
{
    public int Id { get; set; }
    
    public int PaymentId { get; set; }
    
    public int OrderItemId { get; set; }
    
    public decimal Quantity { get; set; }
    
    public decimal UnitPrice { get; set; }
    
    public decimal TotalAmount { get; set; }
    
    public string? ProductName { get; set; }
    public int BusinessId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    // Navigation properties
    [System.Text.Json.Serialization.JsonIgnore]
    public virtual Payment Payment { get; set; } = null!;
    /// <summary>
    /// Serialized, unlike Payment; OrderItem ignores its own Order link, so nested output stops at
    /// the item.
    /// </summary>
    public virtual OrderItem OrderItem { get; set; } = null!;
}
