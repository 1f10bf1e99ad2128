/*
 * Handles a super admin forcing confirmation of a batch of games shown in a bot message.
 * AskForceConfirmAsync checks a command that replies to that bot message, posts a Yes/No prompt
 * under it and stores ForceConfirmCommandData in the dialog. ForceConfirmAsync and
 * DiscardConfirmationAsync take a press on that prompt, reload the stored data, act only for the
 * initiator and complete the dialog. Confirming runs each still-open game through the rating
 * calculator, notifies players, congratulates the newly qualified, refreshes custom titles and
 * rewrites the batch message. Side-effect sends are queued with AddDeferred rather than awaited in
 * line.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public class ForceConfirmAction(ILogger<ForceConfirmAction> logger, ITelegramBotClient bot, IGameRepository gameRepository,
    IChatService chatService, CustomTitle customTitle, GameMessageGenerator gameMessageGenerator,
    Dialog dialog, IRatingCalculator ratingCalculator, IDbService database, BotSettings botSettings) : ActionsBase(logger, database, botSettings)
{
    /// <summary>
    /// Callback data on the Yes button built in AskForceConfirmAsync.
    /// </summary>
    public const string FORCE_CONFIRMED = "ForceConfirmed";

    /// <summary>
    /// Callback data on the No button built in AskForceConfirmAsync.
    /// </summary>
    public const string FORCE_DISCARDED = "ForceDiscarded";

    public async Task AskForceConfirmAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        var chatLanguage = await chatService.GetChatLanguage(message.Chat.Id);

        // Removing the command message is only queued, and only when the base settings allow it.
        if (IsRemoveCommandAllowed())
            AddDeferred(bot.TryRemoveMessage(logger, message, cancellationToken));

        // The culture comes from the player together with the chat language, so the buttons and
        // prompt use the caller's language.
        var preloadedTranslation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
        // Fails when the caller is not a super admin or the command does not reply to a message
        // from this bot; then only the error text is sent and no dialog is stored.
        if (ParamValidationFailed(player, message, bot.BotId, preloadedTranslation, out var errorText))
        {
            await bot.RespondInChat(message, errorText!, cancellationToken: cancellationToken);
            return;
        }

        // These are the ids of the bot's batch message, which ForceConfirmAsync later reloads
        // games from and edits.
        var ids = message.GetReplyToMessage()!.GetTelegramIds();

        var fromUser = message.From!;
        // The callback handlers use InitiatorId to reject other users and OriginalIds to find the
        // batch again.
        var data = new ForceConfirmCommandData
        {
            Command = message.Text,
            DialogRespondId = message.Id,
            InitiatorId = fromUser.Id,
            OriginalIds = ids
        };
        var markup = new InlineKeyboardMarkup((InlineKeyboardButton[])
        [
            new(preloadedTranslation.ButtonYes) { CallbackData = FORCE_CONFIRMED },
            new(preloadedTranslation.ButtonNo) { CallbackData = FORCE_DISCARDED },
        ]);
        // The prompt replies to the batch message, because the command message itself may already
        // be queued for removal.
        var prompt = await bot.RespondInChat(message.GetReplyToMessage()!, //Reply to original message
            preloadedTranslation.ForceConfirm_ask_confirmation, markup, cancellationToken);

        // Stores the prompt id with the command data, so a later press on the prompt can load this
        // command.
        await dialog.UpdateAsync(ids, prompt.Id, data, player.Id);
    }

    public async Task ForceConfirmAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message!;
        // These ids belong to the prompt message the button sits on, not to the batch message.
        var ids = message.GetTelegramIds();

        var chatLanguage = await chatService.GetChatLanguage(ids.ChatId);
        var translation = Translation(CultureInfoHelper.GetCultureInfo(admin, chatLanguage));

        // A null result means no dialog is stored for this prompt, for example one already
        // completed.
        var command = (ForceConfirmCommandData?)await dialog.LoadCommandAsync(ids, admin.Id);
        if (command == null)
        {
            logger.LogWarning("Unable to locate force confirm dialog: {ids}", ids);
            return;
        }

        // Presses from anyone but the user who issued the command are only logged and ignored.
        if (fromId != command.InitiatorId)
        {
            logger.LogWarning("Unexpected confirming person: {fromId}.", fromId);
            return;
        }

        // The callback is answered before the completeness check, so the button stops spinning
        // even when processing stops below.
        AddDeferred(bot.AnswerCallbackQuery(callbackQuery.Id, translation.Confirmation_accepted, cancellationToken: cancellationToken));
        // Incomplete command data stops here, before the dialog is completed or any game is
        // touched.
        if (!command.IsFull())
        {
            logger.LogWarning("Unexpected broadcasting end.");
            return;
        }

        //Process
        await dialog.CompleteAsync(ids, message.Id, command, admin.Id);
        AddDeferred(bot.TryRemoveMessage(logger, message, cancellationToken));

        var originalIds = command.OriginalIds;

        // The games are loaded once, as detached copies that confirming does not change, so each
        // enumeration below sees the same games; this filter keeps only games that still need
        // confirming, and already confirmed or discarded ones in the batch are left untouched.
        var unconfirmedGames =
            (await gameRepository.GetAllGamesAsync(originalIds))
            .Where(g => !g.IsConfirmed() && !g.IsDiscarded());

        // Union compares hands by default equality, so Distinct with the id comparer removes
        // repeats; games A vs B and A vs C give hands A, B and C.
        var players = unconfirmedGames.Select(g => g.PlayerHand1).Union(unconfirmedGames.Select(g => g.PlayerHand2)).Distinct(new HandModelIdComparer());

        //Determination players qualification neets
        var unqualified = players.Where(p => !p.IsRated && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints);

        foreach (var game in unconfirmedGames)
        {
            // A game with a hand lacking a Telegram id is not confirmed; the group is told
            // instead.
            if (DetectAndProcessNoTelegramIdUsers(game, translation, cancellationToken))
                continue;

            SendForceConfirmPmNotification(game, admin, translation, cancellationToken);

            // Confirms the game and returns it with ratings recomputed, which the message below
            // displays.
            var recalculated = await ConfirmAndRecalculateRatingAsync(game, ids);

            //Notification about new game to players (it has been displayed with new rating)
            var gameInfo = gameMessageGenerator.NewConfirmedGame(recalculated, CultureInfoHelper.GetCultureInfo(recalculated, chatLanguage));
            AddDeferred(
                SafeRespondPersonalMessage(bot, recalculated.PlayerHand1,
                    gameInfo, cancellationToken));
            AddDeferred(
                SafeRespondPersonalMessage(bot, recalculated.PlayerHand2,
                    gameInfo, cancellationToken));
        }

        // Send congratulations for those who have crossed the qualification boundary
        foreach (var player in unqualified)
        {
            // Reload from database to get the latest value after recalculation
            var updatedPlayer = await _database.GetHandAsync(player.Id);
            // With a threshold of 10, a player at 8 who now has 10 gets congratulated, while one
            // who now has 9 does not.
            if (updatedPlayer!.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
                SendQualificationCongrats(ids.ChatId, ids.TopicId, updatedPlayer, chatLanguage, cancellationToken);
        }

        // Titles are refreshed for every player in the loaded unconfirmed games, including those
        // whose game was skipped above.
        foreach (var player in players)
            AddDeferred(customTitle.UpdateCustomTitleAsync(message.Chat.Id, player.PlayerId, cancellationToken));

        //Update results
        unconfirmedGames = await gameRepository.GetAllGamesAsync(originalIds);
        var resultText = gameMessageGenerator.Confirmation(unconfirmedGames, chatLanguage, out var resultMarkup, false);
        // Rewrites the original batch message in place with the new results and markup.
        AddDeferred(bot.SafeEditMessageText(logger, originalIds.ChatId, originalIds.MessageId!.Value,
            resultText, ParseMode.Html, linkPreviewOptions: true, replyMarkup: resultMarkup, cancellationToken: cancellationToken));

        // The announcement replies to the batch message and names the admin who forced it.
        await bot.RespondInChat(command.OriginalIds,
            string.Format(translation.ForceConfirm_games_were_forcibly_confirmed, admin.ToUserLink()), cancellationToken: cancellationToken);
    }

    private void SendQualificationCongrats(long chatId, int? topicId, HandModel player, string chatLanguage, CancellationToken cancellationToken)
    {
        var text = gameMessageGenerator.QualificationCongrats(player, chatLanguage);
        AddDeferred(bot.RespondInChat(chatId, topicId, text, cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Confirms only the side that has not confirmed yet, once per side, keeping the game from the
    /// last call. When neither side needed confirming nothing is called and an exception is thrown.
    /// </summary>
    private async Task<GameModel> ConfirmAndRecalculateRatingAsync(GameModel game, TelegramIds ids)
    {
        GameModel? recalculated = null;
        if (!game.IsConfirmed1)
            recalculated = await ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, game.PlayerHand1.PlayerId);
        if (!game.IsConfirmed2)
            recalculated = await ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, game.PlayerHand2.PlayerId);

        if (recalculated == null)
            throw new InvalidOperationException($"Unable to force confirm {game}.");

        logger.LogInformation($"Game {recalculated.Id} from batch {ids} has been forcibly confirmed.");
        return recalculated ?? game;
    }

    /// <summary>
    /// The admin link is sent only to hands that allow personal messages.
    /// </summary>
    private void SendForceConfirmPmNotification(GameModel game, PlayerModel player, Translation translation, CancellationToken cancellationToken)
    {
        var text = string.Format(translation.ForceConfirm_game_was_forcibly_confirmed, player.ToUserLink());
        if (game.PlayerHand1.IsPMAllowed)
            AddDeferred(bot.SafeRespondPersonalMessage(logger, _database, game.PlayerHand1.TelegramUserId!.Value,
                text, cancellationToken));
        if (game.PlayerHand2.IsPMAllowed)
            AddDeferred(bot.SafeRespondPersonalMessage(logger, _database, game.PlayerHand2.TelegramUserId!.Value,
                text, cancellationToken));
    }

    /// <summary>
    /// Returns true when at least one hand has no Telegram id, after posting a group notice to the
    /// game's chat and topic naming those players; returns false with no side effects otherwise.
    /// </summary>
    private bool DetectAndProcessNoTelegramIdUsers(GameModel game, Translation translation, CancellationToken cancellationToken)
    {
        //Detect
        var unknown = new List<HandModel>(2);
        if (!game.PlayerHand1.TelegramUserId.HasValue)
            unknown.Add(game.PlayerHand1);
        if (!game.PlayerHand2.TelegramUserId.HasValue)
            unknown.Add(game.PlayerHand2);

        if (unknown.Count == 0)
            return false;

        //Process
        logger.LogWarning("Unknown Telegram Id for {players}.", string.Join(", ", unknown));

        //Send notification to group
        var gameText = string.Format(translation.New_unconfirmed_game_Template,
            game.PlayerHand1.ToHistoryLink(BotName, displayProfileIcon: false),
            game.PlayerHand2.ToHistoryLink(BotName, displayProfileIcon: false), game.Score1, game.Score2);
        var resultText = string.Format(translation.ForceConfirm_No_telegram_Id, gameText,
            string.Join(", ", unknown.Select(p => p.ToUserLink())));
        AddDeferred(bot.SendMessage(game.Chat?.TelegramChatId is { } chatId ? new ChatId(chatId) : null, resultText, ParseMode.Html, linkPreviewOptions: true,
            messageThreadId: game.TelegramTopicId, cancellationToken: cancellationToken));

        return true;
    }

    /// <summary>
    /// Checks the stored dialog and the initiator the same way as ForceConfirmAsync, then removes
    /// the prompt and completes the dialog without touching any game.
    /// </summary>
    public async Task DiscardConfirmationAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        var message = callbackQuery.Message!;
        var ids = message.GetTelegramIds();

        var translation = Translation();

        var command = (ForceConfirmCommandData?)await dialog.LoadCommandAsync(ids, player.Id);
        if (command == null)
        {
            logger.LogWarning("Unable to locate force confirm dialog: {ids}", ids);
            return;
        }

        if (fromId != command.InitiatorId)
        {
            logger.LogWarning("Unexpected confirming person: {fromId}.", fromId);
            return;
        }

        AddDeferred(bot.AnswerCallbackQuery(callbackQuery.Id, translation.Confirmation_accepted, cancellationToken: cancellationToken));
        AddDeferred(bot.TryRemoveMessage(logger, ids, cancellationToken));

        await dialog.CompleteAsync(ids, message.Id, command, player.Id);
    }

    /// <summary>
    /// The admin check runs first, so a non-admin gets the not-allowed text even when the reply
    /// target is also invalid.
    /// </summary>
    private bool ParamValidationFailed(PlayerModel from, Message? message, long? botId, Translation translation, out string? errorText)
    {
        if (!IsSuperAdmin(from))
        {
            errorText = translation.Not_allowed_user;
            return true;
        }

        // The reply must point at a message sent by this bot, since only that message holds the
        // batch ids used later.
        if (message?.GetReplyToMessage() == null || message.GetReplyToMessage()!.From.Id != botId)
        {
            errorText = translation.ForceConfirm_unable_to_recognize_game;
            return true;
        }

        errorText = null;
        return false;
    }
}
