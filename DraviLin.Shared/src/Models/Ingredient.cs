/*
 * Models a stock-tracked ingredient of one business: its unit, unit cost, on-hand quantity and
 * low-stock threshold, with links to the recipes that use it and to low-stock notifications. It
 * takes part in local-first sync through SyncId and is marked deleted through IsDeleted.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public class Ingredient : IEntity<int>, ILocalFirstSyncEntity, ISoftDeletable
{
    /// <summary>
    /// İstemci id üretebilsin diye nullable Guid; varsayılan olarak yeni bir değer üretilir.
    /// </summary>
    public Guid? SyncId { get; set; } = Guid.NewGuid();

    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;

    public bool StockTrackingEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<RecipeIngredient> RecipeIngredients { get; set; } = new List<RecipeIngredient>();
    public ICollection<LowStockNotification> LowStockNotifications { get; set; } = new List<LowStockNotification>();

    public int Id { get; set; }

    /// <summary>
    /// [Timestamp] makes this the row-version concurrency token, so EF Core rejects a save whose
    /// loaded value no longer matches the stored one.
    /// </summary>
    [Timestamp]
    public uint xmin { get; set; }

    [Required]
    public int BusinessId { get; set; }

    [StringLength(500)]
    public string? Description { get; set; }

    [Required]
    public int UnitId { get; set; }

    [Required]
    [Range(0, 999999999.99)]
    public decimal CostPerUnit { get; set; }

    [Required]
    [Range(0, 999999999.999)]
    public decimal StockQuantity { get; set; }

    [Required]
    [Range(0, 999999999.999)]
    public decimal MinStockAlert { get; set; }

    public int? SupplierId { get; set; }

    [StringLength(100)]
    public string? SupplierName { get; set; }

    [StringLength(50)]
    public string? BarCode { get; set; }

    public bool IsDeleted { get; set; }

    /// <summary>
    /// JsonIgnore leaves the waste percentage out of JSON payloads; the column holds at most
    /// 999.99, with two decimals.
    /// </summary>
    [JsonIgnore]
    [Column(TypeName = "numeric(5,2)")]
    public decimal? ExpectedWastePercent { get; set; }

    public DateTime? UpdatedAt { get; set; }

    // ── Navigation Properties ────
    public Business? Business { get; set; }
    public Unit? Unit { get; set; }
}
