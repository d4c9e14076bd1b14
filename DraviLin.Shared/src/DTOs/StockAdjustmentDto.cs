using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class StockAdjustmentDto
{
    /// <summary>
    /// Not range-checked, so zero or unknown ids pass attribute validation.
    /// </summary>
    public int IngredientId { get; set; }

    /// <summary>
    /// Miktar değişimi (pozitif = artış, negatif = azalış)
    /// </summary>
    [Range(-99999, 99999, ErrorMessage = "Miktar değişimi -99,999 ile 99,999 arasında olmalıdır")]
    public decimal QuantityChange { get; set; }

    /// <summary>
    /// Ayarlama nedeni (zorunlu)
    /// </summary>
    [Required(ErrorMessage = "Stok ayarlama nedeni zorunludur")]
    [MaxLength(300, ErrorMessage = "Neden en fazla 300 karakter olabilir")]
    public string Reason { get; set; }

    /// <summary>
    /// Ek notlar
    /// </summary>
    [MaxLength(500, ErrorMessage = "Notlar en fazla 500 karakter olabilir")]
    public string? Notes { get; set; }

    /// <summary>
    /// Kuyruk duplicate guard'i: ilgili operasyon id'si.
    /// </summary>
    [MaxLength(128, ErrorMessage = "Operasyon kimliği en fazla 128 karakter olabilir")]
    public string? SourceOperationId { get; set; }
}

/// <summary>
/// NewStockQuantity and StockMovementId are null when Success is false.
/// </summary>
public class StockAdjustmentResultDto
{
    public bool Success { get; set; }
    public decimal? NewStockQuantity { get; set; }
    public string? Message { get; set; }
    public int? StockMovementId { get; set; }
}
