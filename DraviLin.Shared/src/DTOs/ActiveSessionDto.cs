/*
 * Holds one login session for display: device, IP address, location, start time, last activity
 * time, and whether it is the caller's current session.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// Active session information
/// </summary>
public class ActiveSessionDto
{
    public string Id { get; set; } = string.Empty;
    public string DeviceInfo { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastActiveAt { get; set; }
    public bool IsCurrent { get; set; }
}
