using ALDENO.DataProviders.Models;

namespace ALDENO.Notifications;

/// <summary>
/// Chat-side notifications for new messages and inactive hands.
/// </summary>
public interface INotificationService
{
    Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken);
    /// <summary>
    /// isFinal chooses between the final inactivity notice (true) and a warning (false).
    /// </summary>
    Task NotifyInactivePlayerAsync(HandModel hand, bool isFinal, CancellationToken cancellationToken);
}
