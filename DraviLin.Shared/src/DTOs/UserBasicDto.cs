namespace DraviLin.Shared.DTOs;

/// <summary>
/// Basic user information (for dropdowns, references)
/// </summary>
public class UserBasicDto
{
    /// <summary>
    /// Guid id, unlike the int ids used on activity entries.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}
