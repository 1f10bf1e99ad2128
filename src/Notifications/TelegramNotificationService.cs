/*
 * Delivers inactivity notices and copies of private messages to players through the Telegram bot.
 * Each send first checks that the player has a Telegram user id and accepts messages. It then
 * builds the text from the player's translation and sends it with SafeRespondPersonalMessage. A
 * warning is recorded in the database through SetInactiveNotification only when a message comes
 * back from the send.
 */
using ALDENO.Types;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;

namespace ALDENO.Notifications;

public class TelegramNotificationService : INotificationService
{
    private readonly ILogger<TelegramNotificationService> logger;
    private readonly IDbService database;
    private readonly ITelegramBotClient botClient;
    private readonly BotSettings botSettings;

    public TelegramNotificationService(ILogger<TelegramNotificationService> _logger, IDbService _database,
        ITelegramBotClient _botClient, BotSettings _botSettings)
    {
        logger = _logger;
        database = _database;
        botClient = _botClient;
        botSettings = _botSettings;
    }

    public async Task NotifyInactivePlayerAsync(HandModel hand, bool isFinal, CancellationToken cancellationToken)
    {
        logger.LogInformation("Sending inactive warning to {hand}...", hand);

        // Without a Telegram id, or when the hand does not allow private messages, nothing is sent
        // and nothing is stored, so the hand stays unmarked.
        if (!hand.Player.TelegramUserId.HasValue || !hand.IsPMAllowed)
        {
            logger.LogWarning("Unable to send inactive Telegram warning to {hand}.", hand);
            return;
        }

        var translation = hand.Player.GetTranslation();

        // InactivePlayersTimer passes true for the final notice, whose points it has already taken:
        // this branch stores nothing. The warning below marks the hand, so that it is sent once.
        if (isFinal)
        {
            var text = hand.HandType == HandType.Main ? translation.Inactive_notification : translation.Inactive_notification_WeakHand;
            // Main hands get the plain text and other hand types get the WeakHand text. Both end
            // with the explanation, formatted with the bot's name.
            text += string.Format(translation.Inactive_top_explanation, botSettings.Name);

            await botClient.SafeRespondPersonalMessage(logger, database, hand.Player.TelegramUserId.Value, text, cancellationToken);
            return;
        }

        var warningMessage = hand.HandType == HandType.Main ? translation.Inactive_warning : translation.Inactive_warning_WeakHand;
        warningMessage += string.Format(translation.Inactive_top_explanation, botSettings.Name);

        var message = await botClient.SafeRespondPersonalMessage(logger, database, hand.Player.TelegramUserId.Value, warningMessage, cancellationToken);
        // A null result means no message was returned, and in that case the hand is left unmarked.
        if (message != null)
        {
            await database.SetInactiveNotification(hand.Id);
        }
    }

    public async Task NotifySendMessage(PrivateMessagesModel message, CancellationToken cancellationToken)
    {
        if (!message.Recipient.TelegramUserId.HasValue || !message.Recipient.ShouldCopyPmToTelegram)
        {
            logger.LogDebug("Recipient {recipient} does not have a valid TelegramUserId or ShouldCopyPmToTelegram is false.", message.Recipient);
            return;
        }

        logger.LogInformation("Sending PM message to {player}...", message.Recipient);

        // The content is HTML-encoded before it fills the second placeholder, so text like <b>
        // shows literally. The sender link fills the first placeholder exactly as ToUserLink
        // returns it.
        var text = string.Format(message.Recipient.GetTranslation().NotifySendMessage_Telegram, message.Sender.ToUserLink(), WebUtility.HtmlEncode(message.Content));
        await botClient.SafeRespondPersonalMessage(logger, database, message.Recipient.TelegramUserId.Value, text, cancellationToken);
    }
}
