/*
 * Holds one recorded user action, with optional details and source IP, plus its creation time.
 */
namespace DraviLin.Shared.DTOs;

/// <summary>
/// User activity log entry
/// </summary>
public class UserActivityDto
{
    public int Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? IpAddress { get; set; }
    public DateTime CreatedAt { get; set; }
}
