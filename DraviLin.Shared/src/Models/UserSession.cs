/*
 * Entity for one user's session at a business, holding its token, activity and expiry times,
 * screen-lock state, client details and how it ended. New instances start active and unlocked, and
 * CreatedAt and UpdatedAt default to UTC now at construction. StartTime, LastActivityTime and
 * ExpiryTime have no default, so they stay at DateTime.MinValue until set.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.Models
{
    /// <summary>
    /// Kullanıcı oturum bilgileri
    /// </summary>
    public class UserSession
    {
        [Key]
        public int Id { get; set; }

        public Guid UserId { get; set; }

        public int BusinessId { get; set; }

        [MaxLength(500)]
        public string SessionToken { get; set; } = string.Empty;

        public DateTime StartTime { get; set; }

        public DateTime LastActivityTime { get; set; }

        public DateTime ExpiryTime { get; set; }

        public bool IsActive { get; set; } = true;

        public bool IsScreenLocked { get; set; } = false;

        public DateTime? ScreenLockTime { get; set; }

        /// <summary>
        /// 45 characters is enough for the longest textual IPv6 form, including IPv4-mapped
        /// addresses.
        /// </summary>
        [MaxLength(45)]
        public string? IpAddress { get; set; }

        [MaxLength(500)]
        public string? UserAgent { get; set; }

        [MaxLength(200)]
        public string? DeviceInfo { get; set; }

        public DateTime? EndTime { get; set; }

        [MaxLength(100)]
        public string? EndReason { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        // Navigation Properties
        public virtual User? User { get; set; }
        public virtual Business? Business { get; set; }
    }
}
