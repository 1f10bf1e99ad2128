/*
 * Hourly pass over unconfirmed games that sends confirmation reminders. For each multiple i of
 * ConfirmReminderInterval below ConfirmTimeout, it loads the games due for reminder i. Games past
 * the timeout only get their attempt count stored. For each unconfirmed side of the rest, it sends
 * a Telegram private message (to that player, or else to the opponent) plus a push notification,
 * then stores the recomputed attempt count. Texts come from translations, with the remaining hours
 * worded by NumDeclension.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.Timers.Core;
using ALDENO.Translations;
using ALDENO.Types;
using Telegram.Bot;
using ALDENO.Core;

namespace ALDENO.Timers;

/// <summary>
/// Send reminder for model players confirmation.
/// </summary>
public class ReminderTimer(IServiceScopeFactory serviceScopeFactory) : TimersBase(serviceScopeFactory)
{
    public override int Interval => 60; // [min] Every hour.


    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<ReminderTimer>>();
        var database = serviceProvider.GetRequiredService<IDbService>();
        var gameRepository = serviceProvider.GetRequiredService<IGameRepository>();
        var botClient = serviceProvider.GetRequiredService<ITelegramBotClient>();
        var pushService = serviceProvider.GetRequiredService<IFcmNotificationService>();
        var botSettings = serviceProvider.GetRequiredService<BotSettings>();

        string botName = botSettings.Name;

        // With an 8-hour interval and a 48-hour timeout, i runs from 1 to 5 (8, 16, 24, 32 and 40
        // hours); 48 is not below the timeout, so there is no sixth query.
        for (int i = 1; botSettings.Configuration.ConfirmReminderInterval * i < botSettings.Configuration.ConfirmTimeout; i++)
        {
            var games = await gameRepository.GetAllUnconfirmedGamesAsync(botSettings.Configuration.ConfirmReminderInterval * i, (short)i);

            foreach (var game in games)
            {
                // Games already past the timeout get no reminder; their attempt count is set to
                // the capped value timeout / interval + 1.
                if (DateTime.Now - game.SubmitDate > botSettings.Configuration.ConfirmTimeout)
                {
                    logger.LogInformation($"Expired game detected: {game}");

                    await database.UpdateReminderAttemptsAsync(game.Id, CalculateAttemptCount(game.SubmitDate, botSettings));
                    continue;
                }

                // Truncated toward zero, so 5 hours 50 minutes left gives 5.
                var remainingHours = (int)((game.SubmitDate + botSettings.Configuration.ConfirmTimeout - DateTime.Now).TotalHours);

                if (!game.IsConfirmed1)
                {
                    // The sends are awaited, so their exceptions reach the timer's error reporting and
                    // the attempt count below is saved only after them.
                    await SendReminder(logger, database, botClient, pushService, game, game.PlayerHand1, game.PlayerHand2, remainingHours, botName, cancellationToken);
                }

                if (!game.IsConfirmed2)
                {
                    await SendReminder(logger, database, botClient, pushService, game, game.PlayerHand2, game.PlayerHand1, remainingHours, botName, cancellationToken);
                }

                await database.UpdateReminderAttemptsAsync(game.Id, CalculateAttemptCount(game.SubmitDate, botSettings));
            }
        }
    }

    /// <summary>
    /// Recomputed from the submit time rather than incremented. With an 8-hour interval, 17 hours
    /// elapsed gives 17 / 8 + 1 = 3.125, cast to 3. Past a 48-hour timeout the value is fixed at 48
    /// / 8 + 1 = 7.
    /// </summary>
    internal static short CalculateAttemptCount(DateTime submitDate, BotSettings botSettings) => 
        (DateTime.Now - submitDate > botSettings.Configuration.ConfirmTimeout) ?
            (short)((botSettings.Configuration.ConfirmTimeout / botSettings.Configuration.ConfirmReminderInterval) + 1) :
            (short)(((DateTime.Now - submitDate) / botSettings.Configuration.ConfirmReminderInterval) + 1);

    
    private static async Task SendReminder(ILogger<ReminderTimer> logger, IDbService database, ITelegramBotClient botClient, IFcmNotificationService pushService,
        GameModel game, HandModel hand, HandModel opponent, int hours, string botName, CancellationToken cancellationToken)
    {
        // Telegram goes to the player when private messages are allowed and a Telegram id exists.
        // Otherwise it goes to the opponent under the same test; otherwise only a warning is
        // logged.
        if (hand.IsPMAllowed && hand.TelegramUserId != null)
        {
            await SendReminderToPlayer(logger, database, botClient, game, hand, hours, cancellationToken);
        }
        else if (opponent.IsPMAllowed && opponent.TelegramUserId != null)
        {
            await SendReminderToOpponent(logger, database, botClient, game, opponent, hours, botName, cancellationToken);
        }
        else
        {
            logger.LogWarning("Reminder: unable to send Telegram reminder for game {game} to {Player}.", game, hand.Player);
        }

        // The push notification is sent in every case, including when no Telegram message went
        // out.
        var translation = Helper.GetTranslation(hand.GetCultureInfo());

        var title = translation.Push_Reminder_Title;
        var text = string.Format(translation.Push_Reminder_Body, FormatRemainingHours(hours, translation));

        await pushService.SendConfirmReminderAsync(hand.Player, game, title, text, cancellationToken);
    }

    private static async Task SendReminderToOpponent(ILogger<ReminderTimer> logger, IDbService database, ITelegramBotClient botClient,
        GameModel game, HandModel opponent, int hours, string botName, CancellationToken cancellationToken)
    {
        var translation = Helper.GetTranslation(opponent.GetCultureInfo(AldenoConfiguration.LanguageCode));
        var remainingHours = FormatRemainingHours(hours, translation);

        string text;
        int? replyToMessageId;

        // opponent is the hand that receives the message, so player is the other hand, the one
        // whose confirmation is outstanding.
        var player = opponent == game.PlayerHand1 ? game.PlayerHand2 : game.PlayerHand1;

        // A stored message id for the waiting player marks a game run through private messages.
        // The text then links to that player's history and replies to the opponent's own message
        // id.
        if ((player.Id == game.PlayerHand1.Id && game.Player1MessageId != null) ||
            (player.Id == game.PlayerHand2.Id && game.Player2MessageId != null))
        {
            // there is PM-based game, so link to PM-game is to be inserted to message text
            text = string.Format(translation.Reminder_opponent_PM_based, player.ToHistoryLink(botName), remainingHours);
            replyToMessageId = opponent == game.PlayerHand1 ? game.Player1MessageId : game.Player2MessageId;
        }
        else if (game.Chat != null && game.TelegramMessageId != null)
        {
            // Falls back to a link to the game's post in the chat when the game has a chat
            // message.
            var telegramIds = new TelegramIds(game.Chat.TelegramChatId, game.TelegramMessageId, game.TelegramTopicId);
            var link = Helper.CreatePostLink(telegramIds);

            text = string.Format(translation.Reminder_opponent, player.ToHistoryLink(botName), link, remainingHours);
            replyToMessageId = null;
        }
        else
        {
            // With neither kind of message there is nothing to link, so no Telegram text is sent;
            // SendReminder still sends the push.
            logger.LogWarning("No telegram message, no chat message in game {game} for {player}", game, player);
            return;
        }

        // The ! is backed by SendReminder, which calls this only when the opponent's
        // TelegramUserId is non-null.
        await botClient.SafeRespondPersonalMessage(logger, database, opponent.TelegramUserId!.Value, text, cancellationToken, replyToMessageId: replyToMessageId);
    }

    private static async Task SendReminderToPlayer(ILogger<ReminderTimer> logger, IDbService database, ITelegramBotClient botClient,
        GameModel game, HandModel player, int hours, CancellationToken cancellationToken)
    {
        var translation = Helper.GetTranslation(player.GetCultureInfo(AldenoConfiguration.LanguageCode));
        var remainingHours = FormatRemainingHours(hours, translation);

        string text;
        int? replyToMessageId;
        // Same test as for the opponent but applied to the player, so the reply goes to the
        // player's own message id.
        if ((player.Id == game.PlayerHand1.Id && game.Player1MessageId != null) ||
            (player.Id == game.PlayerHand2.Id && game.Player2MessageId != null))
        {
            // there is PM-based game, link to history is not required
            text = string.Format(translation.Reminder_direct_PM_based, remainingHours);
            replyToMessageId = player == game.PlayerHand1 ? game.Player1MessageId : game.Player2MessageId;
        }
        else if (game.Chat != null && game.TelegramMessageId != null)
        {
            var telegramIds = new TelegramIds(game.Chat.TelegramChatId, game.TelegramMessageId, game.TelegramTopicId);
            var link = Helper.CreatePostLink(telegramIds);

            text = string.Format(translation.Reminder_direct, link, remainingHours);
            replyToMessageId = null;
        }
        else
        {
            logger.LogWarning("No telegram message, no chat message in game {game} for {player}", game, player);
            return;
        }

        await botClient.SafeRespondPersonalMessage(logger, database, player.TelegramUserId!.Value, text, cancellationToken, replyToMessageId: replyToMessageId);
    }

    /// <summary>
    /// The number of hours followed by the word form that NumDeclension chooses among the three
    /// hour forms for that count.
    /// </summary>
    private static string FormatRemainingHours(int hours, Translation translation) =>
        $"{hours} {Helper.NumDeclension(hours, translation.hour_nominative, translation.hour_plural, translation.hour_genitive)}";
}
