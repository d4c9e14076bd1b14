namespace DraviLin.Shared.DTOs;

/// <summary>
/// Request to update user profile
/// </summary>
public class UpdateProfileRequest
{
    /// <summary>
    /// A null field is left unchanged; an empty string is a value, so the caller must tell the two
    /// apart.
    /// </summary>
    public string? FullName { get; set; }
    public string? Phone { get; set; }
    public string? AvatarUrl { get; set; }
}

/// <summary>
/// Request to update user preferences
/// </summary>
public class UpdatePreferencesRequest
{
    /// <summary>
    /// Notifications is replaced as a whole object; a partial object still sets all four flags.
    /// </summary>
    public string? Theme { get; set; }
    public string? Language { get; set; }
    public NotificationSettingsDto? Notifications { get; set; }
    public string? DateFormat { get; set; }
    public string? TimeFormat { get; set; }
    public int? PageSize { get; set; }
}
