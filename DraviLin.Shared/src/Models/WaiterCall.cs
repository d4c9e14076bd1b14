/*
 * Entity for a customer's call for service at a business, optionally tied to a QR session, a QR
 * code and a table, and recording who acknowledged and who completed it. Status, CallType and
 * Priority are free strings that default to pending, waiter and normal. Every navigation property
 * is marked JsonIgnore, so serializing a call emits only the foreign key values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Waiter call/service request model
    /// </summary>
    public class WaiterCall : IEntity<int>
    {
        [Key]
        public int Id { get; set; }

        public int BusinessId { get; set; }

        [ForeignKey("BusinessId")]
        [JsonIgnore]
        public virtual Business? Business { get; set; }

        public int? QrSessionId { get; set; }

        [ForeignKey("QrSessionId")]
        [JsonIgnore]
        public virtual QrSession? QrSession { get; set; }

        public int? QrCodeId { get; set; }

        [ForeignKey("QrCodeId")]
        [JsonIgnore]
        public virtual QrCode? QrCode { get; set; }

        public int? TableId { get; set; }

        [ForeignKey("TableId")]
        [JsonIgnore]
        public virtual Table? Table { get; set; }

        [Required]
        [StringLength(50)]
        public string CallType { get; set; } = "waiter";

        [StringLength(500)]
        public string? Notes { get; set; }

        [StringLength(80)]
        public string? AskText { get; set; }

        [StringLength(100)]
        public string? CustomerName { get; set; }

        [StringLength(20)]
        public string? CustomerPhone { get; set; }

        [Required]
        [StringLength(50)]
        public string Status { get; set; } = "pending";

        [Required]
        [StringLength(20)]
        public string Priority { get; set; } = "normal";

        public Guid? AcknowledgedByUserId { get; set; }

        [ForeignKey("AcknowledgedByUserId")]
        [JsonIgnore]
        public virtual User? AcknowledgedByUser { get; set; }

        public DateTime? AcknowledgedAt { get; set; }

        public Guid? CompletedByUserId { get; set; }

        [ForeignKey("CompletedByUserId")]
        [JsonIgnore]
        public virtual User? CompletedByUser { get; set; }

        public DateTime? CompletedAt { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UpdatedAt { get; set; }

        [NotMapped]
        public double WaitingMinutes
        {
            // A pending call is measured up to the current UTC time; otherwise the end point is
            // AcknowledgedAt, then CompletedAt, then now. For example, a call created at 10:00,
            // acknowledged at 10:04 and completed at 10:20 gives 4 minutes. A non-pending call
            // with neither timestamp keeps growing like a pending one.
            get
            {
                if (Status == "pending")
                    return (DateTime.UtcNow - CreatedAt).TotalMinutes;
                else
                    return ((AcknowledgedAt ?? CompletedAt ?? DateTime.UtcNow) - CreatedAt).TotalMinutes;
            }
        }

        /// <summary>
        /// These flags compare Status exactly and case-sensitively, so any other status, or a
        /// different casing, makes all three false.
        /// </summary>
        [NotMapped]
        public bool IsPending => Status == "pending";

        [NotMapped]
        public bool IsAcknowledged => Status == "acknowledged";

        [NotMapped]
        public bool IsCompleted => Status == "completed";
    }
}
