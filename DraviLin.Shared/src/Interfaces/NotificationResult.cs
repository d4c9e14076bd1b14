/*
 * Outcome of sending a notification: a success flag plus an optional error message and external
 * identifier.
 */
using DraviLin.Shared.Models;

namespace DraviLin.Shared.Interfaces
{
    /// <summary>
    /// Notification sending result
    /// </summary>
    public class NotificationResult
    {
        public bool Success { get; set; }

        public string? ErrorMessage { get; set; }

        public string? ExternalId { get; set; }
    }
}
