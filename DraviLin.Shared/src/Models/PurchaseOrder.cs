/*
 * Stores a supplier order for a business: number, status, order, expected and received dates, a
 * stored total and its item rows, with a SyncId for local-first sync. A new instance starts with
 * Status "Draft".
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>Tedarikçiye yapılan sipariş. Status: Ordered, PartialReceived, Received, Cancelled.</summary>
public class PurchaseOrder : IEntity, ILocalFirstSyncEntity
{
    public int Id { get; set; }

    public int BusinessId { get; set; }
    public int SupplierId { get; set; }

    [MaxLength(50)]
    public string? OrderNumber { get; set; }

    [Required]
    [MaxLength(30)]
    public string Status { get; set; } = "Draft";

    public DateTime OrderDate { get; set; } = DateTime.UtcNow;
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? ReceivedDate { get; set; }
    /// <summary>
    /// TotalAmount is a stored value; nothing in this class sums it from Items.
    /// </summary>
    public decimal TotalAmount { get; set; }

    [MaxLength(1000)]
    public string? Notes { get; set; }

    /// <summary>
    /// A new Guid is generated for each constructed instance, so a row loaded by EF Core has it
    /// overwritten with the stored value.
    /// </summary>
    public Guid? SyncId { get; set; } = Guid.NewGuid();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }
    public Guid? CreatedByUserId { get; set; }

    public virtual ICollection<PurchaseOrderItem> Items { get; set; } = new List<PurchaseOrderItem>();

    /// <summary>
    /// JsonIgnore keeps the related business, supplier and user out of JSON, so a serialized order
    /// carries only SupplierId and BusinessId.
    /// </summary>
    [JsonIgnore]
    public virtual Business Business { get; set; }

    [JsonIgnore]
    public virtual Supplier Supplier { get; set; }

    [JsonIgnore]
    public virtual User? CreatedByUser { get; set; }
}
