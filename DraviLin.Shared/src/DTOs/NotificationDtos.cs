/*
 * Holds notification payloads: CreateNotificationDto with length limits for validation,
 * UpdateNotificationDto for read-state changes, and NotificationFilterDto for query criteria and
 * paging.
 */
using System.ComponentModel.DataAnnotations;

namespace DraviLin.Shared.DTOs
{
    public class CreateNotificationDto
    {
        [Required]
        public int BusinessId { get; set; }
        
        /// <summary>
        /// Required rejects null, empty and whitespace strings by default, so leaving Type or Title
        /// at their empty default fails validation.
        /// </summary>
        [Required]
        [StringLength(100)]
        public string Type { get; set; } = string.Empty;
        
        [Required]
        [StringLength(500)]
        public string Title { get; set; } = string.Empty;
        
        [StringLength(2000)]
        public string? Message { get; set; }
        
        [StringLength(50)]
        public string Priority { get; set; } = "Info";
        
        [StringLength(100)]
        public string? Icon { get; set; }
        
        [StringLength(500)]
        public string? ActionUrl { get; set; }
        
        [StringLength(100)]
        public string? ActionLabel { get; set; }
        
        /// <summary>
        /// IsGlobal defaults to false and UserId is nullable, so a notification can be created
        /// without naming a specific user.
        /// </summary>
        public bool IsGlobal { get; set; } = false;
        
        public Guid? UserId { get; set; }
        
        public DateTime? ExpiresAt { get; set; }
        
        [StringLength(1000)]
        public string? Metadata { get; set; }
    }

    public class UpdateNotificationDto
    {
        /// <summary>
        /// Both members are nullable, so either can be omitted from an update.
        /// </summary>
        public bool? IsRead { get; set; }
        public DateTime? ReadAt { get; set; }
    }

    public class NotificationFilterDto
    {
        public int? BusinessId { get; set; }
        public Guid? UserId { get; set; }
        public string? Type { get; set; }
        public string? Priority { get; set; }
        public bool? IsRead { get; set; }
        public bool? IsGlobal { get; set; }
        public DateTime? CreatedAfter { get; set; }
        public DateTime? CreatedBefore { get; set; }
        /// <summary>
        /// Left unset, IncludeExpired is false, Skip is 0 and Take is 50.
        /// </summary>
        public bool IncludeExpired { get; set; } = false;
        public int Skip { get; set; }
        public int Take { get; set; } = 50;
    }
}
