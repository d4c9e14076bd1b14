/*
 * Ingredient data shapes checked by data annotations: a read model that adds ids, business, unit
 * and supplier display text and timestamps, plus create and update inputs that repeat the same
 * editable fields and limits. The three classes share no base type, so a change to a field or
 * limit must be made in each one by hand.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs;

public class IngredientDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }

    public Guid? IngredientSyncId { get; set; }
    public int BusinessId { get; set; }
    
    [Required(ErrorMessage = "Malzeme adı zorunludur")]
    [MaxLength(200, ErrorMessage = "Malzeme adı en fazla 200 karakter olabilir")]
    public string Name { get; set; } = string.Empty;
    
    [MaxLength(500)]
    public string? Description { get; set; }
    
    public int UnitId { get; set; }
    
    /// <summary>
    /// Defaults to empty rather than null, so unassigned unit text reads as an empty string.
    /// </summary>
    public string UnitName { get; set; } = string.Empty;
    
    public string UnitSymbol { get; set; } = string.Empty;
    
    /// <summary>
    /// The double bounds make the attribute compare the decimal as a double: 99999.99 passes, while
    /// 100000 or -0.01 fails.
    /// </summary>
    [Range(0, 99999.99, ErrorMessage = "Birim maliyet 0 ile 99,999.99 arasında olmalıdır")]
    public decimal CostPerUnit { get; set; }
    
    /// <summary>
    /// Zero is the lowest accepted stock, so validation rejects negative quantities.
    /// </summary>
    [Range(0, 99999999, ErrorMessage = "Stok miktarı 0 ile 99,999,999 arasında olmalıdır")]
    public decimal StockQuantity { get; set; }
    
    /// <summary>
    /// No custom message is given here, so a failure reports the attribute's default text.
    /// </summary>
    [Range(0, 99999999)]
    public decimal MinStockAlert { get; set; }
    
    /// <summary>
    /// Both flags start true, so a new ingredient is active and stock-tracked unless the caller
    /// clears them.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public bool StockTrackingEnabled { get; set; } = true;
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    
    /// <summary>
    /// Barcodes longer than 50 characters fail validation, while null passes because MaxLength
    /// skips null values.
    /// </summary>
    [MaxLength(50)]
    public string? BarCode { get; set; }
    
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

public class CreateIngredientDto
{
    [Required(ErrorMessage = "Malzeme adı zorunludur")]
    [MaxLength(200, ErrorMessage = "Malzeme adı en fazla 200 karakter olabilir")]
    public string Name { get; set; } = string.Empty;
    
    [MaxLength(500)]
    public string? Description { get; set; }
    
    /// <summary>
    /// There is no Required or Range here, so a UnitId of 0 passes annotation validation.
    /// </summary>
    public int UnitId { get; set; }
    
    [Range(0, 99999.99, ErrorMessage = "Birim maliyet 0 ile 99,999.99 arasında olmalıdır")]
    public decimal CostPerUnit { get; set; }
    
    [Range(0, 99999999, ErrorMessage = "Stok miktarı 0 ile 99,999,999 arasında olmalıdır")]
    public decimal StockQuantity { get; set; }
    
    [Range(0, 99999999)]
    public decimal MinStockAlert { get; set; }
    
    public bool IsActive { get; set; } = true;
    public bool StockTrackingEnabled { get; set; } = true;
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    
    [MaxLength(50)]
    public string? BarCode { get; set; }
}

public class UpdateIngredientDto
{
    [Required(ErrorMessage = "Malzeme adı zorunludur")]
    [MaxLength(200, ErrorMessage = "Malzeme adı en fazla 200 karakter olabilir")]
    public string Name { get; set; } = string.Empty;
    
    [MaxLength(500)]
    public string? Description { get; set; }
    
    public int UnitId { get; set; }
    
    [Range(0, 99999.99, ErrorMessage = "Birim maliyet 0 ile 99,999.99 arasında olmalıdır")]
    public decimal CostPerUnit { get; set; }
    
    [Range(0, 99999999, ErrorMessage = "Stok miktarı 0 ile 99,999,999 arasında olmalıdır")]
    public decimal StockQuantity { get; set; }
    
    [Range(0, 99999999)]
    public decimal MinStockAlert { get; set; }
    
    public bool IsActive { get; set; } = true;
    public bool StockTrackingEnabled { get; set; } = true;
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    
    [MaxLength(50)]
    public string? BarCode { get; set; }
}
