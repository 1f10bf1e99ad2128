/*
 * Sends Firebase Cloud Messaging pushes to every token a player has registered. Each public Send
 * method reads the player's tokens from the repository and awaits SendNotificationAsync once per
 * token, tagging the message with a PushType. SendNotificationAsync returns the Firebase message
 * id, or null after any failure. Failures are handled there and never reach the caller, so one bad
 * token does not stop the loop. A token that Firebase reports as not found is marked inactive in
 * the repository.
 */
using System.Threading;
using System.Threading.Tasks;
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.PushNotifications;

public class FcmNotificationService : IFcmNotificationService
{
    private readonly ILogger<FcmNotificationService> logger;
    private readonly IPlayerRepository playerRepository;
    /// <summary>
    /// This is the key of the single data entry; its value is the PushType name, such as NewGame.
    /// </summary>
    private const string MESSAGE_TYPE = "aldeno.type";

    public FcmNotificationService(ILogger<FcmNotificationService> _logger, IPlayerRepository _playerRepository)
    {
        logger = _logger;
        playerRepository = _playerRepository;
    }

    /// <summary>
    /// pushType defaults to Information and cancellationToken to none. The method is virtual, so a
    /// subclass can replace the actual send.
    /// </summary>
    public virtual async Task<string> SendNotificationAsync(string targetToken, string title, string text,
        PushType pushType = PushType.Information, CancellationToken cancellationToken = default)
    {
        // See documentation on defining a message payload.
        var message = new Message()
        {
            Token = targetToken,
            Notification = new Notification
            {
                Title = title,
                Body = text
            },
            Data = new Dictionary<string, string> { { MESSAGE_TYPE, pushType.ToString() } }
        };

        // Both catch blocks fall through to the null return, so a null result means the push was
        // not delivered.
        try
        {
            // Send a message to the device corresponding to the provided registration token.
            return await FirebaseMessaging.DefaultInstance.SendAsync(message, cancellationToken);
        }
        catch (FirebaseMessagingException fcmException) when (fcmException.ErrorCode == ErrorCode.NotFound)
        {
            // NotFound means Firebase no longer recognizes this token, and the repository then
            // marks it inactive.
            logger.LogInformation("Inactive FCM token detected: {token}", targetToken);

            await playerRepository.SetInactiveFcmTokenAsync(targetToken, cancellationToken);
        }
        catch (Exception ex)
        {
            // Every other exception, including a cancellation, is logged by its message only and
            // then swallowed.
            logger.LogError("Unexpected error on sending Push notification: {error}", ex.Message);
        }

        return null;
    }

    public async Task SendNewGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken = default)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        // Tokens are sent one after another, each awaited in turn. With no tokens, nothing is
        // sent.
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.NewGame, cancellationToken);
        }
    }

    public async Task SendConfirmedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken)
    {
        // Same pattern as SendNewGameNotificationAsync; only the PushType changes, here to
        // GameConfirmed.
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.GameConfirmed, cancellationToken);
        }
    }

    public async Task SendDiscardedGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.GameDiscarded, cancellationToken);
        }
    }

    public async Task SendRevertGameNotificationAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.GameReverted, cancellationToken);
        }
    }

    public async Task SendQualificationPassedNotificationAsync(PlayerModel player, string title, string text,
        CancellationToken cancellationToken)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.QualificationPassed, cancellationToken);
        }
    }

    public async Task SendConfirmReminderAsync(PlayerModel player, GameModel game, string title, string text,
        CancellationToken cancellationToken)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.ConfirmReminder, cancellationToken);
        }
    }

    public async Task SendInactiveNotificationAsync(PlayerModel player, string title, string text,
        CancellationToken cancellationToken = default)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(player, cancellationToken);
        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.Inactive, cancellationToken);
        }
    }

    public async Task SendNewMessageNotificationAsync(PrivateMessagesModel message, string title = null,
        string text = null, CancellationToken cancellationToken = default)
    {
        var userTokens = await playerRepository.GetFcmTokensAsync(message.Recipient, cancellationToken);
        // With no tokens, it returns before reading the translation or building any text.
        if (userTokens.Count == 0) return;

        var translation = message.Recipient.GetTranslation();
        // A title or text supplied by the caller is kept. Otherwise the title is the translated
        // template filled with the sender's display name, and the text is the content in double
        // quotes, so Hello becomes "Hello".
        title ??= string.Format(translation.Push_NewMessageNotification_Title, message.Sender.GetDisplayName());
        text ??= $"\"{message.Content}\"";

        foreach (var userToken in userTokens)
        {
            await SendNotificationAsync(userToken, title, text, PushType.NewMessage, cancellationToken);
        }
    }
}
