/*
 * Holds a scheduled appointment or reservation for a business, optionally linked to a customer,
 * pet record, table and assigned user. Navigation properties are marked JsonIgnore, so JSON output
 * carries only the foreign key ids. Data annotations cap the text lengths, xmin serves as a
 * concurrency token, and SyncId gets a fresh Guid on each new instance.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    public class Appointment : IEntity<int>, ILocalFirstSyncEntity
    {
        public int Id { get; set; }

        [Timestamp]
        public uint xmin { get; set; }

        public int BusinessId { get; set; }
        [JsonIgnore]
        public virtual Business Business { get; set; } = null!;

        public int? CustomerId { get; set; }
        [JsonIgnore]
        public virtual Customer? Customer { get; set; }
        public int? PetRecordId { get; set; }
        [JsonIgnore]
        public virtual PetRecord? PetRecord { get; set; }

        /// <summary>
        /// Validation fails for a null, empty or whitespace-only title, and for one over 200
        /// characters, with the Turkish messages shown.
        /// </summary>
        [Required(ErrorMessage = "Başlık zorunludur.")]
        [MaxLength(200, ErrorMessage = "Başlık en fazla 200 karakter olabilir.")]
        public string Title { get; set; } = string.Empty;

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        [MaxLength(30)]
        public string Status { get; set; } = "Scheduled";

        [MaxLength(100)]
        public string? AppointmentType { get; set; }

        public Guid? AssignedUserId { get; set; }

        /// <summary>
        /// Stored on its own; nothing in this class derives it from StartTime and EndTime.
        /// </summary>
        public int DurationMinutes { get; set; } = 30;
        [MaxLength(1000)]
        public string? Notes { get; set; }

        public int? TableId { get; set; }
        [JsonIgnore]
        public virtual Table? Table { get; set; }
        public int? GuestCount { get; set; }

        [MaxLength(16)]
        public string? Source { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // ILocalFirstSyncEntity
        public Guid? SyncId { get; set; } = Guid.NewGuid();
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new appointment never exposes a null collection.
        /// </summary>
        [JsonIgnore]
        public virtual ICollection<MedicalRecord> MedicalRecords { get; set; } = new List<MedicalRecord>();
    }
}
