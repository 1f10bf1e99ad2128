/*
 * Runs the Telegram flow for discarding recorded games. It offers a selection dialog, handles the
 * select and confirm button presses, discards the chosen games through the repository and tells
 * the opponent. AskDiscardAsync stores the dialog state under the ids of the message that carries
 * its keyboard. SelectGameAsync and both confirm handlers later reload that state from the
 * callback message's ids. Both confirm paths end in DiscardGamesAsync, which calls
 * DiscardGameAsync for each game and then refreshes the games message once. Several Telegram and
 * push calls are handed to AddDeferred instead of being awaited inline.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Types;
using ALDENO.Translations;
using Microsoft.Extensions.Options;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Exceptions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using static Telegram.Bot.TelegramBotClientExtensions;

namespace ALDENO.Actions;

public class DiscardAction : ActionsBase, IDiscardAction
{
    private readonly ILogger<DiscardAction> logger;
    private readonly ITelegramBotClient client;
    private readonly IGameRepository gamesProvider;
    private readonly IChatService chatProvider;
    private readonly Dialog dialog;
    private readonly Discarder discarder;
    private readonly IFcmNotificationService fcmService;

    public DiscardAction(ILogger<DiscardAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient client,
        IGameRepository gamesProvider, IChatService chatProvider, Dialog dialog, Discarder discarder, IFcmNotificationService fcmService)
        : base(logger, database, botSettings)
    {
        this.logger = logger;
        this.client = client;
        this.gamesProvider = gamesProvider;
        this.chatProvider = chatProvider;
        this.dialog = dialog;
        this.discarder = discarder;
        this.fcmService = fcmService;
    }

    /// <summary>
    /// Callback action names passed to the discarder for building and reading button data. The same
    /// three values go to both GenerateSelectMessage and SelectGameAsync, so they must stay
    /// consistent.
    /// </summary>
    public const string SELECT_GAME = "SelectGameDiscard";
    public const string CONFIRM_DISCARD = "ConfirmDiscard";
    public const string CONFIRM_ALL = "ConfirmAll";

    public async Task AskDiscardAsync(IEnumerable<GameModel> discardingGames, CallbackQuery callbackQuery, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken)
    {
        var translation = Translation(CultureInfoHelper.GetCultureInfo(confirmer, chatLanguage));
        var chatMessage = callbackQuery.Message!;
        string callbackQueryId = callbackQuery.Id;
        var discardingDialog = discarder.CreateDiscardingDialog(discardingGames, confirmer, translation, chatMessage);
        Message? sentMessage;
        var (message, keyboard) = discarder.GenerateSelectMessage(discardingDialog, confirmer, SELECT_GAME, CONFIRM_DISCARD, CONFIRM_ALL, translation);
        sentMessage = null;
        // Private delivery is tried only when the player allows it. If it is not allowed, or the
        // send returns null, sentMessage stays null and the dialog is posted in the original chat
        // instead.
        if(confirmer.IsPMAllowed)
        {
            sentMessage = await SafeRespondPersonalMessage(client, confirmer, message, cancellationToken, replyMarkup: keyboard);
        }

        if(sentMessage != null)
        {
            // An alert tells the user the dialog went to their private chat. The chat fallback
            // answers with a non-alert acknowledgement.
            AddDeferred(client.AnswerCallbackQuery(callbackQueryId, translation.Discard_check_PM, showAlert: true, cancellationToken: cancellationToken));
        }
        else
        {
            AddDeferred(client.AnswerCallbackQuery(callbackQueryId, translation.Discard_accepted, showAlert: false, cancellationToken: cancellationToken));
            sentMessage = await client.RespondInChat(chatMessage, message, keyboard, cancellationToken);
        }

        // The state is keyed by the ids of whichever message was actually sent and by the
        // confirmer's id. Later presses on that message's buttons reload it through
        // LoadCommandAsync with the same pair.
        await dialog.UpdateAsync(sentMessage.GetTelegramIds(), sentMessage.Id, discardingDialog, confirmer.Id);
    }

    public async Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var chatLanguage = await chatProvider.GetChatLanguage(callbackQuery.Message!.Chat.Id);
        var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
        await discarder.SelectGameAsync(client, callbackQuery, player, translation, SELECT_GAME, CONFIRM_DISCARD, CONFIRM_ALL, cancellationToken);
    }
    public async Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        await DiscardSelectedAsync(callbackQuery, player, discardAll: false, cancellationToken);
    }

    public async Task DiscardAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        await DiscardSelectedAsync(callbackQuery, player, discardAll: true, cancellationToken);
    }

    private async Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, bool discardAll, CancellationToken cancellationToken)
    {
        var chatLanguage = await chatProvider.GetChatLanguage(callbackQuery.Message!.Chat.Id);
        var translation = Translation(CultureInfoHelper.GetCultureInfo(player, chatLanguage));
        var fromId = callbackQuery.From.Id;
        var chatMessage = callbackQuery.Message;
        var ids = chatMessage.GetTelegramIds();
        var commandModel = await dialog.LoadCommandAsync(ids, player.Id);
        // This is a direct cast. Any non-null stored command of another type throws here before
        // the initiator check runs.
        var discardingDialog = (DiscardCommandData)commandModel;
        // Only the user who opened the dialog may confirm it. A missing dialog or a different
        // presser gets an alert and changes nothing.
        if(discardingDialog == null || fromId != discardingDialog.InitiatorId)
        {
            logger.LogWarning($"Unexpected user for discarding dialog {ids}: {fromId}.");
            await client.AnswerCallbackQuery(callbackQuery.Id, translation.Dialog_wrong_user, showAlert: true, cancellationToken: cancellationToken);
            return;
        }
        // The language is re-read for the chat where the games were posted. The dialog itself may
        // be in a private chat, but the game messages refreshed later belong to the original chat.
        chatLanguage = await chatProvider.GetChatLanguage(discardingDialog.OriginalIds.ChatId);

        IEnumerable<int> selectedGames;
        if(discardAll)
        {
            // Discard-all ignores the checkboxes and re-queries the original chat. It keeps games
            // where the player holds either hand and that are neither confirmed nor already
            // discarded. For example, if the player's games 5, 8 and 9 are there and 8 is
            // confirmed, this yields 5 and 9.
            selectedGames = (await gamesProvider.GetAllGamesAsync(discardingDialog.OriginalIds))
                .Where(g => (g.PlayerHand1.PlayerId == player.Id || g.PlayerHand2.PlayerId == player.Id) && !g.IsConfirmed() && !g.IsDiscarded())
                .Select(g => g.Id);
        }
        else
        {
            // Games maps game id to its selection entry, so the keys of the ticked entries are the
            // ids to discard.
            selectedGames = discardingDialog.Games
                .Where(g => g.Value.IsSelected).Select(g => g.Key);
        }

        // The callback is answered here only when something was selected. An empty confirmation
        // gets no answer from this method.
        if(selectedGames.Any())
        {
            AddDeferred(client.AnswerCallbackQuery(callbackQuery.Id, translation.Discard_accepted, showAlert: true, cancellationToken: cancellationToken));
        }
        // The dialog is completed and its message removed whether or not anything was selected, so
        // an empty confirmation simply closes the dialog.
        await dialog.CompleteAsync(ids, ids.MessageId!.Value, discardingDialog, player.Id);
        AddDeferred(client.TryRemoveMessage(logger, chatMessage, cancellationToken));

        if(!selectedGames.Any())
            return;

        await DiscardGamesAsync(selectedGames, player, discardingDialog.OriginalIds, chatLanguage, cancellationToken);
    }

    public async Task<List<GameModel>> DiscardGamesAsync(IEnumerable<int> selectedGames, PlayerModel player, TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken)
    {
        var games = new List<GameModel>();
        foreach (int gameId in selectedGames)
        {
            var game = await gamesProvider.GetGameAsync(gameId);
            // Missing or confirmed games are logged and skipped. updateMessages is false so that
            // the games message is refreshed once for the whole batch after the loop, not once per
            // game.
            if(game != null && !game.IsConfirmed())
            {
                // If the repository refuses a discard, DiscardGameAsync returns the game
                // unchanged, and that game is still added to the result list.
                games.Add(await DiscardGameAsync(game, player, updateMessages: false, chatLanguage, cancellationToken));
            }
            else
            {
                logger.LogWarning($"Attempt to discard already confirmed game {game}");
            }
        }
        await discarder.UpdateGamesMessageAsync(client, chatIds, chatLanguage, cancellationToken);
        return games;
    }

    public async Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool updateMessages, string chatLanguage, CancellationToken cancellationToken = default)
    {
        var player1 = game.PlayerHand1;
        var player2 = game.PlayerHand2;

        logger.LogInformation($"Game \"{game}\" has been discarded by {discarder}.");

        // A null result means the repository did not discard the game. The original game is then
        // returned without editing any messages or notifying anyone.
        var discardedGame = await gamesProvider.DiscardGameAsync(game.Id, discarder.Id);
        if (discardedGame == null)
        {
            logger.LogWarning($"Unable to discard a game, it seems to be already confirmed or not found.");
            return game;
        }

        string? newMessage;
        if(updateMessages)
        {
            // Up to three copies are edited: the chat post and each player's private copy. Each
            // copy is only edited when both its chat id and message id are set, and each is
            // rendered in the culture chosen for its reader.
            if (discardedGame.Chat is not null && discardedGame.TelegramMessageId is not null)
            {
                newMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame, chatLanguage));
                AddDeferred(client.SafeEditMessageText(logger, discardedGame.Chat.TelegramChatId, discardedGame.TelegramMessageId!.Value,
                    newMessage, ParseMode.Html, linkPreviewOptions: true, cancellationToken: cancellationToken));
            }
            if (discardedGame.Player1ChatId is not null && discardedGame.Player1MessageId is not null)
            {
                newMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame.PlayerCard1, chatLanguage));
                AddDeferred(client.SafeEditMessageText(logger, discardedGame.Player1ChatId, discardedGame.Player1MessageId!.Value,
                    newMessage, ParseMode.Html, linkPreviewOptions: true, cancellationToken: cancellationToken));
            }
            if (discardedGame.Player2ChatId is not null && discardedGame.Player2MessageId is not null)
            {
                newMessage = CreateDiscardMessage(discardedGame, CultureInfoHelper.GetCultureInfo(discardedGame.PlayerCard2, chatLanguage));
                AddDeferred(client.SafeEditMessageText(logger, discardedGame.Player2ChatId, discardedGame.Player2MessageId!.Value,
                    newMessage, ParseMode.Html, linkPreviewOptions: true, cancellationToken: cancellationToken));
            }
        }

        // The opponent is told only when they had already confirmed. For example, with
        // IsConfirmed1 set and the second hand's player discarding, the first hand's player is the
        // one waiting. A discard with no confirmation on the other side sends nothing.
        if(discardedGame.IsConfirmed1 && discarder.Id == player2.PlayerId ||
            discardedGame.IsConfirmed2 && discarder.Id == player1.PlayerId)
        {
            HandModel awaitingPlayer, discardingPlayer;
            // The roles are taken from the hands read before the discard, matched against the
            // discarded game's first hand.
            if(discarder.Id == discardedGame.PlayerHand1.PlayerId)
            {
                discardingPlayer = player1;
                awaitingPlayer = player2;
            }
            else
            {
                discardingPlayer = player2;
                awaitingPlayer = player1;
            }
            var awaitingTranslation = Translation(CultureInfoHelper.GetCultureInfo(awaitingPlayer, chatLanguage));
            string discardingPlayerLink = discardingPlayer.ToHistoryLink(BotName);
            var awaitMessage = string.Format(awaitingTranslation.Your_opponent_trying_to_discard_a_match_results, discardingPlayerLink);
            // The private message is awaited, while the push notification is deferred. Both use
            // the waiting player's translation.
            await SafeRespondPersonalMessage(client, awaitingPlayer, awaitMessage, cancellationToken, replyMarkup: null);
            AddDeferred(fcmService.SendDiscardedGameNotificationAsync(awaitingPlayer.Player, discardedGame, awaitingTranslation.Push_GameDiscarded_title, awaitingTranslation.Push_GameDiscarded_text, cancellationToken));
        }

        return discardedGame;
    }

    /// <summary>
    /// Builds a heading followed by the filled game template. The template receives the two
    /// players' history links and then the two scores, in that order.
    /// </summary>
    private string CreateDiscardMessage(GameModel game, System.Globalization.CultureInfo cultureInfo)
    {
        var translation = Translation(cultureInfo);
        return translation.New_discarded_match + string.Format(translation.New_discarded_game_Template,
            game.PlayerHand1.ToHistoryLink(BotName),
            game.PlayerHand2.ToHistoryLink(BotName),
            game.Score1, game.Score2);
    }
}
