namespace DraviLin.Shared.DTOs;

/// <summary>
/// User profile response DTO
/// </summary>
public class UserProfileDto
{
    /// <summary>
    /// Read-only profile view; Preferences is never null because it starts with defaults.
    /// </summary>
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Position { get; set; }

    /// <summary>
    /// User's preferences
    /// </summary>
    public UserPreferencesDto Preferences { get; set; } = new();

    /// <summary>
    /// Business association
    /// </summary>
    public int? BusinessId { get; set; }
    public string? BusinessName { get; set; }

    /// <summary>
    /// Account metadata
    /// </summary>
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }

    /// <summary>
    /// Security indicator
    /// </summary>
    public bool HasPassword { get; set; }
}

/// <summary>
/// User preferences container
/// </summary>
public class UserPreferencesDto
{
    /// <summary>
    /// These defaults apply whenever no stored value overrides them, for example 20 rows per page
    /// and day-first dates.
    /// </summary>
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "tr";
    public NotificationSettingsDto Notifications { get; set; } = new();
    public string DateFormat { get; set; } = "dd.MM.yyyy";
    public string TimeFormat { get; set; } = "HH:mm";
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Notification settings container
/// </summary>
public class NotificationSettingsDto
{
    /// <summary>
    /// All alerts default to on, so a user with no stored choice receives every notification.
    /// </summary>
    public bool Email { get; set; } = true;
    public bool Push { get; set; } = true;
    public bool OrderAlerts { get; set; } = true;
    public bool StockAlerts { get; set; } = true;
}
