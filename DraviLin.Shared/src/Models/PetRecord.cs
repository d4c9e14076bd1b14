/*
 * Defines two veterinary entities: a customer's animal with its identity, health notes and links
 * to appointments and medical records, and a dated weight measurement tied to one such animal.
 * Every navigation property is marked JsonIgnore. Serializing either type therefore emits the
 * foreign key ids but not the related objects.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Veteriner modülü — müşterinin (<see cref="Customer"/>) sahip olduğu hayvan.
    /// </summary>
    public class PetRecord : IEntity, IEntity<int>, ILocalFirstSyncEntity
    {
        public int Id { get; set; }

        /// <summary>
        /// Satır-seviyesi optimistik eşzamanlılık damgası (postgres sistem sütunu).
        /// </summary>
        [Timestamp]
        public uint xmin { get; set; }
        public int BusinessId { get; set; }
        [JsonIgnore]
        public virtual Business Business { get; set; } = null!;
        public int CustomerId { get; set; }
        [JsonIgnore]
        public virtual Customer Customer { get; set; } = null!;
        /// <summary>
        /// Required rejects null, empty or whitespace-only names, and MaxLength caps the length.
        /// Each attribute reports its own Turkish message.
        /// </summary>
        [Required(ErrorMessage = "Hayvan adı zorunludur.")]
        [MaxLength(100, ErrorMessage = "Hayvan adı en fazla 100 karakter olabilir.")]
        public string Name { get; set; } = string.Empty;
        [Required(ErrorMessage = "Tür zorunludur.")]
        [MaxLength(50)]
        public string Species { get; set; } = string.Empty;
        [MaxLength(100)]
        public string? Breed { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// Holds a single current weight with no unit field. The dated readings, each with its own
        /// unit, are kept in PetWeightRecord.
        /// </summary>
        public decimal? Weight { get; set; }
        [MaxLength(20)]
        public string? Gender { get; set; }
        [MaxLength(50)]
        public string? MicrochipId { get; set; }
        [MaxLength(500)]
        public string? Allergies { get; set; }
        [MaxLength(1000)]
        public string? Notes { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
        [JsonIgnore]
        public virtual ICollection<Appointment> Appointments { get; set; } = new List<Appointment>();
        [JsonIgnore]
        public virtual ICollection<MedicalRecord> MedicalRecords { get; set; } = new List<MedicalRecord>();

        /// <summary>
        /// Each new instance gets a fresh Guid from the initializer, and a value read from the
        /// store replaces it.
        /// </summary>
        public Guid? SyncId { get; set; } = Guid.NewGuid();
    }

    /// <summary>
    /// Stores one weight reading per row. Several rows sharing a PetRecordId can be ordered by
    /// MeasuredAt to give a weight history.
    /// </summary>
    public class PetWeightRecord : IEntity, IEntity<int>
    {
        public int Id { get; set; }
        public int PetRecordId { get; set; }
        [JsonIgnore]
        public virtual PetRecord PetRecord { get; set; } = null!;
        public int BusinessId { get; set; }
        [JsonIgnore]
        public virtual Business Business { get; set; } = null!;
        public DateTime MeasuredAt { get; set; } = DateTime.UtcNow;
        public decimal Weight { get; set; }
        [MaxLength(10)]
        public string Unit { get; set; } = "kg";
        [MaxLength(500)]
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UpdatedAt { get; set; }
    }
}
