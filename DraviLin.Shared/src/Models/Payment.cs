/*
 * Stores one payment against an order. Its display method name comes from an override or from the
 * loaded PaymentType. CaptureTenderSnapshot copies the tender's classification once and freezes
 * it, so later catalog edits cannot change how this payment was classified. Refund and reversal
 * links are plain ids with matching navigations, and all navigations except PaymentItems are kept
 * out of JSON.
 */
using DraviLin.Shared.Interfaces;
using DraviLin.Shared.Enums;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DraviLin.Shared.Models;

public class Payment : IEntity, ILocalFirstOperationEntity
{
    public int Id { get; set; }
    [StringLength(128)]
    public string? SourceOperationId { get; set; }

    /// <summary>
    /// [Timestamp] makes EF Core treat this value as a row version for optimistic concurrency
    /// checks on update.
    /// </summary>
    [Timestamp]
    public uint xmin { get; set; }
    
    [Required]
    public int OrderId { get; set; }
    /// <summary>
    /// Null means no override, so PaymentMethod falls back to the name of the loaded PaymentType.
    /// </summary>
    private string? _paymentMethodOverride;

    [NotMapped]
    public string PaymentMethod // Legacy enum string → display name (PaymentType tablosundan)
    {
        // Example: an override of "Card" returns "Card"; with no override and a PaymentType named
        // "Cash" it returns "Cash"; with neither it returns an empty string. Assigning null or ""
        // clears the override.
        get => _paymentMethodOverride ?? PaymentType?.Name ?? string.Empty;
        set => _paymentMethodOverride = string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Zero and negative amounts fail validation.
    /// </summary>
    [Required]
    [Range(0.01, 9999999.99, ErrorMessage = "Tutar 0.01 ile 9,999,999.99 arasında olmalıdır")]
    public decimal Amount { get; set; }

    [Required]
    [StringLength(50)]
    public string Status { get; set; } = "Completed";

    [StringLength(500)]
    public string? TransactionId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
    public Guid? ProcessedByUserId { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int BusinessId { get; set; }

    [Required]
    [StringLength(3)]
    public string Currency { get; set; } = "TRY";

    public int? PaymentTypeId { get; set; }
    /// <summary>
    /// The four snapshot properties have private setters and are written only by
    /// CaptureTenderSnapshot.
    /// </summary>
    public Guid? PaymentTypeSyncIdSnapshot { get; private set; }
    public PaymentTenderCategory? PaymentTypeCategorySnapshot { get; private set; }
    public PaymentCollectionMode? CollectionModeSnapshot { get; private set; }
    public bool? AffectsCashDrawerSnapshot { get; private set; }

    public int? OriginalPaymentId { get; set; } 
    public int? RefundId { get; set; } 

    public bool IsReversed { get; set; }
    public DateTime? ReversedAt { get; set; }
    public int? ReversalId { get; set; }

    /// <summary>
    /// Checks run in this order: PaymentTypeId must match, BusinessId must be positive and equal to
    /// the tender's, and the category and collection mode must be defined enum values. Any failure
    /// throws InvalidOperationException before anything is written.
    /// </summary>
    public void CaptureTenderSnapshot(PaymentType paymentType)
    {
        ArgumentNullException.ThrowIfNull(paymentType);
        if (PaymentTypeId is not { } referencedPaymentTypeId || referencedPaymentTypeId != paymentType.Id)
            throw new InvalidOperationException("Payment tender snapshot must match PaymentTypeId.");
        if (BusinessId <= 0 || paymentType.BusinessId != BusinessId)
            throw new InvalidOperationException("Payment tender snapshot must belong to the payment business.");
        if (!Enum.IsDefined(paymentType.Category) || !Enum.IsDefined(paymentType.CollectionMode))
            throw new InvalidOperationException("Payment tender snapshot contains an invalid server-owned classification.");

        // A null or empty SyncId is stored as null, so a repeat call with the same tender still
        // compares equal.
        var syncId = paymentType.SyncId is { } value && value != Guid.Empty ? value : (Guid?)null;
        // A single non-null field is enough to count as already captured.
        var hasSnapshot = PaymentTypeSyncIdSnapshot.HasValue ||
                          PaymentTypeCategorySnapshot.HasValue ||
                          CollectionModeSnapshot.HasValue ||
                          AffectsCashDrawerSnapshot.HasValue;
        if (hasSnapshot)
        {
            // Frozen evidence must survive tender-catalog drift, including reactivation,
            // subtype changes, and flag changes. Snapshots may be populated once.
            if (PaymentTypeSyncIdSnapshot != syncId ||
                PaymentTypeCategorySnapshot != paymentType.Category ||
                CollectionModeSnapshot != paymentType.CollectionMode ||
                AffectsCashDrawerSnapshot != paymentType.AffectsCashDrawer)
                throw new InvalidOperationException("Payment tender snapshot cannot be changed after capture.");
            // A repeat call with identical values returns without changing anything.
            return;
        }

        PaymentTypeSyncIdSnapshot = syncId;
        PaymentTypeCategorySnapshot = paymentType.Category;
        CollectionModeSnapshot = paymentType.CollectionMode;
        AffectsCashDrawerSnapshot = paymentType.AffectsCashDrawer;
    }

    [JsonIgnore]
    public virtual Order Order { get; set; } = null!;
    [JsonIgnore]
    public virtual PaymentType? PaymentType { get; set; }
    [JsonIgnore]
    public virtual Payment? OriginalPayment { get; set; }
    [JsonIgnore]
    public virtual ICollection<Payment> RefundPayments { get; set; } = new List<Payment>();
    [JsonIgnore]
    public virtual Refund? Refund { get; set; }
    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;
    [JsonIgnore]
    public virtual User? ProcessedByUser { get; set; }
    [JsonIgnore]
    public virtual PaymentReversal? Reversal { get; set; }
    /// <summary>
    /// Starts as null rather than an empty list, so it must be loaded or assigned before it is
    /// enumerated.
    /// </summary>
    public virtual List<PaymentItem> PaymentItems { get; set; } = null!;
}
