/*
 * Runs a Telegram inline-keyboard dialog in which one player picks games to discard, and can
 * rewrite a chat's games message. CreateDiscardingDialog builds the dialog state: a dictionary
 * from game id to button text plus a selected flag that starts false, along with the initiator and
 * the originating message ids. GenerateSelectMessage renders the prompt and keyboard from that
 * state. SelectGameAsync handles each tap. It loads the state that Dialog holds for the message
 * ids and player, flips the tapped game's flag, re-renders the message and saves the state back.
 * UpdateGamesMessageAsync works apart from the dialog.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Dialogs;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Services;

public class Discarder(ILogger<Discarder> _logger, IGameRepository _gameRepository, GameMessageGenerator _messageGenerator, Dialog _dialog)
{
    /// <summary>
    /// ToDictionary throws on two games with the same Id, and TelegramUserId!.Value throws if the
    /// confirmer has no Telegram id, so no dialog is created in either case.
    /// </summary>
    public DiscardCommandData CreateDiscardingDialog(IEnumerable<GameModel> discardingGames, PlayerModel confirmer, Translation translation, Message message) => new()
    {
        Games = discardingGames.ToDictionary(k => k.Id, v => (GenerateButtonText(v, translation), false)),
        InitiatorId = confirmer.TelegramUserId!.Value,
        OriginalIds = message.GetTelegramIds()
    };

    /// <summary>
    /// Only reads the dialog state. The confirmer feeds the user link in the prompt text.
    /// </summary>
    public (string message, InlineKeyboardMarkup keyboard) GenerateSelectMessage(DiscardCommandData discardingDialog, PlayerModel confirmer, string selectPrefix, string confirmSelected, string confirmAll, Translation translation)
    {
        string message = GenerateSelectGamesText(confirmer!, translation);
        InlineKeyboardMarkup keyboard = GenerateSelectGamesKeyboard(discardingDialog, translation, selectPrefix, confirmSelected, confirmAll);
        return (message, keyboard);
    }

    public async Task SelectGameAsync(ITelegramBotClient botClient, CallbackQuery callbackQuery, PlayerModel player, Translation translation, string selectPrefix, string confirmSelected, string confirmAll, CancellationToken cancellationToken)
    {
        var fromId = callbackQuery.From.Id;
        Message? message = callbackQuery.Message!;

        TelegramIds ids = message.GetTelegramIds();
        // Parsing happens before any state is loaded, so callback data lacking the select prefix
        // throws ArgumentException without touching the dialog.
        int gameId = ParseGameId(callbackQuery, selectPrefix);

        // This rejects three cases: no stored dialog, a stored command of another type, or a tap
        // by anyone other than the initiator. Each answers the callback with an alert and leaves
        // the message unchanged.
        if (await _dialog.LoadCommandAsync(ids, player.Id) is not DiscardCommandData discardingDialog || fromId != discardingDialog.InitiatorId)
        {
            _logger.LogWarning("Unexpected user for discarding (reverting) dialog {IDs}: {UserId}.", ids, fromId);
            await botClient.AnswerCallbackQuery(callbackQuery.Id, translation.Dialog_wrong_user, true, cancellationToken: cancellationToken);
            return;
        }

        // The indexer throws KeyNotFoundException for a game id that is not in the dialog. Because
        // the value is a tuple, the flipped copy must be written back.
        var (text, selected) = discardingDialog.Games[gameId];
        // A game stored as (text, false) becomes (text, true), and a second tap turns it back.
        discardingDialog.Games[gameId] = (text, !selected);

        string newMessage = GenerateSelectGamesText(player!, translation);
        InlineKeyboardMarkup newKeyboard = GenerateSelectGamesKeyboard(discardingDialog, translation, selectPrefix, confirmSelected, confirmAll);

        Message? sentMessage = await botClient.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, newMessage, ParseMode.Html, replyMarkup: newKeyboard, cancellationToken: cancellationToken, memberName: nameof(SelectGameAsync));
        // State is saved under the ids of the edited message, so the next tap on that message
        // finds it again.
        await _dialog.UpdateAsync(sentMessage!.GetTelegramIds(), sentMessage!.Id, discardingDialog, player.Id);
    }

    private static string GenerateButtonText(GameModel game, Translation translation)
    {
        return string.Format(
            translation.Discard_Game_button_template,
            game.PlayerHand1.GetDisplayNameOrLogin(),
            game.PlayerHand2.GetDisplayNameOrLogin(),
            game.Score1,
            game.Score2);
    }

    private static string GenerateSelectGamesText(PlayerModel confirmer, Translation translation)
    {
        return string.Format(
            translation.Discard_Select_multiple_games,
            confirmer.ToUserLink(null),
            translation.Discard_selected_games);
    }

    /// <summary>
    /// Each game gets its own row, in dictionary order. Two more rows follow: confirm all, then
    /// confirm the selected games.
    /// </summary>
    private static InlineKeyboardMarkup GenerateSelectGamesKeyboard(DiscardCommandData discardingDialog, Translation translation, string selectPrefix, string confirmSelected, string confirmAll)
    {
        var inlineKeyboard = new List<InlineKeyboardButton[]>(discardingDialog.Games.Count + 1);
        foreach ((var gameId, (string gameText, bool isSelected)) in discardingDialog.Games)
        {
            // An unselected game gets an empty mark, so its label still starts with the separating
            // space.
            var selectedMark = isSelected ? translation.IconSelected : string.Empty;
            inlineKeyboard!.Add(new[] { new InlineKeyboardButton($"{selectedMark} {gameText}") { CallbackData = GetSelectGameLink(gameId, selectPrefix) } });
        }

        string btnText = string.Format(translation.Discard_selected_games_Template, translation.Discard_ALL_games);
        inlineKeyboard.Add(new[] { new InlineKeyboardButton(btnText) { CallbackData = confirmAll } });

        btnText = string.Format(translation.Discard_selected_games_Template, translation.Discard_selected_games);
        inlineKeyboard.Add(new[] { new InlineKeyboardButton(btnText) { CallbackData = confirmSelected } });

        return new InlineKeyboardMarkup(inlineKeyboard);
    }

    /// <summary>
    /// For example, a prefix of sel and game 42 give the callback data sel_42.
    /// </summary>
    private static string GetSelectGameLink(int gameId, string selectPrefix) => $"{selectPrefix}_{gameId}";

    private static int ParseGameId(CallbackQuery callbackQuery, string selectPrefix)
    {
        if (!Helper.TryParseCallbackLink(callbackQuery.Data, selectPrefix, out int gameId))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        return gameId;
    }

    /// <summary>
    /// Reloads every game tied to these ids and replaces the message text and keyboard with the
    /// confirmation view; ids.MessageId must be set.
    /// </summary>
    internal async Task UpdateGamesMessageAsync(ITelegramBotClient botClient, TelegramIds ids, string chatLanguage, CancellationToken cancellationToken)
    {
        List<GameModel> games = await _gameRepository.GetAllGamesAsync(ids);
        var text = _messageGenerator.Confirmation(games, chatLanguage, out InlineKeyboardMarkup keyboard, false);
        await botClient.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, text, ParseMode.Html, replyMarkup: keyboard, cancellationToken: cancellationToken);
    }
}
