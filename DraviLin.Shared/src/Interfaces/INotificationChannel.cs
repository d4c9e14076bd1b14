/*
 * A channel names its ChannelType, reports IsConfigured, and sends messages asynchronously with
 * cancellation.
 */
namespace DraviLin.Shared.Interfaces;

public interface INotificationChannel
{
    string ChannelType { get; }

    Task<NotificationResult> SendAsync(NotificationMessage message, CancellationToken ct = default);

    bool IsConfigured { get; }
}
