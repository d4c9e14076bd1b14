/*
 * Models a stocktake: an InventoryCountSession that starts as Draft and carries completion and
 * cancellation stamps, and its InventoryCountLine rows, each referring to a product, variant or
 * ingredient. A line keeps its own copies of the item's name, unit, barcode and category plus a
 * baseline quantity and version, and the counted quantity entered later; Variance compares the
 * two.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Enums;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public sealed class InventoryCountSession : ITenantScopedEntity
{
    public int Id { get; set; }
    public int BusinessId { get; set; }
    public Guid SyncId { get; set; } = Guid.NewGuid();
    public InventoryCountStatus Status { get; set; } = InventoryCountStatus.Draft;

    [MaxLength(500)] public string? Note { get; set; }

    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public Guid? StartedByUserId { get; set; }
    [MaxLength(64)] public string? CompletionOperationId { get; set; }
    public Guid? CompletedByUserId { get; set; }
    public Guid? CancelledByUserId { get; set; }

    public List<InventoryCountLine> Lines { get; set; } = new();
    public Business? Business { get; set; }
}

public sealed class InventoryCountLine : ITenantScopedEntity
{
    public int Id { get; set; }
    public int InventoryCountSessionId { get; set; }
    public int BusinessId { get; set; }
    /// <summary>
    /// ItemType says which kind of item the line counts; ProductId, ProductVariantId and
    /// IngredientId are all optional, and nothing in the model requires exactly one of them to be
    /// set.
    /// </summary>
    public InventoryItemType ItemType { get; set; }

    public int? ProductId { get; set; }
    public int? ProductVariantId { get; set; }
    public int? IngredientId { get; set; }
    public Guid? ItemSyncId { get; set; }

    [MaxLength(200)] public string ItemName { get; set; } = string.Empty;
    [MaxLength(30)] public string? UnitSymbol { get; set; }
    [MaxLength(100)] public string? Barcode { get; set; }
    public int? CategoryId { get; set; }
    [MaxLength(200)] public string? CategoryName { get; set; }

    public decimal BaselineQuantity { get; set; }
    public uint BaselineVersion { get; set; }
    public decimal? CountedQuantity { get; set; }
    public Guid? CountedByUserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Not stored; derived on read as counted minus baseline, e.g. baseline 12.5 and counted 10
    /// give -2.5, and a line not yet counted gives null rather than zero.
    /// </summary>
    [NotMapped]
    public decimal? Variance => CountedQuantity is { } counted
        ? counted - BaselineQuantity
        : null;

    public InventoryCountSession? Session { get; set; }
    public Product? Product { get; set; }
    public ProductVariant? ProductVariant { get; set; }
    public Ingredient? Ingredient { get; set; }
}
