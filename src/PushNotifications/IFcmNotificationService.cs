/*
 * Declares push notifications to players' devices. There is one low-level send to a single device
 * token. The other sends are tied to events: new, confirmed, discarded and reverted games, passed
 * qualification, confirmation reminders, inactivity and private messages. Each of these takes a
 * player and a title and text supplied by the caller.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.PushNotifications;

public interface IFcmNotificationService
{
    /// <summary>
    /// Returns a string from the send. pushType defaults to Information and tags the kind of push.
    /// </summary>
    Task<string> SendNotificationAsync(string targetToken, string title, string text,
        PushType pushType = PushType.Information,
        CancellationToken cancellationToken = default);

    Task SendNewGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken = default);

    Task SendConfirmedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken);

    Task SendDiscardedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken);

    Task SendRevertGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken);

    Task SendQualificationPassedNotificationAsync(PlayerModel player, string title, string text,
        CancellationToken cancellationToken);

    Task SendConfirmReminderAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken);

    Task SendInactiveNotificationAsync(PlayerModel player, string title, string text, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Takes only the message, because title and text are optional here, unlike in the other event
    /// sends.
    /// </summary>
    Task SendNewMessageNotificationAsync(
        PrivateMessagesModel message,
        string? title = null,
        string? text = null,
        CancellationToken cancellationToken = default);

}
