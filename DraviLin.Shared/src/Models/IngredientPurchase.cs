/*
 * Records one purchase of an ingredient for a business: quantity, unit and price, the total paid,
 * and a separate RemainingQuantity. Optional links tie it to a supplier, a financial transaction
 * and the creating user, and SourceOperationId carries the id of the local-first operation that
 * produced it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public class IngredientPurchase : ILocalFirstOperationEntity
{
    [Key]
    public int Id { get; set; }
    [StringLength(128)]
    public string? SourceOperationId { get; set; }

    [Required]
    public int BusinessId { get; set; }

    [Required]
    public int IngredientId { get; set; }

    public int? SupplierId { get; set; }

    [Required]
    [Column(TypeName = "decimal(18,3)")]
    public decimal Quantity { get; set; }

    /// <summary>
    /// Stored at six decimal places, three more than Quantity, so a value with finer fractions than
    /// the purchased quantity keeps them in the database.
    /// </summary>
    [Column(TypeName = "decimal(18,6)")]
    public decimal RemainingQuantity { get; set; }

    [Required]
    public int UnitId { get; set; }

    [Required]
    [Column(TypeName = "decimal(18,4)")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Stored on its own at two decimals; nothing here derives it from Quantity times UnitPrice,
    /// e.g. 2.5 × 12.3456 = 30.864 must be set by the caller and lands as 30.86.
    /// </summary>
    [Required]
    [Column(TypeName = "decimal(18,2)")]
    public decimal TotalAmount { get; set; }

    public int? TransactionId { get; set; }

    [Required]
    public DateTime PurchaseDate { get; set; } = DateTime.UtcNow;

    [StringLength(100)]
    public string? InvoiceNumber { get; set; }

    public string? Notes { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    // Navigation Properties
    [ForeignKey("BusinessId")]
    public virtual Business? Business { get; set; }

    [ForeignKey("IngredientId")]
    public virtual Ingredient? Ingredient { get; set; }

    [ForeignKey("UnitId")]
    public virtual Unit? Unit { get; set; }

    [ForeignKey("TransactionId")]
    public virtual Transaction? Transaction { get; set; }

    [ForeignKey("CreatedByUserId")]
    public virtual User? CreatedByUser { get; set; }

    [ForeignKey("SupplierId")]
    public virtual Supplier? Supplier { get; set; }
}
