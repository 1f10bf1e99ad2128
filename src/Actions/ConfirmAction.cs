/*
 * Handles the inline-button callbacks that confirm or discard recorded games, either for one game
 * tied to a message or for a batch of games listed in one message. Each handler maps the message
 * ids to stored games and resolves the pressing user to a player. When a game knows a player only
 * by username, it binds that user's Telegram id and reloads the games. It then checks that the
 * user takes part and dispatches on the callback data. Confirmation goes through the rating
 * calculator, which returns the updated game. That result decides whether chat and private
 * messages are edited, replaced or removed, and whether push notifications, custom titles and
 * qualification congratulations follow. Rating and database writes are awaited inline, while most
 * Telegram and push calls are passed to AddDeferred.
 */
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DataProviders.Models.Comparers;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.PushNotifications;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Translations;
using ALDENO.Types;
using static ALDENO.Helpers.CultureInfoHelper;

namespace ALDENO.Actions;

/// <summary>
/// Takes its collaborators through a primary constructor and copies them into readonly fields; the
/// logger, database and settings also go to ActionsBase.
/// </summary>
public class ConfirmAction(
    ILogger<ConfirmAction> logger,
    ITelegramBotClient botClient,
    IGameRepository gameRepository,
    IChatService chatService,
    CustomTitle customTitle,
    GameMessageGenerator gameMessageGenerator,
    IRatingCalculator ratingCalculator,
    IDiscardAction discardAction,
    IFcmNotificationService fcmNotificationService,
    IDbService database,
    BotSettings botSettings)
    : ActionsBase(logger, database, botSettings), IConfirmAction
{
    private readonly ILogger<ConfirmAction> _logger = logger;
    private readonly ITelegramBotClient _botClient = botClient;
    private readonly IGameRepository _gameRepository = gameRepository;
    private readonly IChatService _chatService = chatService;
    private readonly CustomTitle _customTitle = customTitle;
    private readonly GameMessageGenerator _gameMessageGenerator = gameMessageGenerator;
    private readonly IRatingCalculator _ratingCalculator = ratingCalculator;
    private readonly IDiscardAction _discardAction = discardAction;
    private readonly IFcmNotificationService _fcmNotificationService = fcmNotificationService;

    /// <summary>
    /// These values must equal the callback data carried by the buttons. Any other value reaches
    /// the default branch of a switch, where only a warning is logged and nothing is confirmed or
    /// discarded.
    /// </summary>
    public const string MATCH_CONFIRMED = "MatchConfirmed";
    public const string MATCH_DISCARDED = "MatchDiscarded";
    public const string MATCH_CONFIRMED_ALL = "MatchConfirmedAll";
    public const string MATCH_DISCARDED_ALL = "MatchDiscardedAll";

    /// <summary>
    /// Handles a single-game button press. The confirm path acts for the player resolved from the
    /// callback sender, while the discard path passes on the given player argument.
    /// </summary>
    public async Task ConfirmGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        // Assumes the callback came from a message; that message's ids are the key used to look up
        // the game.
        var message = callbackQuery.Message!;
        var ids = message.GetTelegramIds();
        var game = await _gameRepository.GetGameAsync(ids);
        var fromId = callbackQuery.From.Id;
        var fromUser = callbackQuery.From;
        // The chat language is read once and serves as the fallback culture for every message
        // built below.
        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);

        _logger.LogInformation("Confirming game {ids} by {fromUser}): {callbackQuery.Data}", ids, fromUser, callbackQuery.Data);

        // Runs before the not-found check, so the pressing user is resolved or created even when
        // no game matches.
        var confirmer = await fromUser.GetOrCreatePlayerAsync(_database, chatId: message.Chat.Id, cancellationToken: cancellationToken);

        // An unknown game is answered with an alert popup; the third argument of
        // AnswerCallbackQuery is showAlert.
        if (game == null)
        {
            _logger.LogWarning($"Game with confirmation id {ids} not found.");

            AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Confirmation_Match_not_found,
                true,
                cancellationToken: cancellationToken));

            return;
        }

        // Binding happens before the participant check, so a player recorded only by username can
        // pass it on the first press.
        game = await UpdateUserProfileAndRefreshGameAsync(ids, game, fromUser);

        // Only the two player cards are compared with the sender id; anyone else gets an alert and
        // nothing changes.
        if (game.PlayerCard1.TelegramUserId != fromId && game.PlayerCard2.TelegramUserId != fromId)
        {
            _logger.LogWarning($"Wrong user to confirm. Expected {game.PlayerCard2.TelegramUserId?.ToString() ?? "null"} ({game.PlayerCard2.TelegramUsername}), actual {fromId} ({confirmer.GetDisplayName()}).");

            AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Confirmation_Wrong_user_to_confirm,
                true,
                cancellationToken: cancellationToken));

            return;
        }

        switch (callbackQuery.Data)
        {
            case MATCH_CONFIRMED:
                {
                    // A second press by a side that already confirmed is refused. For example, if
                    // IsConfirmed1 is true and the sender is card 1, an alert is shown. If the
                    // sender is card 2 and IsConfirmed2 is false, confirmation proceeds.
                    if ((game.IsConfirmed1 && game.PlayerCard1.TelegramUserId == fromId) || (game.IsConfirmed2 && game.PlayerCard2.TelegramUserId == fromId))
                    {
                        AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Confirmation_already_confirmed,
                            true,
                            cancellationToken: cancellationToken));

                        break;
                    }

                    // Any exception from the inner ConfirmGameAsync lands in the catch below, so
                    // the "accepted" answer is only sent on success.
                    try
                    {
                        await ConfirmGameAsync(game, confirmer, chatLanguage, cancellationToken);

                        AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Confirmation_accepted,
                            cancellationToken: cancellationToken));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogInformation($"Game {message.Chat.Id}:{message.Id} has NOT been confirmed: {ex.Message}");

                        // An expired game gets three things: an alert, the chat message replaced
                        // with the expiry text and its keyboard cleared, and a private notice to
                        // each hand in its own culture. The return skips the opponent notice
                        // further down.
                        if (ex is GameExpiredException)
                        {
                            AddDeferred(_botClient.AnswerCallbackQuery(
                                callbackQuery.Id,
                                Translation().Confirmation_expired,
                                true,
                                cancellationToken: cancellationToken));

                            var msg = _gameMessageGenerator.ConfirmationExpired(game, CultureInfoHelper.GetCultureInfo(game, chatLanguage));

                            // MessageId is assumed present here, because this path started from a
                            // message callback.
                            AddDeferred(_botClient.SafeEditMessageText(
                                    _logger,
                                    ids.ChatId,
                                    ids.MessageId!.Value,
                                    msg, ParseMode.Html,
                                    linkPreviewOptions: true,
                                    replyMarkup: null,
                                    cancellationToken: cancellationToken));

                            foreach (var hand in new[] { game.PlayerHand1, game.PlayerHand2 })
                            {
                                msg = _gameMessageGenerator.ConfirmationExpired(game, hand.GetCultureInfo());

                                AddDeferred(SafeRespondPersonalMessage(_botClient, hand, msg, cancellationToken));
                            }

                            return;
                        }

                        // For any other failure, the opponent of the sender is told the match was
                        // not confirmed. The culture comes from the opponent's card, and the
                        // recipient is chosen from the hands by Telegram id.
                        var culture = game.PlayerCard1.TelegramUserId == fromId
                            ? game.PlayerCard2.GetCultureInfo(chatLanguage)
                            : game.PlayerCard1.GetCultureInfo(chatLanguage);

                        var opponentHand = game.PlayerHand1.TelegramUserId == fromId ? game.PlayerHand2 : game.PlayerHand1;

                        AddDeferred(SafeRespondPersonalMessage(_botClient, opponentHand, Translation(culture).Confirmation_Match_not_confirmed, cancellationToken));
                    }

                    break;
                }
            case MATCH_DISCARDED:
                {
                    // Discarding acts on the player passed in by the caller, not on the confirmer
                    // resolved above.
                    _logger.LogInformation($"Game {message.GetTelegramIds()} has been discarded by {fromUser}.");

                    // Once both sides have confirmed, discarding is refused with an alert and the
                    // game is left unchanged.
                    if (game.IsConfirmed())
                    {
                        AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Discard_unavailable_for_already_confirmed_games,
                            true,
                            cancellationToken: cancellationToken));

                        _logger.LogWarning($"Attempt to discard already confirmed game {game}");

                        break;
                    }

                    // The callback is answered before DiscardGameAsync is awaited, so the answer
                    // is queued even if the discard later throws.
                    AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Discard_accepted,
                            cancellationToken: cancellationToken));

                    await _discardAction.DiscardGameAsync(
                        game,
                        player, true,
                        chatLanguage,
                        cancellationToken: cancellationToken);
                    break;
                }
            default:
                // Unknown callback data is only logged; the callback stays unanswered here.
                _logger.LogWarning("Unexpected callback parameter: " + callbackQuery.Data);
                break;
        }
    }

    /// <summary>
    /// Confirms one game for one player and reacts to the outcome. It returns the updated game, and
    /// exceptions from the rating calculator propagate to the caller.
    /// </summary>
    public async Task<GameModel> ConfirmGameAsync(
        GameModel game,
        PlayerModel confirmer,
        string chatLanguage,
        CancellationToken cancellationToken)
    {
        // Both snapshots are taken before the rating update, because the update changes the hands'
        // points. A rated hand counts as already at the threshold, so it can never trigger
        // congratulations. For example, if the threshold were 10, an unrated hand going from 9 to
        // 10 points crosses it, while a hand already at 10 does not.
        var prevQualificationPoints1 = game.PlayerHand1.IsRated ? AldenoConfiguration.EloQualificationPoints : game.PlayerHand1.QualificationPoints;
        var prevQualificationPoints2 = game.PlayerHand2.IsRated ? AldenoConfiguration.EloQualificationPoints : game.PlayerHand2.QualificationPoints;

        // Records the confirmation by confirmer.Id and returns the game as stored afterwards. All
        // later decisions read this returned game, not the argument.
        var confirmedGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, confirmer.Id);

        // Each hand's translation follows that hand's culture, with the chat language as fallback.
        var translation1 = Translation(confirmedGame.PlayerHand1.GetCultureInfo(chatLanguage));
        var translation2 = Translation(confirmedGame.PlayerHand2.GetCultureInfo(chatLanguage));

        // The opponent is told on both the first and the second confirmation.
        SendConfirmationPMtoOpponent(confirmedGame, confirmer.Id, chatLanguage, cancellationToken);

        // IsConfirmed() is the game-level check that covers both sides, in contrast to
        // IsConfirmed1 and IsConfirmed2 per side.
        if (confirmedGame.IsConfirmed())
        {
            _logger.LogInformation($"Game {game} has been confirmed.");

            await ProcessConfirmedGameAsync(confirmedGame, translation1, translation2, chatLanguage, cancellationToken);

            // Congratulations go only to a hand that moved from below the threshold to at or above
            // it in this confirmation.
            if (prevQualificationPoints1 < AldenoConfiguration.EloQualificationPoints && confirmedGame.PlayerHand1.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
            {
                // When the game has no chat, SendQualificationCongrats returns without posting,
                // but the push notification is still sent.
                SendQualificationCongrats(confirmedGame.Chat?.TelegramChatId, confirmedGame.TelegramTopicId, confirmedGame.PlayerHand1, chatLanguage, cancellationToken);

                AddDeferred(_fcmNotificationService.SendQualificationPassedNotificationAsync(confirmedGame.PlayerHand1.Player, translation1.Push_QualificationPassed_Title, translation1.Push_QualificationPassed_Text, cancellationToken));
            }

            if (prevQualificationPoints2 < AldenoConfiguration.EloQualificationPoints && confirmedGame.PlayerHand2.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
            {
                SendQualificationCongrats(confirmedGame.Chat?.TelegramChatId, confirmedGame.TelegramTopicId, confirmedGame.PlayerHand2, chatLanguage, cancellationToken);

                AddDeferred(_fcmNotificationService.SendQualificationPassedNotificationAsync(confirmedGame.PlayerHand2.Player, translation2.Push_QualificationPassed_Title, translation2.Push_QualificationPassed_Text, cancellationToken));
            }
        }
        else
        {
            _logger.LogInformation($"Game {game} has been confirmed by one of players.");

            // With only one side confirmed, the existing prompts are refreshed instead of being
            // replaced.
            ProcessPartiallyConfirmedGame(confirmedGame, chatLanguage, cancellationToken);
        }

        return confirmedGame;
    }

    /// <summary>
    /// Refreshes each view of a half-confirmed game that has both a chat id and a message id. The
    /// group message is rebuilt with no culture and carries the confirm keyboard. In each private
    /// message, a side that already confirmed gets the ConfirmationDiscard text and markup, and the
    /// other side gets the Confirmation text and markup.
    /// </summary>
    private void ProcessPartiallyConfirmedGame(GameModel game, string chatLanguage, CancellationToken cancellationToken)
    {
        if (game.Chat != null && game.TelegramMessageId != null)
        {
            var msg = _gameMessageGenerator.Confirmation(game, cultureInfo: null, chatLanguage, out var confirmGameMarkup);

            AddDeferred(_botClient.SafeEditMessageText(
               _logger,
               chatId: game.Chat.TelegramChatId,
               messageId: game.TelegramMessageId.Value,
               msg, ParseMode.Html,
               replyMarkup: confirmGameMarkup,
               cancellationToken: cancellationToken));
        }

        if (game.Player1ChatId != null && game.Player1MessageId != null)
        {
            // The markup out variable is declared in the first branch and reused by the second, so
            // either branch fills it before the edit.
            var msg = game.IsConfirmed1
                ? _gameMessageGenerator.ConfirmationDiscard(game, game.PlayerCard1.GetCultureInfo(chatLanguage), chatLanguage, out var confirmDiscardMarkup)
                : _gameMessageGenerator.Confirmation(game, game.PlayerCard1.GetCultureInfo(chatLanguage), chatLanguage, out confirmDiscardMarkup);

            AddDeferred(_botClient.SafeEditMessageText(
               _logger,
               chatId: game.Player1ChatId,
               messageId: game.Player1MessageId.Value,
               msg, ParseMode.Html,
               replyMarkup: confirmDiscardMarkup,
               cancellationToken: cancellationToken));
        }

        if (game.Player2ChatId != null && game.Player2MessageId != null)
        {
            var msg = game.IsConfirmed2
                ? _gameMessageGenerator.ConfirmationDiscard(game, game.PlayerCard2.GetCultureInfo(chatLanguage), chatLanguage, out var confirmDiscardMarkup)
                : _gameMessageGenerator.Confirmation(game, game.PlayerCard2.GetCultureInfo(chatLanguage), chatLanguage, out confirmDiscardMarkup);

            AddDeferred(_botClient.SafeEditMessageText(
               _logger,
               chatId: game.Player2ChatId,
               messageId: game.Player2MessageId.Value,
               msg, ParseMode.Html,
               replyMarkup: confirmDiscardMarkup,
               cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Finishes a fully confirmed game in several steps. First it publishes the result in the group
    /// chat. Then it removes the private prompts and sends each hand a private result in its own
    /// culture. Finally it sends push notifications and updates custom titles for both players.
    /// </summary>
    private async Task ProcessConfirmedGameAsync(GameModel game, Translation translation1, Translation translation2, string chatLanguage, CancellationToken cancellationToken)
    {
        if (game.Chat != null)
        {
            // A game without a group message gets a new one. This call is awaited, because the
            // returned message id is stored on the game.
            if (game.TelegramMessageId == null)
            {
                var msg = _gameMessageGenerator.NewConfirmedGame(game, CultureInfoHelper.GetCultureInfo(game, chatLanguage));

                try
                {
                    var m = await _botClient.RespondInChat(game.Chat.TelegramChatId, game.TelegramTopicId, msg, forceReplyTemplate: null, cancellationToken);
                    await _gameRepository.UpdateGameMessageIdAsync(game.Id, m.Id);
                }
                catch (Exception ex)
                {
                    // A failure to post or to store the message id is logged, and the private
                    // messages and notifications below still go out.
                    _logger.LogError(ex, "Unable to update new game information.");
                }
            }
            else if (game.TelegramMessageId != null)
            {
                var msg = _gameMessageGenerator.NewConfirmedGame(game, CultureInfoHelper.GetCultureInfo(game, chatLanguage));
                // An existing group message is edited in place with the confirmed text; no reply
                // markup argument is passed.
                AddDeferred(_botClient.SafeEditMessageText(
                    _logger,
                    chatId: game.Chat.TelegramChatId,
                    messageId: game.TelegramMessageId.Value,
                    msg, ParseMode.Html,
                    cancellationToken: cancellationToken));
            }
        }

        // Each private prompt is removed only when both its chat id and its message id are known.
        if (game.Player1ChatId != null && game.Player1MessageId != null)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, game.Player1ChatId.Value, game.Player1MessageId.Value, cancellationToken));
        }

        if (game.Player2ChatId != null && game.Player2MessageId != null)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, game.Player2ChatId.Value, game.Player2MessageId.Value, cancellationToken));
        }

        // Each hand's private message uses the culture of the translation built for that hand.
        var msg1 = _gameMessageGenerator.NewConfirmedGame(game, translation1.Culture);
        AddDeferred(SafeRespondPersonalMessage(_botClient, game.PlayerHand1, msg1, cancellationToken));

        var msg2 = _gameMessageGenerator.NewConfirmedGame(game, translation2.Culture);
        AddDeferred(SafeRespondPersonalMessage(_botClient, game.PlayerHand2, msg2, cancellationToken));

        AddDeferred(_fcmNotificationService.SendConfirmedGameNotificationAsync(game.PlayerHand1.Player, game, translation1.Push_GameConfirmed_Title, translation1.Push_GameConfirmed_Text, cancellationToken));
        AddDeferred(_fcmNotificationService.SendConfirmedGameNotificationAsync(game.PlayerHand2.Player, game, translation2.Push_GameConfirmed_Title, translation2.Push_GameConfirmed_Text, cancellationToken));

        // The chat id may be null here, as the game may have no group chat.
        AddDeferred(_customTitle.UpdateCustomTitleAsync(game.Chat?.TelegramChatId, playerId: game.PlayerHand1.PlayerId, cancellationToken));
        AddDeferred(_customTitle.UpdateCustomTitleAsync(game.Chat?.TelegramChatId, playerId: game.PlayerHand2.PlayerId, cancellationToken));
    }

    /// <summary>
    /// Posts qualification congratulations to the given chat and topic; nothing is sent when the
    /// chat id is null.
    /// </summary>
    private void SendQualificationCongrats(long? chatId, int? topicId, HandModel player, string chatLanguage, CancellationToken cancellationToken)
    {
        if (chatId == null)
            return;

        var msg = _gameMessageGenerator.QualificationCongrats(player, chatLanguage);

        AddDeferred(_botClient.RespondInChat(chatId.Value, topicId, msg, forceReplyTemplate: null, cancellationToken));
    }

    /// <summary>
    /// Chooses sender and recipient by comparing confirmerId with hand 1's player id, so any id
    /// other than hand 1's counts as hand 2. For example, if the confirmer is hand 2, then from is
    /// hand 2 and to is hand 1. The recipient's culture formats a message with a history link to
    /// the sender.
    /// </summary>
    private void SendConfirmationPMtoOpponent(GameModel game, int confirmerId, string chatLanguage, CancellationToken cancellationToken)
    {
        var from = confirmerId == game.PlayerHand1.PlayerId ? game.PlayerHand1 : game.PlayerHand2;
        var to = confirmerId == game.PlayerHand1.PlayerId ? game.PlayerHand2 : game.PlayerHand1;

        AddDeferred(SafeRespondPersonalMessage(
            _botClient,
            to,
            string.Format(Translation(to.GetCultureInfo(chatLanguage)).Player_confirmed_match, from.ToHistoryLink(BotName)),
            cancellationToken));
    }

    /// <summary>
    /// When the sender's username matches a card that has no Telegram id, stores the sender's id,
    /// full name and language and reloads the game. Otherwise it returns the given game unchanged.
    /// The username comparison is case-sensitive.
    /// </summary>
    private async Task<GameModel> UpdateUserProfileAndRefreshGameAsync(TelegramIds ids, GameModel game, User fromUser)
    {
        GameModel? resultingGame = null;

        if (fromUser.Username != null && ((game.PlayerCard2.TelegramUserId == null && fromUser.Username.Equals(game.PlayerCard2.TelegramUsername)) || (game.PlayerCard1.TelegramUserId == null && fromUser.Username.Equals(game.PlayerCard1.TelegramUsername))))
        {
            await _database.UpdateTelegramUserIdAsync(fromUser.Username, fromUser.Id, fromUser.FullName(), fromUser.LanguageCode);
            resultingGame = await _gameRepository.GetGameAsync(ids);
        }

        return resultingGame ?? game;
    }

    /// <summary>
    /// Batch counterpart of the single-game binding. It finds the first game with a hand that has a
    /// matching username and no id, and updates that username. It then reloads the unconfirmed
    /// list. The returned game is non-null only when an update happened.
    /// </summary>
    private async Task<(IEnumerable<GameModel>, GameModel?)> UpdateUserProfileAndRefreshGamesAsync(TelegramIds ids, IEnumerable<GameModel> games, User fromUser)
    {
        // Assumes the sender has a username.
        var fromUsername = fromUser.Username!;
        var fromId = fromUser.Id;

        var resultingGame = games.FirstOrDefault(game =>
            (game.PlayerHand1.TelegramUserId == null && game.PlayerHand1.TelegramUsername.Equals(fromUsername)) ||
            (game.PlayerHand2.TelegramUserId == null && game.PlayerHand2.TelegramUsername.Equals(fromUsername)));

        if (resultingGame != null)
        {
            // Whichever branch is taken, the chosen username equals the sender's, because the
            // match above required it.
            var username = resultingGame.PlayerHand1.TelegramUserId == null && fromUsername.Equals(resultingGame.PlayerHand1.TelegramUsername)
                ? resultingGame.PlayerHand1.TelegramUsername
                : resultingGame.PlayerHand2.TelegramUsername;

            await _database.UpdateTelegramUserIdAsync(username, fromId, fromUser.FullName(), fromUser.LanguageCode);
            games = await GetUnconfirmedGamesAsync(ids, fromId, fromUsername);
        }

        return (games, resultingGame);
    }

    /// <summary>
    /// Handles a button on a message that lists several games. It confirms every pending game of
    /// the sender, or starts a discard for them, and then redraws the message.
    /// </summary>
    public async Task ConfirmGamesAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {
        var message = callbackQuery.Message!;
        var ids = message.GetTelegramIds();
        var fromUsername = callbackQuery.From.Username;
        var fromId = callbackQuery.From.Id;
        var fromUser = callbackQuery.From;

        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);

        var confirmer = await fromUser.GetOrCreatePlayerAsync(_database, chatId: message.Chat.Id, cancellationToken: cancellationToken);

        // Narrows the games on this message to the sender's pending ones before any participant
        // check.
        var games = await GetUnconfirmedGamesAsync(ids, fromId, fromUsername!);
        // An empty result can mean the games are confirmed, discarded or not the sender's; in each
        // case the same alert is shown.
        if (!games.Any())
        {
            _logger.LogWarning($"Game with confirmation id {ids} not found for user {fromId} ({fromUsername}).");

            AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Confirmation_No_unconfirmed_games,
                true,
                cancellationToken: cancellationToken));

            return;
        }

        (games, var resultingGame) = await UpdateUserProfileAndRefreshGamesAsync(ids, games, fromUser);

        // The participant check is skipped when a binding just happened. Otherwise some game must
        // list the sender's Telegram id on one of its hands.
        if (resultingGame == null && !games.Any(game => game.PlayerHand1.TelegramUserId == fromId || game.PlayerHand2.TelegramUserId == fromId))
        {
            _logger.LogWarning($"Wrong user to confirm {ids}. Attempt from {fromId} ({fromUsername}).");

            AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Confirmation_Wrong_user_to_confirm,
                true,
                cancellationToken: cancellationToken));

            return;
        }

        switch (callbackQuery.Data)
        {
            case MATCH_CONFIRMED_ALL:
                {
                    // Checks one game for this sender, using the player cards' Telegram ids and
                    // the per-side confirmation flags.
                    Func<GameModel, bool> isConfirmedByUser = game =>
                    {
                        if (game.IsConfirmed1 && game.PlayerCard1.TelegramUserId == fromId) return true;
                        if (game.IsConfirmed2 && game.PlayerCard2.TelegramUserId == fromId) return true;
                        return false;
                    };
                    // If the sender already confirmed every listed game, an alert is shown and the
                    // method returns before the message is redrawn.
                    if (games.All(isConfirmedByUser))
                    {
                        _logger.LogWarning($"All games from batch {ids} were already confirmed by {fromId} ({fromUsername}).");

                        AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Confirmation_already_confirmed,
                            true,
                            cancellationToken: cancellationToken));

                        return;
                    }

                    // Collects both hands of every game and removes duplicates with
                    // HandModelIdComparer. This list later drives the custom-title updates.
                    var players = games.Select(g => g.PlayerHand1)
                        .Union(games.Select(g => g.PlayerHand2))
                        .Distinct(new HandModelIdComparer());
                    // Both sequences are deferred queries over the loaded games, so they run only
                    // in the loops after confirmation. They read the in-memory hand objects, while
                    // current point totals are fetched separately with GetHandAsync.
                    var unqualified = players.Where(p => !p.IsRated && p.QualificationPoints < AldenoConfiguration.EloQualificationPoints);

                    foreach (var game in games)
                    {
                        // A game this user has already confirmed is passed over, so that side is
                        // not confirmed again and the opponent is not told twice.
                        if (isConfirmedByUser(game))
                        {
                            continue;
                        }

                        // The rating call returns the stored game after this confirmation.
                        GameModel? confirmedGame;
                        try
                        {
                            confirmedGame = await _ratingCalculator.ConfirmGameAndUpdateRatingAsync(game.Id, confirmer.Id);
                        }
                        catch (GameExpiredException)
                        {
                            // An expired game ends the loop, so later games in the batch are not
                            // confirmed by this press.
                            ProcessExpiredGame(callbackQuery, game, cancellationToken);
                            break;
                        }

                        // A fully confirmed game sends both hands the same text, built in the
                        // chat-level culture rather than per hand.
                        if (confirmedGame.IsConfirmed())
                        {
                            _logger.LogInformation($"Game {confirmedGame.Id} from batch {ids} has been confirmed.");

                            var msg = _gameMessageGenerator.NewConfirmedGame(confirmedGame, CultureInfoHelper.GetCultureInfo(confirmedGame, chatLanguage));

                            SendConfirmationPMtoOpponent(confirmedGame, confirmer.Id, chatLanguage, cancellationToken);

                            AddDeferred(SafeRespondPersonalMessage(_botClient, confirmedGame.PlayerHand1, msg, cancellationToken));
                            AddDeferred(SafeRespondPersonalMessage(_botClient, confirmedGame.PlayerHand2, msg, cancellationToken));
                        }
                        else
                        {
                            _logger.LogInformation($"Game {confirmedGame.Id} ({ids}) has been confirmed by one of players {fromId} ({fromUsername}).");

                            SendConfirmationPMtoOpponent(confirmedGame, confirmer.Id, chatLanguage, cancellationToken);
                        }
                    }

                    // The callback is answered only after the loop has processed every game.
                    AddDeferred(_botClient.AnswerCallbackQuery(
                            callbackQuery.Id,
                            Translation().Confirmation_accepted,
                            cancellationToken: cancellationToken));

                    // Each hand that was unrated and below the threshold is reloaded.
                    // Congratulations are posted to this callback's chat and topic if its points
                    // now reach the threshold.
                    foreach (var p in unqualified)
                    {
                        var player = await _database.GetHandAsync(p.Id);

                        if (player.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
                        {
                            SendQualificationCongrats(ids.ChatId, ids.TopicId, player, chatLanguage, cancellationToken);
                        }
                    }

                    foreach (var p in players)
                    {
                        // Titles are updated in the chat of the pressed message for each distinct
                        // hand.
                        AddDeferred(_customTitle.UpdateCustomTitleAsync(message.Chat.Id, playerId: p.PlayerId, cancellationToken));
                    }

                    break;
                }
            case MATCH_DISCARDED_ALL:
                {
                    _logger.LogInformation($"Player {fromUser} is trying to discard game {ids}.");

                    // Only games not fully confirmed are offered for discarding. The return skips
                    // the message redraw at the end.
                    await _discardAction.AskDiscardAsync(
                        games.Where(g => g.IsConfirmed() == false),
                        callbackQuery,
                        confirmer,
                        chatLanguage: chatLanguage,
                        cancellationToken);
                    return;
                }
            default:
                // Unknown callback data is logged, and the method still redraws the batch message
                // below.
                _logger.LogWarning("Unexpected callback parameter: " + callbackQuery.Data);
                break;
        }

        // The batch is reloaded after the loop, so the message shows current confirmation states
        // for all games. The header is kept.
        games = await _gameRepository.GetAllGamesAsync(ids);
        // Rebuilds the text and keyboard for the whole batch from the reloaded games.
        var gameText = _gameMessageGenerator.Confirmation(games, chatLanguage, out var inlineKeyboard, noHeader: false);
        AddDeferred(_botClient.SafeEditMessageText(
            _logger,
            chatId: message.Chat.Id,
            messageId: message.Id,
            text: gameText, parseMode: ParseMode.Html,
            replyMarkup: inlineKeyboard,
            cancellationToken: cancellationToken));
    }

    /// <summary>
    /// Handles a game that expired during a batch confirmation. It shows an expiry alert and sends
    /// each hand a private notice in that hand's own culture.
    /// </summary>
    private void ProcessExpiredGame(CallbackQuery callbackQuery, GameModel game, CancellationToken cancellationToken)
    {
        AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Confirmation_expired,
                true,
                cancellationToken: cancellationToken));

        foreach (var hand in new[] { game.PlayerHand1, game.PlayerHand2 })
        {
            var msg = _gameMessageGenerator.ConfirmationExpired(game, hand.GetCultureInfo());

            AddDeferred(SafeRespondPersonalMessage(_botClient, hand, msg, cancellationToken));
        }
    }

    /// <summary>
    /// Keeps the games on the confirmation message that are neither fully confirmed nor discarded
    /// and that involve the sender. A game qualifies when a hand carries the sender's Telegram id,
    /// or when a hand has no id yet but a matching username. For example, a hand with a null id and
    /// the sender's username is included. The username check uses case-sensitive equality.
    /// </summary>
    private async Task<IEnumerable<GameModel>> GetUnconfirmedGamesAsync(TelegramIds confirmationIds, long fromId, string fromUsername)
    {
        return (await _gameRepository.GetAllGamesAsync(confirmationIds)).Where(game => game.IsConfirmed() == false && game.DiscardedById == null
            && ((game.PlayerHand1.TelegramUserId == fromId || game.PlayerHand2.TelegramUserId == fromId) // seems like TelegramUserId is known
            || (game.PlayerHand1.TelegramUserId == null && game.PlayerHand1.TelegramUsername == fromUsername) // we've known this player username, but not its TelegramUserId
            || (game.PlayerHand2.TelegramUserId == null && game.PlayerHand2.TelegramUsername == fromUsername)));// we've known this player username, but not its TelegramUserId
    }
}
