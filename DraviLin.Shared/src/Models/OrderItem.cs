/*
 * Defines the stored order line and a cancellation record for it. An OrderItem carries pricing,
 * quantities, preparation, hold/fire and complimentary state. Several state fields have private
 * setters and change only through methods: MarkComplimentary with ClearComplimentary, OpenHeld
 * then Fire, SetReadyAtUtc and SetTaxPercentage. JSON attributes decide which fields reach
 * serialized output, and NotMapped fields exist only in memory and JSON. Cancellations are
 * separate rows that point to both the item and its order.
 */
using DraviLin.Shared.Interfaces;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraviLin.Shared.Models
{
    public class OrderItem : IEntity, ILocalFirstSyncEntity
    {
        /// <summary>
        /// Null until PreparationWorkflowBypassedForDisplay is assigned; while it is null, that
        /// property reports IsPreparationWorkflowBypassed instead.
        /// </summary>
        private bool? _preparationWorkflowBypassedForDisplay;
        /// <summary>
        /// Each new instance gets a fresh SyncId, which a value loaded from the database or from
        /// JSON replaces.
        /// </summary>
        public Guid? SyncId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// [ConcurrencyCheck] makes EF Core put the loaded Version into update conditions, so a row
        /// changed elsewhere in the meantime raises a concurrency exception instead of being
        /// overwritten.
        /// </summary>
        [ConcurrencyCheck]
        public int Version { get; set; } = 1;

        /// <summary>
        /// This value is neither stored nor serialized, so every constructed instance gets its own
        /// new value, including each one that is loaded or deserialized.
        /// </summary>
        [NotMapped]
        [JsonIgnore]
        public Guid ClientSideId { get; private set; } = Guid.NewGuid();

        public int Id { get; set; }

        public int OrderId { get; set; }

        public int BusinessId { get; set; }

        public int? ProductId { get; set; }
        public int? MenuId { get; set; }

        public string ProductName { get; set; } = string.Empty;

        public decimal UnitPrice { get; set; }
        public decimal Quantity { get; set; }
        public decimal QuantityPaid { get; set; }
        public decimal TotalPrice { get; set; }
        [Range(0, 99999.99)]
        public decimal ExtraCharge { get; set; }
        /// <summary>
        /// Exists only in memory and JSON, and is left out of the output when false.
        /// </summary>
        [NotMapped]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool ReplaceCatalogCustomization { get; set; }

        public string? Notes { get; set; }
        public string Status { get; set; } = "Pending";

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }

        public OrderItemPreparationStatus PreparationStatus { get; set; }
        [JsonIgnore]
        public DateTime? ReadyAtUtc { get; private set; }
        /// <summary>
        /// This is the only way to set ReadyAtUtc; the value is stored as given, with no
        /// DateTimeKind change, unlike Fire.
        /// </summary>
        public void SetReadyAtUtc(DateTime? readyAtUtc) => ReadyAtUtc = readyAtUtc;
        [JsonIgnore]
        public bool IsPreparationWorkflowBypassed { get; set; }
        /// <summary>
        /// The JSON name isPreparationWorkflowBypassed belongs to this property, not to the stored
        /// flag. Output therefore shows the override when one was assigned and the stored flag
        /// otherwise, and incoming JSON sets only the override.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        [System.Text.Json.Serialization.JsonPropertyName("isPreparationWorkflowBypassed")]
        public bool PreparationWorkflowBypassedForDisplay
        {
            get => _preparationWorkflowBypassedForDisplay ?? IsPreparationWorkflowBypassed;
            set => _preparationWorkflowBypassedForDisplay = value;
        }

        public decimal CommissionAmount { get; set; }
        public Guid? CommissionUserId { get; set; }
        [JsonIgnore]
        public Guid? AddedByUserId { get; set; }

        public decimal ReturnedQuantity { get; set; }
        [MaxLength(200)]
        public string? ReturnReason { get; set; }

        /// <summary>
        /// Both snapshot strings are stored but kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string? StockConsumptionSnapshot { get; set; }
        [JsonIgnore]
        public string? StockReversalProofSnapshot { get; set; }

        public int? ProductVariantId { get; set; }
        [MaxLength(200)]
        public string? VariantName { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsComplimentary { get; private set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? ComplimentaryAtUtc { get; private set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? ComplimentaryByUserId { get; private set; }
        [MaxLength(200)]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ComplimentaryReason { get; private set; }
        [JsonIgnore]
        [MaxLength(64)]
        public string? ComplimentarySourceOperationId { get; private set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public decimal? ComplimentaryListTotal { get; private set; }
        [JsonIgnore]
        public string? ComplimentaryPriceSnapshot { get; private set; }

        [NotMapped]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ComplimentaryByUserName { get; set; }

        /// <summary>
        /// Sets all seven complimentary fields in one call; calling it again overwrites the earlier
        /// values rather than keeping the first ones.
        /// </summary>
        public void MarkComplimentary(DateTime atUtc, Guid? byUserId, string reason, string sourceOperationId, decimal listTotal, string priceSnapshotJson)
        {
            IsComplimentary = true;
            ComplimentaryAtUtc = atUtc;
            ComplimentaryByUserId = byUserId;
            ComplimentaryReason = reason;
            ComplimentarySourceOperationId = sourceOperationId;
            ComplimentaryListTotal = listTotal;
            ComplimentaryPriceSnapshot = priceSnapshotJson;
        }

        [JsonIgnore]
        public decimal? TaxPercentage { get; private set; }

        public void SetTaxPercentage(decimal? taxPercentage) => TaxPercentage = taxPercentage;

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool IsHeld { get; private set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? FiredAtUtc { get; private set; }

        /// <summary>
        /// Only hold == true changes anything: it marks the item held and clears FiredAtUtc, which
        /// lets Fire succeed again; false leaves an existing hold in place.
        /// </summary>
        public void OpenHeld(bool hold)
        {
            if (hold)
            {
                IsHeld = true;
                FiredAtUtc = null;
            }
        }

        /// <summary>
        /// Returns true only on the first fire of a held item. Example: after OpenHeld(true),
        /// Fire(t) returns true and stores t, a second Fire returns false, and an item never held
        /// returns false. SpecifyKind relabels the value as UTC without converting its clock time.
        /// </summary>
        public bool Fire(DateTime firedAtUtc)
        {
            if (!IsHeld || FiredAtUtc.HasValue) return false;
            FiredAtUtc = DateTime.SpecifyKind(firedAtUtc, DateTimeKind.Utc);
            return true;
        }

        /// <summary>
        /// Undoes MarkComplimentary by resetting each of its seven fields to false or null.
        /// </summary>
        public void ClearComplimentary()
        {
            IsComplimentary = false;
            ComplimentaryAtUtc = null;
            ComplimentaryByUserId = null;
            ComplimentaryReason = null;
            ComplimentarySourceOperationId = null;
            ComplimentaryListTotal = null;
            ComplimentaryPriceSnapshot = null;
        }

        /// <summary>
        /// Not serialized, so item JSON never embeds the parent order.
        /// </summary>
        [JsonIgnore]
        public virtual Order Order { get; set; } = null!;
        public virtual Product? Product { get; set; }
        public virtual Menu? Menu { get; set; }
        public virtual ProductVariant? ProductVariant { get; set; }
        /// <summary>
        /// Both collections start empty rather than null.
        /// </summary>
        public virtual List<OrderItemOption> Options { get; set; } = new();
        public virtual List<OrderItemCancellation> Cancellations { get; set; } = new();

        public int? MenuInstance { get; set; }
        public Guid? MenuItemSyncId { get; set; }
        public int? MenuItemInstanceIndex { get; set; }
        public string? MenuItemSelectionType { get; set; }
        public int? MenuChoiceGroupId { get; set; }
        public string? MenuChoiceGroupName { get; set; }
        /// <summary>
        /// This property and the next two are not stored and live only in memory and JSON.
        /// </summary>
        [NotMapped]
        public decimal? MenuChoicePriceDifference { get; set; }
        [NotMapped]
        public decimal? MenuChoiceManualExtraCharge { get; set; }
        [NotMapped]
        public bool IsNewlyAdded { get; set; }
    }

    /// <summary>
    /// One row per cancellation, tied to both the item and its order; CancelledQuantity defaults to
    /// 1 and CancelledAt to the time of construction.
    /// </summary>
    public class OrderItemCancellation
    {
        public int Id { get; set; }
        public int BusinessId { get; set; }
        public int OrderItemId { get; set; }
        public int OrderId { get; set; }
        public Guid? CancelledByUserId { get; set; }
        public decimal CancelledQuantity { get; set; } = 1;
        public string Reason { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public decimal ReversedDiscount { get; set; }
        public DateTime CancelledAt { get; set; } = DateTime.UtcNow;
    }
}
