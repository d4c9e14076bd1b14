/*
 * Logs one use of a customer package, optionally linked to an appointment and a staff user.
 * UsageDate and CreatedAt default to the time of construction. Both navigations are kept out of
 * JSON, so serialized logs carry only the ids.
 */
using DraviLin.Shared.Interfaces;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models
{
    public class PackageUsageLog : IEntity, ILocalFirstOperationEntity
    {
        public int Id { get; set; }
        public int CustomerPackageId { get; set; }
        public int? AppointmentId { get; set; }
        public Guid? StaffUserId { get; set; }
        public DateTime UsageDate { get; set; } = DateTime.UtcNow;
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string? SourceOperationId { get; set; }
        public DateTime? UpdatedAt { get; set; }
        public int BusinessId { get; set; }

        // Navigation properties
        [JsonIgnore]
        public virtual CustomerPackage CustomerPackage { get; set; } = null!;
        [JsonIgnore]
        public virtual Appointment? Appointment { get; set; }
    }
}
