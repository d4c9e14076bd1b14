/*
 * Records one audited change for a business: which entity and action, who made it and from where,
 * and before and after values stored as strings. CorrelationId groups records that come from the
 * same user operation. IntegrityHash and PrevHash link each record to the one before it in a hash
 * chain, with HashVersion labelling how the hash was built.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.Models
{
    public class AuditLog
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Required on a non-nullable int never fails, because the value cannot be null; an unset
        /// BusinessId stays 0.
        /// </summary>
        [Required]
        public int BusinessId { get; set; }

        public Guid? UserId { get; set; }

        [Required]
        [MaxLength(100)]
        public string EntityName { get; set; } = string.Empty;

        [Required]
        [MaxLength(100)]
        public string EntityId { get; set; } = string.Empty;

        [Required]
        [MaxLength(50)]
        public string Action { get; set; } = string.Empty;

        [MaxLength(50)]
        public string? EntityType { get; set; }

        [MaxLength(50)]
        public string? ActionType { get; set; }

        [MaxLength(50)]
        public string? ResourceType { get; set; }

        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        public string? Changes { get; set; }
        public string? ChangeData { get; set; }

        /// <summary>
        /// Unlike ActivityLog there is no default here, so an unset value stays DateTime.MinValue,
        /// and Required does not catch it.
        /// </summary>
        [Required]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Allows 45 characters, enough for the longest textual IPv6 address, including IPv4-mapped
        /// forms.
        /// </summary>
        [MaxLength(45)]
        public string? IpAddress { get; set; }

        [MaxLength(500)]
        public string? UserAgent { get; set; }

        /// <summary>
        /// Records count as successful unless the caller sets this to false.
        /// </summary>
        public bool IsSuccess { get; set; } = true;

        public string? AdditionalData { get; set; }
        public string? Metadata { get; set; }

        [MaxLength(200)]
        public string? Description { get; set; }
        public string? Source { get; set; }
        public string? ResourceId { get; set; }

        [MaxLength(100)]
        public string? Username { get; set; }

        /// <summary>Aynı kullanıcı işleminden türeyen audit kayıtlarını birleştirir.</summary>
        [MaxLength(128)]
        public string? CorrelationId { get; set; }

        /// <summary>Bu kaydın içerik + zincir hash'i.</summary>
        [MaxLength(88)]
        public string? IntegrityHash { get; set; }

        /// <summary>Önceki kaydın hash'i (zincirin önceki halkası).</summary>
        [MaxLength(88)]
        public string? PrevHash { get; set; }

        /// <summary>Kaydı üreten kaynak olayın anahtarı; null = eski satır.</summary>
        [MaxLength(256)]
        public string? SourceEventKey { get; set; }

        /// <summary>
        /// New records are labelled hash version 1 unless set otherwise.
        /// </summary>
        public short HashVersion { get; set; } = 1;

        // Navigation properties
        public virtual Business Business { get; set; } = null!;
        /// <summary>
        /// Nullable to match UserId, so a record can exist without a linked user.
        /// </summary>
        public virtual User? User { get; set; }
    }
}
