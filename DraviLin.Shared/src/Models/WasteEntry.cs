/*
 * Entity recording wasted stock for a business: a decimal quantity, a reason code that defaults to
 * Other, and the item. The item type defaults to Product, and the item may be linked through
 * ProductId, IngredientId or ItemSyncId, all of them nullable. OccurredAt and CreatedAt both
 * default to UTC now at construction but are kept as separate properties.
 */
using System.ComponentModel.DataAnnotations;
using DraviLin.Shared.Enums;

namespace DraviLin.Shared.Models;

public class WasteEntry
{
    public int Id { get; set; }
    public int BusinessId { get; set; }

    public InventoryItemType ItemType { get; set; } = InventoryItemType.Product;
    public int? ProductId { get; set; }
    public int? IngredientId { get; set; }
    public Guid? ItemSyncId { get; set; }

    public decimal Quantity { get; set; }
    public WasteReasonCode Reason { get; set; } = WasteReasonCode.Other;

    [MaxLength(500)]
    public string? Note { get; set; }

    [MaxLength(128)]
    public string SourceOperationId { get; set; } = string.Empty;

    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
    public Guid? CreatedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public virtual Business? Business { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Ingredient? Ingredient { get; set; }
    public virtual User? CreatedByUser { get; set; }
}
