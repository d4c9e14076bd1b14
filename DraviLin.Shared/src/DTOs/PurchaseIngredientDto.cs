/*
 * Carries the input for recording an ingredient purchase, with annotation limits on quantity, unit
 * price and text lengths, plus an expense flag and optional account, category, supplier and
 * source-operation ids.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class PurchaseIngredientDto
{
    [Required(ErrorMessage = "Miktar girilmelidir")]
    [Range(typeof(decimal), "0.001", "1000000", ErrorMessage = "Miktar 0 ile 1.000.000 arasında olmalıdır")]
    public decimal Quantity { get; set; }

    [Required(ErrorMessage = "Birim fiyat girilmelidir")]
    [Range(typeof(decimal), "0.01", "10000000", ErrorMessage = "Birim fiyat 0 ile 10.000.000 TL arasında olmalıdır")]
    public decimal UnitPrice { get; set; }

    [StringLength(100)]
    public string? InvoiceNumber { get; set; }

    public string? Notes { get; set; }

    public bool CreateExpense { get; set; }

    public int? AccountId { get; set; }
    public int? ExpenseCategoryId { get; set; }
    public int? SupplierId { get; set; }

    [StringLength(128)]
    public string? SourceOperationId { get; set; }    // edge forwards per-op idempotency
}
