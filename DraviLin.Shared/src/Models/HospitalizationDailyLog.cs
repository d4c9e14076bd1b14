/*
 * Holds one dated health entry for a hospitalized animal, tied to its stay through
 * HospitalizationRecordId and the HospitalizationRecord navigation; LogDate and CreatedAt default
 * to the current UTC time when the object is constructed.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using DraviLin.Shared.Interfaces;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Hasta hayvanın günlük sağlık kaydı — vital değerler, yemek, ilaç, notlar.
    /// </summary>
    public class HospitalizationDailyLog : IEntity<int>
    {
        public int Id { get; set; }
        public int HospitalizationRecordId { get; set; }

        /// <summary>Kayıt tarihi (günlük takip)</summary>
        public DateTime LogDate { get; set; } = DateTime.UtcNow;

        public decimal? Temperature { get; set; }

        public decimal? Weight { get; set; }

        [MaxLength(50)]
        public string? FoodIntake { get; set; }

        public string? Medication { get; set; }

        public string? Observations { get; set; }

        public Guid? LoggedByUserId { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime? UpdatedAt { get; set; }

        public int BusinessId { get; set; }

        /// <summary>
        /// JsonIgnore keeps the parent record out of JSON output, because the parent's DailyLogs
        /// list contains this log and writing both directions would loop back.
        /// </summary>
        [JsonIgnore]
        public virtual HospitalizationRecord? HospitalizationRecord { get; set; }
    }
}
