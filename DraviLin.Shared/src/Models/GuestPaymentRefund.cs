using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models;

/// <summary>
/// Misafir ödemesinin iade kaydı.
/// </summary>
[Table("GuestPaymentRefunds")]
public class GuestPaymentRefund : ITenantScopedEntity
{
    /// <summary>
    /// Refund row for a guest card payment; amounts are whole kuruş in a long, so no fractional
    /// rounding happens here.
    /// </summary>
    [Key]
    public int Id { get; set; }

    public int BusinessId { get; set; }

    /// <summary>İadesi istenen misafir ödemesi.</summary>
    public int GuestPaymentId { get; set; }

    /// <summary>İade tutarı (kuruş).</summary>
    public long AmountKurus { get; set; }

    /// <summary>
    /// Defaults to "staff"; any other kinds are not listed in this model, so keep values within 30
    /// characters.
    /// </summary>
    [Required]
    [MaxLength(30)]
    public string Kind { get; set; } = "staff";

    /// <summary>requested | sent | confirmed | failed | refund-failed-manual | manual-mark</summary>
    [Required]
    [MaxLength(30)]
    public string Status { get; set; } = "requested";

    [Required]
    [MaxLength(300)]
    public string Reason { get; set; } = string.Empty;

    /// <summary>Banka işlem referansı.</summary>
    [Required]
    [MaxLength(64)]
    public string ReferenceNo { get; set; } = string.Empty;

    /// <summary>Gateway'in bildirdiği hata kodu.</summary>
    [MaxLength(20)]
    public string? ProviderErrorCode { get; set; }

    /// <summary>
    /// Optional link to an order-level refund; null when the refund was raised on the guest payment
    /// alone.
    /// </summary>
    public int? OrderRefundId { get; set; }

    /// <summary>İadeyi isteyen kullanıcı.</summary>
    public Guid? RequestedByUserId { get; set; }

    /// <summary>
    /// Retry counter paired with NextAttemptAtUtc; starts at zero for a new request.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>Bir sonraki deneme zamanı.</summary>
    public DateTime? NextAttemptAtUtc { get; set; }

    /// <summary>İadenin gönderildiği an.</summary>
    public DateTime? SentAtUtc { get; set; }

    /// <summary>Terminal onayının alındığı an.</summary>
    public DateTime? ConfirmedAtUtc { get; set; }

    /// <summary>
    /// Non-nullable and without a default, so the writer must set both stamps explicitly or they
    /// stay DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
