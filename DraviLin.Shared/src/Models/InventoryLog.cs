/*
 * Records one stock movement of an ingredient: its type, quantity, optional price and total, and
 * the stock level before and after, with optional links to a supplier, order and user and the id
 * of the local-first operation behind it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public class InventoryLog : ILocalFirstOperationEntity
{
    public int Id { get; set; }
    [StringLength(128)]
    public string? SourceOperationId { get; set; }
    
    [Required]
    public int BusinessId { get; set; }
    
    [Required]
    public int IngredientId { get; set; }
    
    [Required]
    public InventoryMovementType MovementType { get; set; }
    
    [Required]
    public decimal Quantity { get; set; }
    
    public decimal? UnitPrice { get; set; }
    
    public decimal? TotalAmount { get; set; }
    
    /// <summary>
    /// StockBefore and StockAfter are stored as given; nothing here checks that their difference
    /// matches Quantity.
    /// </summary>
    public decimal StockBefore { get; set; }
    
    public decimal StockAfter { get; set; }
    
    [StringLength(500)]
    public string? Notes { get; set; }
    
    [StringLength(100)]
    public string? ReferenceNumber { get; set; }

    public int? SupplierId { get; set; }

    public int? OrderId { get; set; }

    public Guid? UserId { get; set; }

    /// <summary>
    /// Has no default, so it stays DateTime's minimum value unless the creator sets it.
    /// </summary>
    [Required]
    public DateTime CreatedAt { get; set; }

    // Navigation
    public virtual Business? Business { get; set; }
    public virtual Ingredient? Ingredient { get; set; }
    public virtual Supplier? Supplier { get; set; }
    public virtual Order? Order { get; set; }
    public virtual User? User { get; set; }
}
