using ALDENO.Types;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.PushNotifications;

namespace ALDENO.Notifications;

/// <summary>
/// Push-based INotificationService. All delivery goes through IFcmNotificationService.
/// </summary>
public class PushNotificationService : INotificationService
{
    private readonly IFcmNotificationService fcmNotificationService;

    public PushNotificationService(IFcmNotificationService _fcmNotificationService)
    {
        fcmNotificationService = _fcmNotificationService;
    }

    public async Task NotifyInactivePlayerAsync(HandModel hand, bool isFinal, CancellationToken cancellationToken)
    {
        var translation = hand.Player.GetTranslation();

        // InactivePlayersTimer passes true for the final notice and false for the warning. In the
        // warning, the body depends on the hand type. In the final notice, the title depends on it
        // instead. The main hand gets the plain text and every other hand type gets the WeakHand
        // variant.
        if (!isFinal)
        {
            await fcmNotificationService.SendInactiveNotificationAsync(
                hand.Player,
                title: translation.Push_InactiveWarning_Title,
                text: hand.HandType == HandType.Main ? translation.Push_InactiveWarning_Body : translation.Push_InactiveWarning_Body_WeakHand,
                cancellationToken);

            return;
        }

        await fcmNotificationService.SendInactiveNotificationAsync(
            hand.Player,
            title: hand.HandType == HandType.Main ? translation.Push_InactiveNotification_Title : translation.Push_InactiveNotification_Title_WeakHand,
            text: translation.Push_InactiveNotification_Body,
            cancellationToken);
    }

    public async Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken)
    {
        // Title and text are left null so the FCM service builds them in the recipient's language.
        await fcmNotificationService.SendNewMessageNotificationAsync(message, cancellationToken: cancellationToken);
    }
}
