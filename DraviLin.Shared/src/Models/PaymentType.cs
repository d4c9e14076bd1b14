/*
 * Describes a business's payment method as an Entity Framework entity. Validation and column
 * attributes fix its lengths, ranges and decimal precision. Navigation properties link it to its
 * business, an optional currency, an optional default account, the payments made with it and its
 * per-revenue-center settings. Most flags and amounts have initial values, so a newly built
 * instance is an active, cash, receipt-printing type with zero commission until a caller changes
 * them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Enums;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

public class PaymentType : IEntity, IEntity<int>, IOrdered
{
    [Key]
    public int Id { get; set; }
    /// <summary>
    /// Each new instance gets its own Guid from the initializer, and a value read from the store
    /// replaces it.
    /// </summary>
    public Guid? SyncId { get; set; } = Guid.NewGuid();
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;
    [Required]
    [StringLength(10)]
    public string Code { get; set; } = string.Empty;
    [StringLength(500)]
    public string? Description { get; set; }
    [StringLength(7)]
    public string ColorCode { get; set; } = "#28a745";
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public PaymentTenderCategory Category { get; set; } = PaymentTenderCategory.Cash;

    public PaymentCollectionMode CollectionMode { get; set; } = PaymentCollectionMode.ManualExternalRecord;

    public bool PrintReceipt { get; set; } = true;
    public bool PrintCustomerCopy { get; set; }
    public int BusinessId { get; set; }
    public int? CurrencyId { get; set; }
    [ForeignKey("CurrencyId")]
    public virtual Currency? Currency { get; set; }
    public bool IsDefault { get; set; } = false;
    /// <summary>
    /// DisplayOrder is not mapped and only forwards to Order. Both names always read and write the
    /// same value, and only Order reaches the database, under the column named DisplayOrder.
    /// </summary>
    [NotMapped]
    public int DisplayOrder
    {
        get => Order;
        set => Order = value;
    }

    public bool RequiresApproval { get; set; } = false;
    /// <summary>
    /// The range check rejects values below 0 or above 100. decimal(5,2) holds up to three integer
    /// digits and two fractional digits, so 100.00 still fits.
    /// </summary>
    [Range(0, 100, ErrorMessage = "Commission rate must be between 0 and 100.")]
    [Column(TypeName = "decimal(5,2)")]
    public decimal CommissionRate { get; set; } = 0;
    [Column(TypeName = "decimal(18,2)")]
    public decimal FixedCommissionAmount { get; set; } = 0;

    // İşlem limitleri
    [Column(TypeName = "decimal(18,2)")]
    public decimal? MinAmount { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? MaxAmount { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? MinimumAmount { get; set; }
    [Column(TypeName = "decimal(18,2)")]
    public decimal? MaximumAmount { get; set; }

    // POS entegrasyonu
    [StringLength(100)]
    public string? PosDeviceName { get; set; }
    [StringLength(100)]
    public string? PosIntegrationId { get; set; }
    [StringLength(50)]
    public string? PosDeviceId { get; set; }
    [StringLength(200)]
    public string? IntegrationSettings { get; set; }
    public bool AllowPartialPayment { get; set; } = false;

    // Muhasebe entegrasyonu
    public int? DefaultAccountId { get; set; }
    [ForeignKey("DefaultAccountId")]
    public virtual Account? DefaultAccount { get; set; }

    // Raporlama
    [Column("DisplayOrder")]
    public int Order { get; set; } = 0;
    [StringLength(50)]
    public string? AccountingCode { get; set; }
    [Range(0.0, 100.0, ErrorMessage = "Komisyon oranı 0 ile 100 arasında olmalı.")]
    [Column("FixedCommission", TypeName = "decimal(18,2)")]
    public decimal? ReportCommissionRate { get; set; }

    // Özel gereksinimler
    public bool RequiresSignature { get; set; } = false;
    public bool IsRestrictedToRevenueCenter { get; set; } = false;
    public bool AffectsCashDrawer { get; set; } = false;

    // UI davranışı
    [StringLength(100)]
    public string? IconClass { get; set; }
    [StringLength(50)]
    public string? Color { get; set; }

    public DateTime? UpdatedAt { get; set; }

    [ForeignKey("BusinessId")]
    public virtual Business Business { get; set; } = null!;
    /// <summary>
    /// Both collections start as empty lists, so code can add to or enumerate them on a new
    /// instance without a null check.
    /// </summary>
    public virtual ICollection<Payment> Payments { get; set; } = new List<Payment>();
    public virtual ICollection<PaymentTypeRevenueCenter> PaymentTypeRevenueCenters { get; set; } = new List<PaymentTypeRevenueCenter>();
}
