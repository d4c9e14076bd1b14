namespace DraviLin.Shared.Interfaces;

/// <summary>
/// A message handed to an INotificationChannel: who receives it and what it says.
/// </summary>
public class NotificationMessage
{
    public string Recipient { get; set; } = string.Empty;

    public string? Subject { get; set; }

    public string Body { get; set; } = string.Empty;
}
