/*
 * Describes one inpatient stay of a pet: admission and optional discharge dates, cage, daily
 * charge, a free-text Status that starts as "Active", and the HospitalizationDailyLog entries that
 * point back to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Yatılı hasta hayvan kaydı — kafes, günlük ücret, taburcu bilgisi.
    /// </summary>
    public class HospitalizationRecord : IEntity<int>
    {
        public int Id { get; set; }

        public int BusinessId { get; set; }

        public int PetRecordId { get; set; }

        public int? CustomerId { get; set; }

        [Required(ErrorMessage = "Yatış nedeni zorunludur.")]
        public string Reason { get; set; } = string.Empty;

        public DateTime AdmissionDate { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Null until a discharge is recorded; the model itself enforces no ordering against
        /// AdmissionDate and no link to Status.
        /// </summary>
        public DateTime? DischargeDate { get; set; }

        public string? Diagnosis { get; set; }

        [MaxLength(20)]
        public string? CageNumber { get; set; }

        public decimal DailyRate { get; set; }

        [MaxLength(30)]
        public string Status { get; set; } = "Active";

        public string? Notes { get; set; }

        public Guid? CreatedByUserId { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UpdatedAt { get; set; }

        [JsonIgnore]
        public virtual Business? Business { get; set; }

        [JsonIgnore]
        public virtual PetRecord? PetRecord { get; set; }

        [JsonIgnore]
        public virtual Customer? Customer { get; set; }

        /// <summary>
        /// Starts as an empty list, so code can add logs or enumerate them without a null check
        /// even when the logs were not loaded.
        /// </summary>
        [JsonIgnore]
        public virtual ICollection<HospitalizationDailyLog> DailyLogs { get; set; } = new List<HospitalizationDailyLog>();
    }
}
