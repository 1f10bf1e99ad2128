using ALDENO.DataProviders.Models;

namespace ALDENO.Notifications;

/// <summary>
/// Chat-side notifications for new messages and inactive hands.
/// </summary>
public interface INotificationService
{
    Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken);
    /// <summary>
    /// isWarning chooses between a warning and a final inactivity notice.
    /// </summary>
    Task NotifyInactivePlayerAsync(HandModel hand, bool isWarning, CancellationToken cancellationToken);
}
