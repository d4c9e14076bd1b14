/*
 * Defines the POS data shapes used across the program: entity classes mapped through data
 * annotations, a few request DTOs, and small helpers built on them. Customer ledger entries are
 * plain rows whose Type strings come from CustomerTransactionTypes, and that class's helpers
 * decide from a set of entries whether an order's lines are locked. Delivery details keep stored
 * columns next to unmapped display values, which fall back to those columns unless explicitly set.
 * Gift cards carry their own transaction history and a database-computed concurrency token, and
 * GlobalSetting converts its string value into typed values with a caller-chosen fallback.
 */
using DraviLin.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models;

/// <summary>
/// Each photo row has a required URL and an optional object key. TakenAt and CreatedAt default to
/// the UTC time of construction, so rows loaded by EF Core end up with the database values instead.
/// </summary>
public class CustomerPhoto : IEntity<int>
{
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int CustomerId { get; set; }

    [Required]
    public string PhotoUrl { get; set; } = string.Empty;

    [MaxLength(512)]
    public string? PhotoObjectKey { get; set; }

    /// <summary>
    /// PhotoType is "After" unless the caller sets another value.
    /// </summary>
    [MaxLength(30)]
    public string PhotoType { get; set; } = "After";

    [MaxLength(200)]
    public string? Title { get; set; }

    public string? Notes { get; set; }

    public DateTime TakenAt { get; set; } = DateTime.UtcNow;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? UpdatedAt { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore]
    public virtual Customer Customer { get; set; } = null!;
}

/// <summary>
/// One customer ledger entry. BalanceBefore and BalanceAfter are stored values that this class
/// never computes, so they stay as written regardless of later entries.
/// </summary>
public class CustomerTransaction
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int? OrderId { get; set; }

    [Required]
    [StringLength(50)]
    public string Type { get; set; } = string.Empty; // "Credit", "Debit", "Payment", "Refund", "OrderPayment", "ManualAdjustment", "OrderTransfer", "CustomerAccountCharge", "PaymentReversal", "OrderModification-Increase", "OrderModification-Decrease"

    public decimal Amount { get; set; } // Positive for credits, negative for debits

    public decimal BalanceAfter { get; set; } // Balance after this transaction

    [StringLength(200)]
    public string? Description { get; set; }

    [StringLength(50)]
    public string? PaymentMethod { get; set; } // "Cash", "Card", etc.

    [StringLength(100)]
    public string? Reference { get; set; } // Reference number for card payments, etc.

    [StringLength(128)]
    public string? SourceOperationId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool IsFullyPaid { get; set; } = false;
    /// <summary>
    /// IsReversed feeds CustomerTransactionTypes.IsUndoneAccountTransfer, where a reversed
    /// OrderTransfer or CustomerAccountCharge entry stops locking order lines.
    /// </summary>
    public bool IsReversed { get; set; } = false;

    public DateTime? ReversedAt { get; set; }

    // İade referansı - orijinal ödemeye bağlantı
    public int? PaymentId { get; set; }

    // Cari kayıt alındığı anki bakiye hali
    public decimal? BalanceBefore { get; set; }

    // Multi-tenant support
    public int BusinessId { get; set; }
    public Guid? CreatedByUserId { get; set; }

    // Navigation properties
    public Customer Customer { get; set; } = null!;
    public Order? Order { get; set; }
    public Business Business { get; set; } = null!;
    public User? CreatedByUser { get; set; }
    public Payment? Payment { get; set; }
}

/// <summary>
/// Canonical customer-ledger transaction types.
/// </summary>
public static class CustomerTransactionTypes
{
    public const string Credit = "Credit";
    public const string Debit = "Debit";
    public const string Payment = "Payment";
    public const string Refund = "Refund";
    public const string OrderPayment = "OrderPayment";
    public const string ManualAdjustment = "ManualAdjustment";
    public const string OrderTransfer = "OrderTransfer";
    public const string CustomerAccountCharge = "CustomerAccountCharge";
    public const string PaymentReversal = "PaymentReversal";
    public const string OrderModificationIncrease = "OrderModification-Increase";
    public const string OrderModificationDecrease = "OrderModification-Decrease";
    public const string ChangeGiven = "ChangeGiven";
    public const string OrderTransferReversal = "OrderTransferReversal";

    /// <summary>
    /// Uses an ordinal, case-sensitive match against exactly OrderTransfer or
    /// CustomerAccountCharge. Null, "orderTransfer" or any other type gives false.
    /// </summary>
    public static bool IsCustomerAccountCharge(string? type)
        => string.Equals(type, OrderTransfer, StringComparison.Ordinal)
           || string.Equals(type, CustomerAccountCharge, StringComparison.Ordinal);

    /// <summary>
    /// An entry counts as undone either when it is itself an OrderTransferReversal, or when it is a
    /// charge entry flagged IsReversed. A reversed Payment entry, for example, is not an undone
    /// transfer, and null gives false.
    /// </summary>
    public static bool IsUndoneAccountTransfer(CustomerTransaction? transaction)
        => transaction is not null
           && (string.Equals(transaction.Type, OrderTransferReversal, StringComparison.Ordinal)
               || (transaction.IsReversed && IsCustomerAccountCharge(transaction.Type)));

    /// <summary>
    /// Returns true as soon as one entry is not an undone transfer, so an empty sequence gives
    /// false and a null element gives true. Example: a reversed OrderTransfer plus its
    /// OrderTransferReversal gives false, and adding any Payment entry makes it true.
    /// </summary>
    public static bool LocksOrderLines(IEnumerable<CustomerTransaction> transactions)
        => transactions.Any(transaction => !IsUndoneAccountTransfer(transaction));
}

/// <summary>
/// Date range for reports and filtering
/// </summary>
public record DateRange(
    DateTime? Start,
    DateTime? End)
{
    public bool IsValid => Start.HasValue && End.HasValue;
    /// <summary>
    /// Counts calendar days inclusively and ignores time of day: Start 1 Mar 23:00 and End 3 Mar
    /// 01:00 give 3 - 1 + 1 = 3. Order is not checked, so End one day before Start gives -1 + 1 =
    /// 0, and a null on either side gives null.
    /// </summary>
    public int? Days => IsValid ? (End!.Value.Date - Start!.Value.Date).Days + 1 : null;

    public override string ToString() => IsValid
        ? $"{Start:dd.MM.yyyy} - {End:dd.MM.yyyy}"
        : "No date range selected";
}

public class DeliveryDetails
{
    /// <summary>
    /// The order id is the primary key, so each order has at most one delivery details row.
    /// </summary>
    [Key]
    public int OrderId { get; set; }

    [MaxLength(255)]
    public string? AddressLine1 { get; set; }

    [MaxLength(255)]
    public string? AddressLine2 { get; set; }

    [MaxLength(100)]
    public string? District { get; set; }

    [MaxLength(100)]
    public string? City { get; set; }

    [MaxLength(20)]
    public string? PostalCode { get; set; }

    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    public int? CourierId { get; set; }

    /// <summary>
    /// The courier-app user assigned to this delivery.
    /// </summary>
    public Guid? CourierUserId { get; set; }

    [MaxLength(100)]
    public string? CourierName { get; set; }

    [MaxLength(500)]
    public string? DeliveryNotes { get; set; }

    public DateTime? EstimatedDeliveryTime { get; set; }

    public DateTime? DeliveredAt { get; set; }

    [MaxLength(50)]
    public string? DeliveryStatus { get; set; }

    /// <summary>
    /// Set when the delivery workflow was bypassed.
    /// </summary>
    [JsonIgnore]
    public bool IsDeliveryWorkflowBypassed { get; set; }

    /// <summary>
    /// A null backing field means no override, and the two unmapped properties below then derive
    /// their values from the stored columns. Any assignment, including one made during JSON
    /// deserialisation, replaces the derived value for this instance only and is never persisted.
    /// </summary>
    private bool? _deliveryWorkflowBypassedForDisplay;
    private bool? _isActuallyDeliveredToCustomer;

    /// <summary>
    /// The stored flag is hidden from JSON, so the JSON name isDeliveryWorkflowBypassed is carried
    /// by this unmapped property. Deserialising such JSON sets the override, not
    /// IsDeliveryWorkflowBypassed.
    /// </summary>
    [NotMapped]
    [JsonPropertyName("isDeliveryWorkflowBypassed")]
    public bool DeliveryWorkflowBypassedForDisplay
    {
        get => _deliveryWorkflowBypassedForDisplay ?? IsDeliveryWorkflowBypassed;
        set => _deliveryWorkflowBypassedForDisplay = value;
    }

    [NotMapped]
    [JsonPropertyName("isActuallyDeliveredToCustomer")]
    public bool IsActuallyDeliveredToCustomer
    {
        // Without an override, this is true only when the workflow was not bypassed and
        // DeliveryStatus equals "Delivered" ignoring case. "delivered" with the bypass flag set
        // still gives false.
        get => _isActuallyDeliveredToCustomer
            ?? (!IsDeliveryWorkflowBypassed
                && string.Equals(DeliveryStatus, "Delivered", StringComparison.OrdinalIgnoreCase));
        set => _isActuallyDeliveredToCustomer = value;
    }

    [MaxLength(50)]
    public string? PaymentMethod { get; set; }

    [JsonIgnore]
    public virtual Order? Order { get; set; } = null!;

    [JsonIgnore]
    public virtual Courier? Courier { get; set; }
}

/// <summary>
/// An entry in an order's delivery timeline.
/// </summary>
public class DeliveryEvent : ILocalFirstOperationEntity
{
    public int Id { get; set; }

    public int BusinessId { get; set; }

    public int OrderId { get; set; }

    [Required]
    [StringLength(128)]
    public string SourceOperationId { get; set; } = Guid.NewGuid().ToString("N");

    [Required]
    [StringLength(50)]
    public string EventType { get; set; } = "status_changed";

    [StringLength(50)]
    public string? OldStatus { get; set; }

    [StringLength(50)]
    public string? NewStatus { get; set; }

    public int? CourierId { get; set; }

    public Guid? CourierUserId { get; set; }

    public int? PaymentId { get; set; }

    [StringLength(500)]
    public string? Note { get; set; }

    public string? MetadataJson { get; set; }

    public Guid? CreatedByUserId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore]
    public virtual Order Order { get; set; } = null!;

    [JsonIgnore]
    public virtual Courier? Courier { get; set; }

    [JsonIgnore]
    public virtual Payment? Payment { get; set; }

    [JsonIgnore]
    public virtual User? CreatedByUser { get; set; }
}

/// <summary>
/// Push token registered by a device.
/// </summary>
[Table("device_tokens")]
public class DeviceToken
{
    [Key]
    public Guid Id { get; set; }

    /// <summary>
    /// LastUserId and LastBusinessId are nullable, so a token row can exist without being tied to
    /// any user or business.
    /// </summary>
    public Guid? LastUserId { get; set; }

    public int? LastBusinessId { get; set; }

    [Required]
    [MaxLength(512)]
    public string Token { get; set; } = string.Empty;

    [Required]
    [MaxLength(10)]
    public string Platform { get; set; } = string.Empty;

    /// <summary>
    /// New tokens start active, with CreatedAt and LastSeenAt both set to the UTC time of
    /// construction.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime LastSeenAt { get; set; } = DateTime.UtcNow;

    public bool IsActive { get; set; } = true;
}

public class DiscountHistory
{
    public int Id { get; set; }
    public int OrderId { get; set; }

    /// <summary>
    /// The range is checked only where data-annotation validation runs. Amounts below 0 or above
    /// 9,999,999.99 are rejected with the Turkish message shown.
    /// </summary>
    [Range(0, 9999999.99, ErrorMessage = "İndirim tutarı 0 ile 9,999,999.99 arasında olmalıdır")]
    public decimal Amount { get; set; }

    public decimal? PercentValue { get; set; }

    [Required]
    [StringLength(20)]
    public string DiscountType { get; set; } = "Amount"; // "Amount" or "Percentage"

    [StringLength(500)]
    public string? Reason { get; set; }

    public Guid AppliedByUserId { get; set; }
    public DateTime AppliedAt { get; set; } = DateTime.UtcNow;

    // Reversal tracking
    public bool IsReversed { get; set; } = false;
    public DateTime? ReversedAt { get; set; }
    public Guid? ReversedByUserId { get; set; }

    [StringLength(500)]
    public string? ReversalReason { get; set; }

    [StringLength(128)]
    public string? SourceOperationId { get; set; }

    /// <summary>
    /// This is kept apart from SourceOperationId, so the operation that applied the discount and
    /// the one that reversed it each keep their own identifier.
    /// </summary>
    [StringLength(128)]
    public string? ReversalSourceOperationId { get; set; }

    // Multi-tenant support
    public int BusinessId { get; set; }

    // Navigation properties
    [JsonIgnore]
    public virtual Order Order { get; set; } = null!;

    [JsonIgnore]
    public virtual User AppliedByUser { get; set; } = null!;

    [JsonIgnore]
    public virtual User? ReversedByUser { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;
}

/// <summary>
/// A request shape for a discount. It defaults to type "Amount" with an empty reason and a zero
/// value.
/// </summary>
public class DiscountModel
{
    public string DiscountReason { get; set; } = "";
    public decimal DiscountValue { get; set; }
    public string DiscountType { get; set; } = "Amount";
}

public class DiscountRequest
{
    public int OrderId { get; set; }
    public decimal DiscountAmount { get; set; }
    public string DiscountReason { get; set; } = "";
}

/// <summary>
/// A registered fiscal device, optionally linked to a bridge device.
/// </summary>
public class FiscalDevice : ITenantScopedEntity
{
    [Key]
    public Guid Id { get; set; }

    public int BusinessId { get; set; }

    [Required]
    [StringLength(24)]
    public string Brand { get; set; } = string.Empty;

    [StringLength(64)]
    public string? Model { get; set; }

    [StringLength(20)]
    public string? SerialNo { get; set; }

    public Guid? BridgeDeviceId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Guid? CreatedByUserId { get; set; }
    public Guid? UpdatedByUserId { get; set; }
}

/// <summary>
/// Maps a tax rate (VAT %) to a Yazar Kasa department number.
/// </summary>
public class FiscalDepartmentMapping : ITenantScopedEntity
{
    [Key]
    public Guid Id { get; set; }

    public int BusinessId { get; set; }

    [Required]
    [StringLength(32)]
    public string DepartmentName { get; set; } = string.Empty;

    public decimal TaxRate { get; set; }

    public int DepartmentNo { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public Guid? UpdatedByUserId { get; set; }
}

/// <summary>
/// Global setting stored as a key/value pair
/// </summary>
public class GlobalSetting
{
    [Key]
    public int Id { get; set; }

    [Required]
    [StringLength(100)]
    public string Key { get; set; } = string.Empty;

    [Required]
    public string Value { get; set; } = string.Empty;

    public string? Description { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Get the integer value of this setting
    /// </summary>
    public int GetIntValue(int defaultValue = 0)
    {
        // Uses int.TryParse with the current culture. A non-numeric, empty or out-of-range Value
        // such as "abc" or "99999999999" returns defaultValue instead of throwing.
        return int.TryParse(Value, out int result) ? result : defaultValue;
    }

    /// <summary>
    /// Get the boolean value of this setting
    /// </summary>
    public bool GetBoolValue(bool defaultValue = false)
    {
        // bool.TryParse accepts only "true" or "false" in any letter case, with surrounding
        // whitespace allowed. "1", "yes" or "on" fall back to defaultValue.
        return bool.TryParse(Value, out bool result) ? result : defaultValue;
    }

    /// <summary>
    /// Get the decimal value of this setting
    /// </summary>
    public decimal GetDecimalValue(decimal defaultValue = 0m)
    {
        // Parses with the current culture's number format, so how separators in Value are read
        // depends on that culture. Unparsable text returns defaultValue.
        return decimal.TryParse(Value, out decimal result) ? result : defaultValue;
    }
}

/// <summary>
/// Gift Card for stored value payments.
/// </summary>
public class GiftCard : IEntity<int>
{
    public int Id { get; set; }

    /// <summary>
    /// Card identifier (barcode/QR code value)
    /// </summary>
    [Required(ErrorMessage = "Hediye kartı kodu zorunludur.")]
    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Initial balance loaded on the card
    /// </summary>
    public decimal InitialBalance { get; set; }

    /// <summary>
    /// Current remaining balance on the card
    /// </summary>
    public decimal CurrentBalance { get; set; }

    /// <summary>
    /// Customer who owns the card (optional)
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Whether the card is active and can be used
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Expiry date for the card (null = no expiry)
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    /// <summary>
    /// The [Timestamp] attribute makes this database-computed value EF Core's concurrency token. An
    /// update whose loaded xmin no longer matches the row fails with a concurrency exception
    /// instead of overwriting the concurrent change.
    /// </summary>
    [Timestamp]
    [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    [JsonIgnore]
    public uint xmin { get; set; }

    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual Business Business { get; set; } = null!;

    [JsonIgnore]
    public virtual Customer? Customer { get; set; }

    /// <summary>
    /// Starts as an empty list, so the collection is never null on a newly constructed card.
    /// </summary>
    [JsonIgnore]
    public virtual ICollection<GiftCardTransaction> Transactions { get; set; } = new List<GiftCardTransaction>();
}

/// <summary>
/// Transaction history for a gift card (load, spend, refund, expire).
/// </summary>
public class GiftCardTransaction : IEntity<int>
{
    public int Id { get; set; }
    public int GiftCardId { get; set; }

    /// <summary>
    /// Positive = load/refund, Negative = spend
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// TransactionType is free text of up to 30 characters, and nothing in this class limits it to
    /// particular kinds.
    /// </summary>
    [Required]
    [MaxLength(30)]
    public string TransactionType { get; set; } = string.Empty;

    /// <summary>
    /// Linked order (when spending on an order)
    /// </summary>
    public int? OrderId { get; set; }

    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? UpdatedAt { get; set; }

    public int BusinessId { get; set; }

    [JsonIgnore]
    public virtual GiftCard GiftCard { get; set; } = null!;

    [JsonIgnore]
    public virtual Order? Order { get; set; }
}
