/*
 * Holds one stock movement for display, with two computed labels. Known movement codes map to
 * fixed Turkish names, and unknown codes pass through unchanged. The quantity is shown signed:
 * values of zero and up get a plus, whole values show no decimals and fractional ones drop
 * trailing zeros. For example, 5.00 becomes "+5" and -2.50 becomes "-2.5".
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Stok hareketi görüntüleme DTO'su
/// </summary>
public class StockMovementDto
{
    public int Id { get; set; }
    public string? SourceOperationId { get; set; }
    public int BusinessId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = string.Empty;
    /// <summary>
    /// MovementTypeDisplay reads this value; the empty default shows as an empty label.
    /// </summary>
    public string MovementType { get; set; } = string.Empty;
    /// <summary>
    /// The sign of this value gives the direction, and FormattedQuantity prints it using the
    /// current culture's decimal separator.
    /// </summary>
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public string UnitSymbol { get; set; } = string.Empty;
    public decimal? CostAtTime { get; set; }
    public decimal? TotalCost { get; set; }
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? Notes { get; set; }
    public string? Reason { get; set; }
    public decimal? StockBefore { get; set; }
    public decimal? StockAfter { get; set; }
    public string? CreatedByUserName { get; set; }
    public DateTime CreatedAt { get; set; }
    
    /// <summary>
    /// Hareket tipi Türkçe açıklaması
    /// </summary>
    public string MovementTypeDisplay => MovementType switch
    {
        "Purchase" => "Satın Alma",
        "Usage" => "Kullanım",
        "Waste" => "Fire",
        "Adjustment" => "Düzeltme",
        "Sale" => "Satış",
        "Return" => "İade",
        "Production" => "Üretim",
        "Transfer" => "Transfer",
        _ => MovementType
    };
    
    /// <summary>
    /// Miktar formatlanmış (işaret ile)
    /// </summary>
    public string FormattedQuantity => Quantity % 1 == 0
        ? (Quantity >= 0 ? $"+{Quantity:F0}" : Quantity.ToString("F0"))
        : (Quantity >= 0 ? $"+{Quantity:G29}" : Quantity.ToString("G29"));
}
