/*
 * Defines the read shape of an inventory movement and a narrower input shape for creating one. The
 * read shape adds the business, display names, stock levels, total, user and timestamp, which the
 * create shape omits.
 */
using DraviLin.Shared.Models;

namespace DraviLin.Shared.DTOs;

public class InventoryLogDto
{
    public int Id { get; set; }
    public string? SourceOperationId { get; set; }
    public int BusinessId { get; set; }
    public int IngredientId { get; set; }
    public string IngredientName { get; set; } = "";
    public string UnitSymbol { get; set; } = "";
    public InventoryMovementType MovementType { get; set; }
    public decimal Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? TotalAmount { get; set; }
    /// <summary>
    /// StockBefore and StockAfter hold the stock around this movement; nothing here ties them to
    /// Quantity.
    /// </summary>
    public decimal StockBefore { get; set; }
    public decimal StockAfter { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public int? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Has no Id, BusinessId, stock levels, TotalAmount or CreatedAt, so a caller cannot supply those
/// when creating a log.
/// </summary>
public class CreateInventoryLogDto
{
    public int IngredientId { get; set; }
    public string? SourceOperationId { get; set; }
    public InventoryMovementType MovementType { get; set; }
    public decimal Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
    public int? SupplierId { get; set; }
    public int? OrderId { get; set; }
}
