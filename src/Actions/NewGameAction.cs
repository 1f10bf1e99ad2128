/*
 * Registers new games reported through the bot, either one at a time or in batches, and sends the
 * confirmation requests players must answer. A single /new message passes chat, player, score and
 * daily-limit checks; if it is incomplete and dialog mode is on, it goes instead to a step-by-step
 * dialog that asks for the second player and then the score. Complete commands reach
 * RegisterNewGameAsync(NewCommandData), which sends confirmations by private message or in the
 * chat, stores the unconfirmed game and queues push notifications for unconfirmed sides. Batches
 * are split into chunks of MaxGamesPerMessage, and each chunk shares one confirmation message in
 * the chat. Side tasks such as message removal are handed to AddDeferred rather than awaited
 * inline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ALDENO.Commands.Models;
using ALDENO.Commands.Parsers;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;

namespace ALDENO.Actions;

/// <summary>
/// Handles the /new command in its single, batch and dialog forms. Helpers such as
/// ValidateAllowedChats, Translation, AddDeferred, BotName and the removal settings are inherited
/// from ActionsBase.
/// </summary>
public class NewGameAction : ActionsBase, Abstractions.INewGameAction
{
    private readonly ITelegramBotClient _botClient;
    private readonly IGameRepository _gameRepository;
    private readonly IChatService _chatService;
    private readonly Dialog _dialog;
    private readonly IPlayerEntityParser _playerEntityParser;
    private readonly GameMessageGenerator _messageGenerator;
    private readonly ILogger _logger;
    private readonly IFcmNotificationService _pushService;

    /// <summary>
    /// The parameters share the field names, so each assignment below needs "this." to reach the
    /// field rather than the parameter.
    /// </summary>
    public NewGameAction(
        ILogger<NewGameAction> _logger,
        IDbService _database,
        ITelegramBotClient _botClient,
        IGameRepository _gameRepository,
        IChatService _chatService,
        Dialog _dialog,
        IPlayerEntityParser _playerEntityParser,
        GameMessageGenerator _messageGenerator,
        IFcmNotificationService _pushService,
        BotSettings _botSettings)
        : base(_logger, _database, _botSettings)
    {
        this._botClient = _botClient;
        this._gameRepository = _gameRepository;
        this._chatService = _chatService;
        this._dialog = _dialog;
        this._playerEntityParser = _playerEntityParser;
        this._messageGenerator = _messageGenerator;
        this._logger = _logger;
        this._pushService = _pushService;
    }

    /// <summary>
    /// List passed to TrySwitchRatingType when a dialog reply may be a request to change a hand's
    /// rating type rather than a player or score. It is virtual, so a derived action can supply
    /// another list.
    /// </summary>
    public virtual List<string> HandTypeSwitches => RatingTypeMappings.TT[HandType.Weak];

    /// <summary>
    /// Hint appended to each prompt that asks for the second player.
    /// </summary>
    public string GenerateChangeRatingTypeInstruction() => Translation().Dialog_Change_Hand_Hint;

    /// <summary>
    /// Entry point for a single /new message. The checks run in order: allowed chat, dialog
    /// fallback, both hands present, score, distinct players, completeness, daily limit. Each
    /// failed check replies and stops before anything is stored.
    /// </summary>
    public async Task RegisterNewGameAsync(Message message, NewCommandData command, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedChats(_botClient, message, _chatService, cancellationToken))
        {
            return;
        }

        // The /new message's own id is stored as DialogRespondId. DialogAsync then treats the
        // command message as the current prompt and removes it when the first answer arrives.
        if (!command.IsFull() && IsDialogModeAllowed())
        {
            command.DialogRespondId = message.Id;
            await DialogAsync(message, command, cancellationToken);
            return;
        }

        var chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

        // With dialog mode off, an incomplete command can arrive here without a hand and gets the
        // generic format error.
        if (command.Hand2 == null || command.Hand1 == null)
        {
            _logger.LogInformation("Unexpected second entity.");
            await _botClient.RespondInChat(message, Translation().Wrong_command_format, cancellationToken: cancellationToken);
            return;
        }

        // The culture picked from the second hand and the chat language is used for all replies
        // that follow.
        var cultureInfo = CultureInfoHelper.GetCultureInfo(command.Hand2, chatLanguage);
        if (IsInvalidScore(command))
        {
            _logger.LogInformation("Improbable score.");
            await _botClient.RespondInChat(message, string.Format(Translation(cultureInfo).Dialog_New_improbable_score, $"{command.Score1}:{command.Score2}"), cancellationToken: cancellationToken);
            return;
        }

        // A command naming the same player on both sides is rejected and also logged with the
        // translated text.
        if (command.Hand1.SimilarTo(command.Hand2))
        {
            _logger.LogInformation(Translation(cultureInfo).Can_t_play_with_yourself);
            await _botClient.RespondInChat(message, Translation(cultureInfo).Can_t_play_with_yourself, cancellationToken: cancellationToken);
            return;
        }

        // Both hands are known at this point, so this catches whatever else IsFull requires, for
        // example a missing score.
        if (!command.IsFull())
        {
            _logger.LogInformation(Translation(cultureInfo).Wrong_command_format);
            await _botClient.RespondInChat(message, Translation(cultureInfo).Wrong_command_format, cancellationToken: cancellationToken);
            return;
        }

        // One daily-limit line is appended per limited hand. If both sides are limited, the reply
        // holds two lines.
        var (limitCheckPassed, dailyLimitPlayers) = await ValidateDailyLimitAsync(command);

        if (!limitCheckPassed)
        {
            var userMessage = string.Empty;
            foreach (var player in dailyLimitPlayers)
            {
                userMessage += string.Format(Translation(cultureInfo).New_game_Daily_limit_has_reached, player.ToHistoryLink(BotName));
            }

            await _botClient.RespondInChat(message, userMessage, cancellationToken: cancellationToken);
            return;
        }

        // Reached only after every check passed, so a rejected command message stays in the chat.
        if (IsRemoveCommandAllowed())
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, message.Chat.Id, message.Id, cancellationToken));
        }

        // The stored game returned by this overload is not needed here and is discarded.
        await RegisterNewGameAsync(command, cancellationToken);
    }

    /// <summary>
    /// By default every score is accepted; a derived action can override this to reject improbable
    /// scores, which then triggers the improbable-score replies here and in DialogAsync.
    /// </summary>
    internal virtual bool IsInvalidScore(NewCommandData command) => false;

    /// <summary>
    /// Batch entry point for a message carrying several games. Strings that could not be parsed are
    /// reported first, then the parsed commands are registered chunk by chunk.
    /// </summary>
    public async Task RegisterNewGamesAsync(Message message, List<NewCommandData> commands, List<string> failedCommands, CancellationToken cancellationToken)
    {
        if (!await ValidateAllowedChats(_botClient, message, _chatService, cancellationToken))
        {
            return;
        }

        HandleFailedCommands(message, failedCommands, cancellationToken);

        if (commands.Count == 0)
        {
            return;
        }

        // Number of extra chunks after the first. Example with MaxGamesPerMessage 5 and 12
        // commands: (12-1)/5 = 2, so chunks start at 0, 5 and 10 with counts 5, 5 and 12%5 = 2.
        // With 10 commands: 9/5 = 1, two chunks of 5, and the remainder branch is not taken. A
        // MaxGamesPerMessage of zero makes this division throw.
        var batchIterations = (commands.Count - 1) / _botSettings.Configuration.MaxGamesPerMessage;
        for (var i = 0; i <= batchIterations; i++)
        {
            var startIndex = i * _botSettings.Configuration.MaxGamesPerMessage;
            var count = startIndex + _botSettings.Configuration.MaxGamesPerMessage <= commands.Count
                ? _botSettings.Configuration.MaxGamesPerMessage
                : commands.Count % _botSettings.Configuration.MaxGamesPerMessage;

            await RegisterGamesAsync(message, commands.GetRange(startIndex, count), cancellationToken);
        }
    }

    /// <summary>
    /// Same chunking as the message overload, but the target chat comes from explicit ids. The
    /// results of all chunks are concatenated in command order and returned; an empty input returns
    /// an empty list without contacting the chat.
    /// </summary>
    public async Task<List<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds targetChatIds, List<NewCommandData> commands, CancellationToken cancellationToken)
    {
        if (commands.Count == 0)
        {
            return new List<GameBatchEntity>();
        }

        // Capacity is only a size hint; incomplete commands add no entry, so the list can end up
        // shorter than the input.
        List<GameBatchEntity> gameRegistrationResults = new(commands.Count);
        var batchIterations = (commands.Count - 1) / _botSettings.Configuration.MaxGamesPerMessage;
        for (var i = 0; i <= batchIterations; i++)
        {
            var startIndex = i * _botSettings.Configuration.MaxGamesPerMessage;
            var count = startIndex + _botSettings.Configuration.MaxGamesPerMessage <= commands.Count
                ? _botSettings.Configuration.MaxGamesPerMessage
                : commands.Count % _botSettings.Configuration.MaxGamesPerMessage;

            var results = await RegisterGamesAsync(targetChatIds, commands.GetRange(startIndex, count), cancellationToken);
            gameRegistrationResults.AddRange(results);
        }

        return gameRegistrationResults;
    }

    /// <summary>
    /// Adapts a chat message to the ids-based overload and drops its results.
    /// </summary>
    private async Task RegisterGamesAsync(Message message, List<NewCommandData> commands, CancellationToken cancellationToken)
    {
        var messageIds = message.GetTelegramIds(false);
        await RegisterGamesAsync(messageIds, commands, cancellationToken);
    }

    /// <summary>
    /// Sends one confirmation message for the whole chunk before storing any game, so every game
    /// stored in the loop is linked to that message's ids. Incomplete commands are skipped without
    /// a result entry. Commands that pass the daily limit are stored as unconfirmed and reported
    /// Success. Limited ones are reported DailyLimitReached and later removed from the confirmation
    /// text.
    /// </summary>
    private async Task<List<GameBatchEntity>> RegisterGamesAsync(TelegramIds targetChatIds, List<NewCommandData> commands, CancellationToken cancellationToken)
    {
        // Default-culture texts are used for failure messages, while the confirmation itself uses
        // the chat language.
        var translation = Translation();

        var chatLanguage = await _chatService.GetChatLanguage(targetChatIds.ChatId);
        List<GameBatchEntity> gameRegistrationResults = new(commands.Count);
        var userMessage = _messageGenerator.Confirmation(commands, chatLanguage, out var inlineKeyboard);
        var chatMessage = await _botClient.SendMessage(targetChatIds.ChatId, userMessage, ParseMode.Html, linkPreviewOptions: true, replyMarkup: inlineKeyboard, messageThreadId: targetChatIds.TopicId, cancellationToken: cancellationToken);
        var chatMessageIds = chatMessage.GetTelegramIds(false);
        List<PlayerHand> dailyLimitPlayers = new();
        List<NewCommandData> limitedCommands = new();
        // Any exception in the loop ends the chunk. Every command in it is then reported as
        // Failure, including ones stored earlier in the loop.
        try
        {
            foreach (var command in commands)
            {
                if (!command.IsFull())
                {
                    _logger.LogError("Incomplete game command details: {command}", command);
                    continue;
                }

                var (limitCheckPassed, limitedHands) = await ValidateDailyLimitAsync(command);
                if (limitCheckPassed)
                {
                    var gameModel = await _gameRepository.RegisterNewUnconfirmedGameAsync(command.Hand1, command.Hand2, command.Score1.Value, command.Score2.Value, command.IsConfirmed1, command.IsConfirmed2, chatMessageIds);

                    gameRegistrationResults.Add(new GameBatchEntity(command.TempGameId, gameModel, GameRegistrationStatus.Success));
                    _logger.LogInformation($"New batch game has been registered: {command.Hand1.GetDisplayName()} vs {command.Hand2.GetDisplayName()}, {command.Score1}:{command.Score2}");
                }
                else
                {
                    dailyLimitPlayers.AddRange(limitedHands);
                    limitedCommands.Add(command);
                    gameRegistrationResults.Add(new GameBatchEntity(command.TempGameId, null, GameRegistrationStatus.DailyLimitReached));
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{Failed_to_register_game}", translation.Failed_to_register_game);

            // When the target ids carry a message id, the shared confirmation is edited to show
            // the error; otherwise it is removed.
            if (targetChatIds.MessageId.HasValue)
            {
                AddDeferred(_botClient.SafeEditMessageText(_logger, chatMessageIds.ChatId, chatMessageIds.MessageId!.Value, translation.Failed_to_register_game + " " + translation.Contact_support, ParseMode.Html, linkPreviewOptions: true, cancellationToken: cancellationToken));
            }
            else
            {
                AddDeferred(_botClient.TryRemoveMessage(_logger, chatMessageIds, cancellationToken));
            }

            return commands.Select(c => new GameBatchEntity(c.TempGameId, null, GameRegistrationStatus.Failure)).ToList();
        }

        // Update chat message accordingly, that some pairs have reached daily limit
        dailyLimitPlayers = dailyLimitPlayers.Distinct(new PlayerHandComparer()).ToList();
        // Some hands hit the limit. A notice is sent only when the target ids carry a message id.
        // The confirmation is then rebuilt from the remaining commands, or deleted if none remain.
        if (dailyLimitPlayers.Count != 0)
        {
            userMessage = string.Empty;

            if (targetChatIds.MessageId.HasValue)
            {
                // The list is already distinct, so this second Distinct gives the same hands; each
                // one gets one line.
                foreach (var player in dailyLimitPlayers.Distinct(new PlayerHandComparer()))
                {
                    userMessage += string.Format(Translation().New_game_Daily_limit_has_reached, player.ToHistoryLink(BotName));
                }

                AddDeferred(_botClient.RespondInChat(targetChatIds, userMessage, cancellationToken: cancellationToken));
            }

            // Removing limited commands mutates the list passed in. Both public callers pass a
            // copy made by GetRange, so their own lists are unchanged.
            limitedCommands.ForEach(command => commands.Remove(command));

            if (commands.Count != 0)
            {
                userMessage = _messageGenerator.Confirmation(commands, chatLanguage, out inlineKeyboard);
                // Reuses the message id of the confirmation sent above, which the send result
                // provides.
                await _botClient.SafeEditMessageText(_logger, chatMessageIds.ChatId, chatMessageIds.MessageId!.Value, userMessage, ParseMode.Html, linkPreviewOptions: true, replyMarkup: inlineKeyboard, cancellationToken: cancellationToken);
            }
            else
            {
                await _botClient.TryRemoveMessage(_logger, chatMessageIds, cancellationToken);
            }
        }

        return gameRegistrationResults;
    }

    /// <summary>
    /// Builds one reply listing every unrecognized command under a header. Each raw string is
    /// HTML-encoded before it is put into the template. Nothing is sent for an empty list.
    /// </summary>
    private void HandleFailedCommands(Message message, List<string> failedCommands, CancellationToken cancellationToken)
    {
        if (failedCommands.Count > 0)
        {
            var userMessage = Translation().New_unrecognizable_Header;
            foreach (var failedCommandName in failedCommands)
            {
                userMessage += string.Format(Translation().New_unrecognizable_Template, WebUtility.HtmlEncode(failedCommandName));
            }

            AddDeferred(_botClient.RespondInChat(message, userMessage, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Core registration of one complete command; an incomplete one throws ArgumentException. The
    /// route depends on the command. Without a ChatId, each player gets a private confirmation. In
    /// a chat where either player disallows private messages, a single confirmation goes to the
    /// chat. Otherwise each player gets a private message, and a failed send switches that command
    /// to the chat route. Returns the stored game, or null if storing failed.
    /// </summary>
    public async Task<GameModel?> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken)
    {
        if (!command.IsFull())
        {
            throw new ArgumentException("Command /new is not completed.", nameof(command));
        }

        var translation = Translation();
        int? player1MessageId = null;
        int? player2MessageId = null;
        Message? chatMessage = null;
        // in private chat messages aren't sent to create id
        if (!command.ChatId.HasValue)
        {
            // PM players to confirm
            player1MessageId = await InitiatePlayerPMConfirmationAsync(command.Hand1, command, null, cancellationToken);
            // Player one's message ids are passed on, so a failed confirmation for player two
            // removes player one's message before the exception is thrown.
            var player1Ids = command.Hand1.TelegramUserId.HasValue && player1MessageId.HasValue
                ? new TelegramIds(command.Hand1.TelegramUserId.Value, player1MessageId, null)
                : (TelegramIds?)null;
            player2MessageId = await InitiatePlayerPMConfirmationAsync(command.Hand2, command, player1Ids, cancellationToken);
        }
        else if (!command.Hand1.IsPMAllowed || !command.Hand2.IsPMAllowed)
        {
            // PM is not possible
            var chatId = command.ChatId.Value;
            var chatLanguage = await _chatService.GetChatLanguage(chatId);
            // A null culture is passed when neither side has confirmed yet; otherwise the culture
            // comes from the second hand and the chat language.
            var userMessage = _messageGenerator.Confirmation(command, !command.IsConfirmed1 && !command.IsConfirmed2 ? null! : CultureInfoHelper.GetCultureInfo(command.Hand2, chatLanguage), chatLanguage, out var inlineKeyboard);
            chatMessage = await _botClient.SendMessage(chatId, userMessage, ParseMode.Html, linkPreviewOptions: true, replyMarkup: inlineKeyboard, messageThreadId: command.TopicId, cancellationToken: cancellationToken);
        }
        else
        {
            player1MessageId = await CreatePMConfirmationAsync(command.Hand1.ToHandModel(), command.IsConfirmed1, command, cancellationToken);
            if (!player1MessageId.HasValue)
            {
                // Message to a player has failed, confirm in chat instead.
                command.Hand1.IsPMAllowed = false;
                // Clearing IsPMAllowed routes the retry into the chat branch above, so the
                // recursion runs at most one more level per failed player.
                return await RegisterNewGameAsync(command, cancellationToken);
            }

            player2MessageId = await CreatePMConfirmationAsync(command.Hand2.ToHandModel(), command.IsConfirmed2, command, cancellationToken);
            if (!player2MessageId.HasValue)
            {
                // Message to the second player has failed, remove the first player's message and confirm in chat instead.
                command.Hand2.IsPMAllowed = false;
                // Player one already received a private message. It is removed before the retry,
                // so only the chat confirmation remains.
                AddDeferred(_botClient.TryRemoveMessage(_logger, command.Hand1.TelegramUserId!.Value, player1MessageId.Value, cancellationToken));
                return await RegisterNewGameAsync(command, cancellationToken);
            }
        }

        GameModel gameModel;
        try
        {
            // Chat ids are stored only for chat commands. The message id in them is null when the
            // private-message route was used. A player's user id is stored only when that player's
            // private message was sent.
            gameModel = await _gameRepository.RegisterNewUnconfirmedGameAsync(command.Hand1, command.Hand2, command.Score1.Value, command.Score2.Value, command.IsConfirmed1, command.IsConfirmed2, command.ChatId.HasValue ? new TelegramIds(command.ChatId.Value, chatMessage?.MessageId, command.TopicId) : null, player1MessageId.HasValue ? command.Hand1.TelegramUserId : null, player1MessageId, player2MessageId.HasValue ? command.Hand2.TelegramUserId : null, player2MessageId);

            _logger.LogInformation($"New match has been registered: {command.Hand1.GetDisplayName()} vs {command.Hand2.GetDisplayName()}, {command.Score1}:{command.Score2}");
        }
        catch (Exception e)
        {
            // In a chat, the error goes into the confirmation message if one was sent, otherwise
            // into a new reply. A command without a chat only logs the error.
            _logger.LogError(e, "{Failed_to_register_game}.", translation.Failed_to_register_game);
            if (command.ChatId != null)
            {
                if (chatMessage != null)
                {
                    AddDeferred(_botClient.SafeEditMessageText(_logger, chatMessage.Chat.Id, chatMessage.MessageId, translation.Failed_to_register_game + " " + translation.Contact_support, ParseMode.Html, linkPreviewOptions: true, cancellationToken: cancellationToken));
                }
                else
                {
                    AddDeferred(_botClient.RespondInChat(command.ChatId.Value, command.TopicId, translation.Failed_to_register_game + " " + translation.Contact_support, cancellationToken: cancellationToken));
                }
            }

            return null;
        }

        // Send push notification to all missing confirmations
        if (!gameModel.IsConfirmed1)
        {
            // Each notification uses the culture of the player it goes to, with no chat language.
            var translationNotification = Translation(CultureInfoHelper.GetCultureInfo(gameModel.PlayerHand1, null));
            AddDeferred(_pushService.SendNewGameNotificationAsync(gameModel.PlayerHand1.Player, gameModel, translationNotification.Push_NewGame_Title, translationNotification.Push_NewGame_Text, cancellationToken));
        }

        if (!gameModel.IsConfirmed2)
        {
            var translationNotification = Translation(CultureInfoHelper.GetCultureInfo(gameModel.PlayerHand2, null));
            AddDeferred(_pushService.SendNewGameNotificationAsync(gameModel.PlayerHand2.Player, gameModel, translationNotification.Push_NewGame_Title, translationNotification.Push_NewGame_Text, cancellationToken));
        }

        return gameModel;
    }

    /// <summary>
    /// Private-chat route for one player. A hand that cannot be messaged and has no LastTokenDate
    /// ends the registration with GameConfirmationException. A hand with a LastTokenDate is let
    /// through even when no message can be sent, and then null is returned.
    /// </summary>
    internal async Task<int?> InitiatePlayerPMConfirmationAsync(PlayerHand hand, NewCommandData command, TelegramIds? idsToRemove = null, CancellationToken cancellationToken = default)
    {
        if (hand.TelegramUserId == null || !hand.IsPMAllowed)
        {
            if (!hand.LastTokenDate.HasValue)
            {
                await HandlePlayerPMNotificationFailureAsync(hand, idsToRemove, cancellationToken);
            }
        }

        // The confirmation flag is taken from whichever side of the command has this player's
        // PlayerId. With && binding tighter than ||, each side is checked as a pair.
        bool isConfirmed = command.Hand1?.PlayerId == hand.PlayerId && command.IsConfirmed1 || command.Hand2?.PlayerId == hand.PlayerId && command.IsConfirmed2;
        int? messageId = await CreatePMConfirmationAsync(hand.ToHandModel(), isConfirmed, command, cancellationToken);

        // failure to send a message, probably user is not active on PM
        if (hand.TelegramUserId != null && messageId == null && !hand.LastTokenDate.HasValue)
        {
            await HandlePlayerPMNotificationFailureAsync(hand, idsToRemove, cancellationToken);
        }

        return messageId;
    }

    /// <summary>
    /// Always ends by throwing, after optionally removing another player's already-sent
    /// confirmation. The calls above therefore never continue past it.
    /// </summary>
    private async Task HandlePlayerPMNotificationFailureAsync(PlayerHand hand, TelegramIds? idsToRemove, CancellationToken cancellationToken)
    {
        _logger.LogWarning("Player {hand} can't receive new game notification.", hand);

        if (idsToRemove != null)
        {
            await _botClient.TryRemoveMessage(_logger, idsToRemove.Value, cancellationToken);
        }

        throw new GameConfirmationException($"Player {hand} can't receive new game notification.");
    }

    /// <summary>
    /// Returns (true, empty) when the repository reports no limit. Returns (false, hands) when it
    /// lists limited hand ids, and (false, empty) for an incomplete command.
    /// </summary>
    internal async Task<(bool Success, List<PlayerHand> limitedHands)> ValidateDailyLimitAsync(NewCommandData command)
    {
        if (!command.IsFull())
        {
            return (false, new List<PlayerHand>());
        }

        var limitedHandIds = await _gameRepository.ValidateGamesLimitAsync(command.Hand1.HandId, command.Hand2.HandId, command.Score1.Value, command.Score2.Value);

        if (limitedHandIds == null)
        {
            return (true, new List<PlayerHand>());
        }

        List<PlayerHand> outHands = new ();
        // Each returned id is mapped back to a hand: Hand1 if it matches Hand1's id, otherwise
        // Hand2. Ids [Hand2's id] give [Hand2]; both ids give both hands.
        foreach (var handId in limitedHandIds)
        {
            if (command.Hand1.HandId == handId)
            {
                outHands.Add(command.Hand1);
            }
            else
            {
                outHands.Add(command.Hand2);
            }
        }

        return (false, outHands);
    }

    /// <summary>
    /// Sends one player a private confirmation and returns its message id. Null means the player is
    /// not a Telegram user, disallows private messages, or the send returned no message.
    /// </summary>
    private async Task<int?> CreatePMConfirmationAsync(HandModel targetPlayer, bool isConfirmed, NewCommandData command, CancellationToken cancellationToken)
    {
        if (!targetPlayer.IsTelegramUser() || !targetPlayer.IsPMAllowed)
        {
            return null;
        }

        var cultureInfo = CultureInfoHelper.GetCultureInfo(targetPlayer, null);

        // generate message
        var userMessage = isConfirmed
            ? _messageGenerator.ConfirmationDiscard(command, cultureInfo, cultureInfo.Name, out var keyboard)
            : _messageGenerator.Confirmation(command, cultureInfo, cultureInfo.Name, out keyboard);

        // send private message to a player and return id
        var message = await SafeRespondPersonalMessage(_botClient, targetPlayer, userMessage, cancellationToken, replyMarkup: keyboard);
        return message?.MessageId;
    }

    /// <summary>
    /// Handles each reply in a /new dialog. It checks who is answering, removes the previous
    /// prompt, then either collects the second player or the score. Every new prompt's id becomes
    /// DialogRespondId and replaces the old key in _dialog. Once a valid score arrives, the dialog
    /// is completed and the game goes through the daily limit and RegisterNewGameAsync.
    /// </summary>
    public async Task DialogAsync(Message message, NewCommandData command, CancellationToken cancellationToken)
    {
        var messageId = message.Id;
        var telegramIds = new TelegramIds(message.Chat.Id, messageId, message.GetTopicId());
        // The dialog row is keyed by the last prompt (DialogRespondId); each new prompt takes its place.
        var dialogIds = new TelegramIds(telegramIds.ChatId, command.DialogRespondId, telegramIds.TopicId);
        var initialMessageFromUser = message.From;

        var translation = Translation();
        // A text mention marks a reply that names a user without a username link; it changes which
        // error text is sent and whether the reply is removed.
        var chatMessageContainTextMention = message.Entities?.Any(c => c.Type == MessageEntityType.TextMention) ?? false;
        if (!await ValidateAllowedChats(_botClient, message, _chatService, cancellationToken))
        {
            return;
        }

        // Only the player in Hand1 may continue an incomplete dialog; anyone else gets an error
        // and the dialog is left as it was.
        if (!command.IsFull() && initialMessageFromUser!.Id != command.Hand1?.TelegramUserId)
        {
            _logger.LogWarning($"Wrong dialog ({telegramIds}) user. Expected {command.Hand1?.TelegramUserId} ({command.Hand1?.TelegramUsername}), actual {initialMessageFromUser!.Id} ({initialMessageFromUser!.Username}).");

            if (chatMessageContainTextMention)
            {
                await _botClient.RespondInChat(message, translation.Failed_to_parse_score, cancellationToken: cancellationToken);
            }
            else
            {
                await _botClient.RespondInChat(message, translation.Dialog_wrong_user, cancellationToken: cancellationToken);
            }

            return;
        }

        // A message with a text mention but no second player restarts the request for player 2;
        // the dialog moves to the new prompt, as in the steps below.
        if (chatMessageContainTextMention && command.Hand2 == null)
        {
            // The user's message is removed here under the command-removal setting, not the dialog
            // one.
            var askPlayer2Message = string.Format(translation.Dialog_New_ask_Player2, initialMessageFromUser.ToUserLink(), GenerateChangeRatingTypeInstruction(), command.Hand1.ToHistoryLink(BotName));
            askPlayer2Message += DialogFooter(command);
            if (IsRemoveCommandAllowed())
            {
                await _botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken);
            }

            var sentMessage = await _botClient.RespondInChat(message, askPlayer2Message, "@username", cancellationToken);
            command.DialogRespondId = sentMessage.Id;
            // The row found by the old prompt id is updated with the new prompt id, so the next
            // reply is matched against the new prompt.
            await _dialog.UpdateAsync(dialogIds, sentMessage.Id, command, command.Hand1.PlayerId);
            return;
        }
        else if (!chatMessageContainTextMention && IsRemoveDialogAllowed() && command.DialogRespondId != messageId)
        {
            // The previous prompt is removed. On a dialog start DialogRespondId is the /new message
            // itself (set by RegisterNewGameAsync), which is removed below as the answer.
            AddDeferred(_botClient.TryRemoveMessage(_logger, telegramIds.ChatId, command.DialogRespondId!.Value, cancellationToken));
        }

        // This branch also runs when the stored second hand is the same player as the first; it is
        // cleared and parsed again from this reply.
        if (command.Hand2 == null || command.Hand1.SimilarTo(command.Hand2))
        {
            command.Hand2 = null;
            var hand = await _playerEntityParser.ParsePlayerAsync(message);
            // The reply can be the second player, a rating-type switch for player one, or
            // unreadable; each case sends a new prompt and moves the dialog to it.
            if (hand != null && !command.Hand1.SimilarTo(hand))
            {
                // Found player 2. Ask for score.
                command.Hand2 = hand;

                var askScoreMessage = string.Format(translation.Dialog_New_ask_score, initialMessageFromUser.ToUserLink(), command.Hand1.ToHistoryLink(BotName), command.Hand2.ToHistoryLink(BotName));
                askScoreMessage += DialogFooter(command);
                if (!chatMessageContainTextMention && IsRemoveDialogAllowed())
                {
                    await _botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken);
                }

                var sentMessage = await _botClient.RespondInChat(message, askScoreMessage, "3 6", cancellationToken);
                command.DialogRespondId = sentMessage.Id;
                await _dialog.UpdateAsync(dialogIds, sentMessage.Id, command, command.Hand1.PlayerId);
            }
            else if (_playerEntityParser.TrySwitchRatingType(message.Text, command.Hand1.HandType, HandTypeSwitches, out var newHandType))
            {
                // Hand type is switched
                command.Hand1.HandType = newHandType;
                var askPlayer2Message = string.Format(Translation().Dialog_hand_type_changed, command.Hand1.GetDisplayNameRTL());
                askPlayer2Message += string.Format(translation.Dialog_New_ask_Player2, initialMessageFromUser.ToUserLink(), GenerateChangeRatingTypeInstruction(), command.Hand1.ToHistoryLink(BotName));
                askPlayer2Message += DialogFooter(command);
                if (!chatMessageContainTextMention && IsRemoveDialogAllowed())
                {
                    AddDeferred(_botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken));
                }

                var sentMessage = await _botClient.RespondInChat(message, askPlayer2Message, "@username", cancellationToken);
                command.DialogRespondId = sentMessage.Id;
                await _dialog.UpdateAsync(dialogIds, sentMessage.Id, command, command.Hand1.PlayerId);
            }
            else
            {
                // The user's text is HTML-encoded before it is echoed back in the error.
                var errorMessage = string.Format(translation.Dialog_New_failed_parse_Player2, WebUtility.HtmlEncode(message.Text));
                errorMessage += string.Format(translation.Dialog_New_ask_Player2, initialMessageFromUser.ToUserLink(), GenerateChangeRatingTypeInstruction(), command.Hand1.ToHistoryLink(BotName));
                errorMessage += DialogFooter(command);
                if (!chatMessageContainTextMention && IsRemoveDialogAllowed())
                {
                    AddDeferred(_botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken));
                }

                var sentMessage = await _botClient.RespondInChat(message, errorMessage, "@username", cancellationToken);
                command.DialogRespondId = sentMessage.Id;
                await _dialog.UpdateAsync(dialogIds, sentMessage.Id, command, command.Hand1.PlayerId);
            }
        }
        else
        {
            // Score step. Parsing runs only when a score is missing or the stored one is rejected
            // by IsInvalidScore. Otherwise the command goes straight on to the daily-limit check.
            if (command.Score1 == null || command.Score2 == null || IsInvalidScore(command))
            {
                if (!ScoreParser.TryParseScore(message, _botSettings.OnlyIntScoreAllowed, out var score1, out var score2))
                {
                    string? userMessage = null;
                    Message? responseMessage;
                    // Order of handling: improbable score first, then a rating-type switch for the
                    // second hand, then a plain parse error. Each case appends the score prompt
                    // again.
                    if (IsInvalidScore(command))
                    {
                        // User provided score but it was improbable
                        userMessage = string.Format(translation.Dialog_New_improbable_score, WebUtility.HtmlEncode(message.Text));
                    }
                    else if (_playerEntityParser.TrySwitchRatingType(message.Text, command.Hand2.HandType, HandTypeSwitches, out var newHandType))
                    {
                        // Hand type is switched
                        command.Hand2.HandType = newHandType;
                        userMessage = string.Format(Translation().Dialog_hand_type_changed, command.Hand2.GetDisplayNameRTL());
                    }
                    else
                    {
                        userMessage = string.Format(translation.Dialog_New_failed_parse_score, WebUtility.HtmlEncode(message.Text));
                    }

                    userMessage += string.Format(translation.Dialog_New_ask_score, initialMessageFromUser.ToUserLink(), command.Hand1.ToHistoryLink(BotName), command.Hand2.ToHistoryLink(BotName));
                    userMessage += DialogFooter(command);
                    if (IsRemoveDialogAllowed()) 
                    {
                        await _botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken); 
                    }

                    responseMessage = await _botClient.RespondInChat(message, userMessage, "3 6", cancellationToken);
                    command.DialogRespondId = responseMessage.Id;
                    await _dialog.UpdateAsync(dialogIds, responseMessage.Id, command, command.Hand1.PlayerId);
                    return;
                }

                command.Score1 = score1;
                command.Score2 = score2;
                // The dialog is completed under the current prompt's key, with the answering
                // message's id, before the limit check. A limited game therefore ends the dialog
                // with only a notice.
                await _dialog.CompleteAsync(new TelegramIds(telegramIds.ChatId, command.DialogRespondId, telegramIds.TopicId), messageId, command, command.Hand1.PlayerId);
                if (IsRemoveDialogAllowed()) 
                {
                    AddDeferred(_botClient.TryRemoveMessage(_logger, telegramIds.ChatId, messageId, cancellationToken));
                }
            }

            // Same daily-limit check as the single-message path, replying one line per limited
            // hand.
            var (limitCheckPassed, dailyLimitPlayers) = await ValidateDailyLimitAsync(command);
            if (!limitCheckPassed)
            {
                var userMessage = string.Empty;
                foreach (var hand in dailyLimitPlayers)
                {
                    userMessage += string.Format(translation.New_game_Daily_limit_has_reached, hand.ToHistoryLink(BotName));
                }

                await _botClient.RespondInChat(message, userMessage, cancellationToken: cancellationToken);
                return;
            }

            await RegisterNewGameAsync(command, cancellationToken);
        }
    }

    /// <summary>
    /// Builds the text added to each dialog prompt: a weak-hand note when the command contains a
    /// weak hand, followed by the cancel advice in every case.
    /// </summary>
    private string DialogFooter(NewCommandData command)
    {
        var footer = string.Empty;
        if (command.ContainsWeakHand())
        {
            footer += Translation().NewLine + Translation().Weak_hand_Note;
        }

        footer += Translation().Dialog_cancel_advice;
        return footer;
    }
}
