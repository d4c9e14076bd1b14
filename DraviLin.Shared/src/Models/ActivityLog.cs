/*
 * ActivityLog records one user action with the acting username, the IP address and a timestamp.
 * ActivityLogDto carries only the user id, action, entity type, entity id and details, without the
 * Id, Username, IpAddress or Timestamp.
 */
namespace DraviLin.Shared.Models
{
    public class ActivityLog
    {
        public int Id { get; set; }
        public Guid UserId { get; set; }
        
        public string Username { get; set; } = string.Empty;
        
        public string Action { get; set; } = string.Empty;
        
        public string EntityType { get; set; } = string.Empty;
        
        public string? EntityId { get; set; }
        
        public string Details { get; set; } = string.Empty;
        
        public string IpAddress { get; set; } = string.Empty;
        
        /// <summary>
        /// Defaults to the UTC time at construction, so an unset value records when the object was
        /// created.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    public class ActivityLogDto
    {
        public Guid UserId { get; set; }
        
        public string Action { get; set; } = string.Empty;
        
        public string EntityType { get; set; } = string.Empty;
        
        public string? EntityId { get; set; }
        
        public string Details { get; set; } = string.Empty;
    }
}
