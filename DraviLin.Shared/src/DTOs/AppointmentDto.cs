/*
 * Holds one appointment's data as settable properties with no behavior; customer, pet, assigned
 * user and table links are nullable ids paired with nullable display names, so each may be absent.
 */
namespace DraviLin.Shared.DTOs;

public class AppointmentDto
{
    public int Id { get; set; }
    public Guid? SyncId { get; set; }
    public int BusinessId { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public int? PetRecordId { get; set; }
    public string? PetName { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public string? AppointmentType { get; set; }
    public Guid? AssignedUserId { get; set; }
    public string? AssignedUserName { get; set; }
    /// <summary>
    /// New instances start as "Scheduled" unless the caller sets another status.
    /// </summary>
    public string Status { get; set; } = "Scheduled";
    public string? Notes { get; set; }
    public int? TableId { get; set; }
    public string? TableName { get; set; }
    public int? GuestCount { get; set; }
    /// <summary>
    /// Defaults to 30 and is not derived here from StartTime and EndTime.
    /// </summary>
    public int DurationMinutes { get; set; } = 30;
    public string? Source { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
