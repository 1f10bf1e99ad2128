/*
 * Builds and sends paged game-history messages for a player's hand in a Telegram bot, for chat
 * commands and for inline-button callbacks. Each entry point resolves a hand and a PageInfo, then
 * asks the game repository for that page of games: the latest games, or only the games against one
 * filtered player. It then builds a header from the hand and pageInfo, appends a games list, and
 * hands both to PushPagedMessage. PushPagedMessage adds page navigation and a keyboard whose
 * callback prefix ("getHistory_{handId}" or "getFilteredHistory_{handId}_{playerId}") matches what
 * TryParseHistoryCallback and TryParseFilteredHistoryCallback decode later, with an optional
 * trailing page number. The header must be built after the games are fetched, because it reads
 * pageInfo.TotalItems.
 */
using System.Data;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Parsers;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Types;

namespace ALDENO.Actions;

public class HistoryAction : ActionsBase
{
    private readonly ILogger<HistoryAction> _logger;

    private readonly ITelegramBotClient _client;
    private readonly IGameRepository _gameRepository;
    private readonly IPlayerEntityParser _playerEntityParser;
    private readonly IPlayerService _playerService;
    private readonly IChatService _chatService;

    public HistoryAction(ILogger<HistoryAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient client,
        IGameRepository gameRepository, IPlayerEntityParser playerEntityParser, IPlayerService playerService, IChatService chatService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _client = client;
        _gameRepository = gameRepository;
        _playerEntityParser = playerEntityParser;
        _playerService = playerService;
        _chatService = chatService;
    }

    /// <summary>
    /// Callback-data prefixes, compared ordinally against the first underscore-separated segment,
    /// so renaming them stops buttons already posted in chats from parsing.
    /// </summary>
    public const string GET_HISTORY = "getHistory";
    public const string GET_FILTERED_HISTORY = "getFilteredHistory";

    /// <summary>
    /// Shows the history
    /// for regular /my command replies
    /// </summary>
    public async Task MyInfoCommandAsync(
        Message message,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        // The chat language is read first, because it picks the culture used to format dates and
        // numbers in the games list.
        var chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

        // The command message is removed only when removal is allowed and the chat is not private,
        // and the removal task is handed to AddDeferred rather than awaited.
        if (IsRemoveCommandAllowed() && message.Chat.Type != ChatType.Private)
        {
            AddDeferred(_client.TryRemoveMessage(_logger, message, cancellationToken));
        }

        // Only the hand of DefaultRatingType is shown for this command.
        var hand = player.Hand(DefaultRatingType);

        // A default PageInfo is the same one the callback parsers create when no page number is
        // given.
        var pageInfo = new PageInfo();

        // The repository returns the games for this page and, separately, an import record that
        // GenerateGamesList places among the dated games.
        var (games, import) =
            await _gameRepository.GetLatestGamesAsync(hand.Id, pageInfo, cancellationToken: cancellationToken);

        var text = await GenerateHeaderAsync(player, hand, null, pageInfo);
        text += GenerateGamesListMessage(games, hand, 
            CultureInfoHelper.GetCultureInfo(player, chatLanguage), import);

        // The reply goes to the player's private chat, so TelegramUserId must have a value here,
        // or .Value throws.
        await PushPagedMessage(text, hand, null, pageInfo, 
            new TelegramIds(player.TelegramUserId!.Value), cancellationToken);
    }

    /// <summary>
    /// Shows any hand by id; whether the result edits an existing message or sends a new one
    /// depends on whether ids carries a MessageId.
    /// </summary>
    public async Task ShowHandHistoryAsync(
        PlayerModel player,
        int targetHandId,
        TelegramIds ids,
        Message message,
        CancellationToken cancellationToken)
    {
        HandModel hand;
        try
        {
            // A missing hand becomes an InvalidConstraintException whose text includes the source
            // message's ids, date and content, built by GenerateErrorDetails.
            hand = await _database.GetHandAsync(targetHandId, includeHands: true);
        }
        catch (HandNotFoundException)
        {
            _logger.LogError("Unable to locate hand id {TargetHandId}.", targetHandId);
            throw new InvalidConstraintException(GenerateErrorDetails($"Unable to locate hand id {targetHandId}.", message));
        }

        var pageInfo = new PageInfo();

        var (games, import) =
            await _gameRepository.GetLatestGamesAsync(hand.Id, pageInfo, cancellationToken: cancellationToken);

        var text = await GenerateHeaderAsync(player, hand, null, pageInfo);

        // A null culture makes GenerateGamesList fall back to CurrentCultureInfo and the default
        // translation.
        text += GenerateGamesListMessage(games, hand, null, import);

        await PushPagedMessage(text, hand, null, pageInfo, ids, cancellationToken);
    }

    /// <summary>
    /// Joins the error with the message's Telegram ids, date and text, one block per line group, so
    /// the exception carries enough to trace the request.
    /// </summary>
    private static string GenerateErrorDetails(string error, Message message)
    {
        var ids = message.GetTelegramIds().ToString();
        return $"{error}" +
               $"\n\nSource message ids: {ids}" +
               $"\nMessage date: {message.Date}" +
               $"\n\nMessage content:\n\n{message.Text}";
    }

    /// <summary>
    /// Shows only the games between the target hand and one player, as used by filtered navigation.
    /// </summary>
    public async Task ShowHandHistoryFilteredAsync(int targetHandId,
        int filteredPlayerId,
        TelegramIds ids,
        CancellationToken cancellationToken)
    {
        HandModel hand;
        try
        {
            hand = await _database.GetHandAsync(targetHandId, includeHands: true);
        }
        catch (HandNotFoundException)
        {
            _logger.LogError("Unable to locate hand id {TargetHandId}.", targetHandId);
            throw new InvalidConstraintException($"Unable to locate hand id {targetHandId}.");
        }

        var player = await _playerService.GetPlayerAsync(filteredPlayerId);

        if (player == null)
        {
            _logger.LogError("Unable to locate player id {FilteredPlayerId}.", filteredPlayerId);
        }

        var pageInfo = new PageInfo();
        // GetGamesForBothAsync returns no import record, so null is passed as the import below.
        var games = await _gameRepository.GetGamesForBothAsync(hand.Id, player!, pageInfo);

        // Because the filter argument is non-null, the header shows a "filtered by" note in place
        // of the joint-games note.
        var text = await GenerateHeaderAsync(player!, hand, player, pageInfo);
        text += GenerateGamesListMessage(games, hand, null, null);

        await PushPagedMessage(text, hand, player, pageInfo, ids, cancellationToken);
    }

    /// <summary>
    /// Shows another player's history to the asker, in the asker's private chat.
    /// </summary>
    public async Task WhoisCommandAsync(
        Message message,
        PlayerModel asker,
        CancellationToken cancellationToken)
    {
        var chatLanguage = await _chatService.GetChatLanguage(message.Chat.Id);

        // Unlike MyInfoCommandAsync, removal here is not limited to group chats.
        if (IsRemoveCommandAllowed())
        {
            AddDeferred(_client.TryRemoveMessage(
                _logger,
                message.GetTelegramIds(),
                cancellationToken));
        }

        // A null target sends the translated Whois_unknown text to the asker and stops.
        var whoisTarget = await GetWhoisTargetAsync(message, cancellationToken);
        if (whoisTarget == null)
        {
            var error = Translation(CultureInfoHelper.GetCultureInfo(asker, chatLanguage)).Whois_unknown;
            AddDeferred(SafeRespondPersonalMessage(_client, asker, error, cancellationToken));

            return;
        }

        var pageInfo = new PageInfo();

        // The target is reloaded with its hands included, so that Hand(DefaultRatingType) can find
        // the hand.
        whoisTarget = await _playerService.GetPlayerAsync(whoisTarget.Id, includeHands: true);

        var hand = whoisTarget.Hand(DefaultRatingType);

        var (games, import) =
            await _gameRepository.GetLatestGamesAsync(hand.Id, pageInfo, cancellationToken: cancellationToken);

        // The asker is passed as the viewer, so the joint-games note counts the games between the
        // asker and the target's hand.
        var text = await GenerateHeaderAsync(asker, hand, null, pageInfo);
        text += GenerateGamesListMessage(games, hand, 
            CultureInfoHelper.GetCultureInfo(asker, chatLanguage), import);

        await PushPagedMessage(text, hand, null, pageInfo, new TelegramIds(asker.TelegramUserId!.Value), cancellationToken);
    }

    /// <summary>
    /// Retrieves the history from the callback
    /// for the button usage
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public async Task NavigateThroughHistoryAsync(
        CallbackQuery callbackQuery,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        // Unparseable callback data throws ArgumentException, which carries the raw data.
        if (!TryParseHistoryCallback(callbackQuery.Data!, out var hand, out var pageInfo))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        // These ids come from the message holding the buttons; when they include a message id,
        // PushPagedMessage edits that message in place.
        var ids = callbackQuery.Message.GetTelegramIds();

        var (games, import) =
            await _gameRepository.GetLatestGamesAsync(hand.Id, pageInfo, cancellationToken: cancellationToken);

        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
        
        var text = await GenerateHeaderAsync(player, hand, null, pageInfo);
        text += GenerateGamesListMessage(games, hand,
            CultureInfoHelper.GetCultureInfo(hand, chatLanguage), import);

        await PushPagedMessage(text, hand, null, pageInfo, ids, cancellationToken);
    }

    /// <summary>
    /// Same flow as NavigateThroughHistoryAsync, but pages only through the games against the
    /// player encoded in the callback data.
    /// </summary>
    public async Task NavigateThroughFilteredHistoryAsync(CallbackQuery callbackQuery,
        PlayerModel player,
        CancellationToken cancellationToken)
    {
        if (!TryParseFilteredHistoryCallback(callbackQuery.Data!,
                out var hand,
                out var filteredPlayer,
                out var pageInfo,
                cancellationToken))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }

        var ids = callbackQuery.Message.GetTelegramIds();

        var games = await _gameRepository.GetGamesForBothAsync(hand.Id, filteredPlayer, pageInfo);

        var chatLanguage = await _chatService.GetChatLanguage(ids.ChatId);
        
        var text = await GenerateHeaderAsync(player, hand, filteredPlayer, pageInfo);

        text += GenerateGamesListMessage(games, hand, CultureInfoHelper.GetCultureInfo(hand, chatLanguage), null);

        await PushPagedMessage(text, hand, filteredPlayer, pageInfo, ids, cancellationToken);
    }

    /// <summary>
    /// Accepts "getHistory_{handId}" or "getHistory_{handId}_{page}". For example,
    /// "getHistory_17_3" splits into three parts and yields page 3 of hand 17, while
    /// "getHistory_17" has two parts, equal to the page position 2, and so yields a default
    /// PageInfo.
    /// </summary>
    internal bool TryParseHistoryCallback(string data, out HandModel? hand, out PageInfo? pageInfo)
    {
        hand = null;
        pageInfo = null;

        var parts = data.Split('_');
        if (parts.Length is < 2 or > 3 ||
            !GET_HISTORY.Equals(parts[0], StringComparison.Ordinal))
        {
            return false;
        }

        // The page is checked before the hand, so malformed page text fails without a database
        // lookup.
        if (!TryParsePageNumber(parts, 2, out pageInfo))
        {
            return false;
        }

        if (!TryParseHand(parts[1], ref hand))
        {
            // pageInfo is reset so that every out value is null when the method returns false.
            pageInfo = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false for non-numeric text without querying the database. Otherwise it blocks on
    /// GetHandAsync, assigns the hand through the ref parameter, and maps HandNotFoundException to
    /// false.
    /// </summary>
    private bool TryParseHand(string value, ref HandModel? hand)
    {
        try
        {
            return int.TryParse(value, out var handId) &&
                   (hand = _database.GetHandAsync(handId, true).GetAwaiter().GetResult()) is not null;
        }
        catch (HandNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// pagePosition is the index of the optional page segment, and a parts length equal to it means
    /// no page was given. Callers cap the parts length at pagePosition plus one, and int.TryParse
    /// accepts any integer text, including zero or negative values.
    /// </summary>
    private static bool TryParsePageNumber(string[] parts, int pagePosition, out PageInfo? pageInfo)
    {
        if (parts.Length == pagePosition)
        {
            pageInfo = new PageInfo();
        }
        else
        {
            if (int.TryParse(parts[pagePosition], out var pageNumber))
            {
                pageInfo = new PageInfo { CurrentPage = pageNumber };
            }
            else
            {
                pageInfo = null;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts "getFilteredHistory_{handId}_{playerId}" with an optional "_{page}". For example,
    /// "getFilteredHistory_17_5_2" gives hand 17, player 5 and page 2. The steps run in order:
    /// page, then hand, then player, and each failure clears pageInfo.
    /// </summary>
    internal bool TryParseFilteredHistoryCallback(string data,
        out HandModel? hand,
        out PlayerModel? filteredPlayer,
        out PageInfo? pageInfo,
        CancellationToken cancellationToken = default)
    {
        hand = null;
        filteredPlayer = null;
        pageInfo = null;

        var parts = data.Split('_');
        if (parts.Length is < 2 or > 4 || !GET_FILTERED_HISTORY.Equals(parts[0], StringComparison.Ordinal))
        {
            return false;
        }

        if (!TryParsePageNumber(parts, 3, out pageInfo))
        {
            return false;
        }

        if (!TryParseHand(parts[1], ref hand))
        {
            pageInfo = null;
            return false;
        }

        if (!TryParsePlayer(ref filteredPlayer, parts, cancellationToken))
        {
            pageInfo = null;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The player id is always taken from parts[2]. The lookup blocks on .Result, and a null player
    /// makes the method return false.
    /// </summary>
    private bool TryParsePlayer(ref PlayerModel? filteredPlayer, string[] parts, CancellationToken cancellationToken = default)
    {
        return int.TryParse(parts[2], out var filteredPlayerId) &&
               (filteredPlayer = _playerService.GetPlayerAsync(filteredPlayerId, cancellationToken: cancellationToken).Result) is
                   not null;
    }

    /// <summary>
    /// Navigation text uses the default translation. The keyboard prefix encodes the filtered
    /// player only when one is given, so later button presses return to the same filtered or
    /// unfiltered view.
    /// </summary>
    private async Task PushPagedMessage(string text,
        HandModel hand,
        PlayerModel? filteredPlayer,
        PageInfo pageInfo,
        TelegramIds ids,
        CancellationToken cancellationToken)
    {
        text = Pager.AppendNavigationInfo(Translation(null!), text, pageInfo);
        var keys = filteredPlayer is null ?
            Pager.CreatePagination(pageInfo, $"{GET_HISTORY}_{hand.Id}") :
            Pager.CreatePagination(pageInfo, $"{GET_FILTERED_HISTORY}_{hand.Id}_{filteredPlayer.Id}");

        if (ids.MessageId.HasValue)
        {
            // The text is sent with HTML parse mode, so the links and formatted pieces built above
            // must be valid HTML.
            await _client.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId.Value, text,
                parseMode: ParseMode.Html, replyMarkup: keys, linkPreviewOptions: true, cancellationToken: cancellationToken);
        }
        else
        {
            await SafeRespondPersonalMessage(_client, ids.ChatId, text, cancellationToken, replyMarkup: keys);
        }
    }

    /// <summary>
    /// Resolves the whois target in a fixed order: a player entity at entity index 1, then the
    /// "~id~" notation, then the author of the replied-to message, and last the chat's last-message
    /// player, which can be null.
    /// </summary>
    private async Task<PlayerModel?> GetWhoisTargetAsync(Message message, CancellationToken cancellationToken = default)
    {
        if (message.Entities!.Length > 1 && await _playerEntityParser.ParsePlayerAsync(message, 1) is {} whois)
        {
            return whois.ToHandModel().Player;
        }

        // /whois~34~ phrase notation
        var parts = message.Text!.Split('~');
        // For example, "/whois~34~" splits into "/whois", "34" and an empty part, giving three
        // parts and id 34. "/whois~34" gives only two parts and falls through to the next rule.
        if (parts.Length > 2 && int.TryParse(parts[1], out var whoisId))
        {
            return await _playerService.GetPlayerAsync(whoisId, false, false, false, cancellationToken);
        }

        // Reply-to usage
        if (message.GetReplyToMessage() is { } reply)
        {
            // The replied-to author is fetched, or created if not yet known, as a player for this
            // chat.
            return await reply.From!.GetOrCreatePlayerAsync(_database, message.Chat.Id, cancellationToken);
        }

        return (await _chatService.GetChatInfoAsync(message.Chat.Id))?.LastMessagePlayer;
    }

    /// <summary>
    /// Adds the weak-hand note at the end when the list contains a weak hand, using the same
    /// translation as the list.
    /// </summary>
    internal string GenerateGamesListMessage(List<GameModel>? games, HandModel? hand, CultureInfo? cultureInfo, ImportModel? import)
    {
        var text = GenerateGamesList(games, hand, cultureInfo, import);

        if (games!.ContainsWeakHand())
        {
            var translation = Translation(cultureInfo);
            text += translation.NewLine + translation.Weak_hand_Note;
        }

        return text;
    }

    /// <summary>
    /// Temporarily sets the thread culture, so that the "{gameDate:d}" headings and string.Format
    /// numbers follow the chosen culture; the original culture is restored before returning.
    /// gameDate starts at DateTime.MaxValue, so the first dated game always prints a heading.
    /// </summary>
    private string GenerateGamesList(List<GameModel>? games, HandModel? hand, CultureInfo? cultureInfo, ImportModel? import)
    {
        var originalCulture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = cultureInfo ?? CurrentCultureInfo;
        var translation = Translation(cultureInfo);

        var list = string.Empty;
        var gameDate = DateTime.MaxValue.Date;

        foreach (var game in games!)
        {
            // Places the import record before the first game confirmed on or before the import
            // date. For example, with an import on Mar 5 and games on Mar 10 and Mar 3, the import
            // text comes after the Mar 10 game. gameDate is then reset, so the Mar 3 heading
            // prints again below the import. The import is set to null so it is used only once.
            if (import is not null && gameDate > import.Date && import.Date >= game.ConfirmDate)
            {
                gameDate = DateTime.MaxValue.Date;
                list += GetImportText(import, translation);
                import = null;
            }

            string you, opponent, playerOneRating, playerTwoRating, gameResult;
            decimal scoreFirst, scoreSecond;

            // The viewed hand's side always comes first, so scores, ratings and the icon are
            // swapped when it was player 2.
            if (game.PlayerHand1Id == hand!.Id)
            {
                you = translation.MyInfo_you;
                opponent = game.PlayerHand2.ToHistoryLink(BotName);

                scoreFirst = game.Score1;
                scoreSecond = game.Score2;
                // The displayed rating is the start rating plus the delta, that is, the rating
                // after the game.
                playerOneRating = Helper.FormatPlayerRating(game.StartRatingPlayer1 + game.RatingDelta1, game.RatingDelta1, game.PlayerHand1.IsExternal, false);
                playerTwoRating = Helper.FormatPlayerRating(game.StartRatingPlayer2 + game.RatingDelta2, game.RatingDelta2, game.PlayerHand2.IsExternal, false);
                gameResult = CreateGameIcon(game.Score1, game.Score2, game.RatingDelta1);
            }
            else
            {
                you = translation.MyInfo_you;
                opponent = game.PlayerHand1.ToHistoryLink(BotName);

                scoreFirst = game.Score2;
                scoreSecond = game.Score1;
                playerOneRating = Helper.FormatPlayerRating(game.StartRatingPlayer2 + game.RatingDelta2, game.RatingDelta2, game.PlayerHand2.IsExternal, false);
                playerTwoRating = Helper.FormatPlayerRating(game.StartRatingPlayer1 + game.RatingDelta1, game.RatingDelta1, game.PlayerHand1.IsExternal, false);
                gameResult = CreateGameIcon(game.Score2, game.Score1, game.RatingDelta2);
            }

            // A heading is added only when the confirm day changes. Games without a ConfirmDate
            // get no heading and leave gameDate unchanged.
            if (game.ConfirmDate.HasValue && game.ConfirmDate.Value.Date != gameDate.Date)
            {
                gameDate = game.ConfirmDate!.Value;
                list += $"\n{gameDate:d}:\n";
            }

            // Qualifying and regular games use different templates, but both receive the same
            // seven arguments in the same order.
            list += (game.IsQualifying
                ? string.Format(translation.MyInfo_qualifying_game, you, opponent, scoreFirst, scoreSecond,
                    playerOneRating, playerTwoRating, gameResult)
                : string.Format(translation.MyInfo_game, you, opponent, scoreFirst, scoreSecond,
                    playerOneRating, playerTwoRating, gameResult));
        }

        // An import not placed among the games, for example one older than every dated game, is
        // appended at the end.
        if (import is not null)
        {
            list += GetImportText(import, translation);
        }


        Thread.CurrentThread.CurrentCulture = originalCulture;
        return list;
    }

    /// <summary>
    /// Returns a date heading followed by the import record, which shows the external rating, its
    /// rating system and the resulting new rating.
    /// </summary>
    private string GetImportText(ImportModel import, Translations.Translation translation)
    {
        var gameDate = $"\n{import.Date.Date:d}:\n";
        var importText = translation.MyInfo_import_record;
        return gameDate + string.Format(importText, import.ExternalRating, import.RatingSystem, import.NewRating, RatingName);
    }

    /// <summary>
    /// Builds the header in the default translation from several parts: a link to the player's
    /// other hand, the weak-hand note, the qualification or rank note, and either the joint-games
    /// note or the "filtered by" note.
    /// </summary>
    internal async Task<string> GenerateHeaderAsync(PlayerModel player,
        HandModel targetHand,
        PlayerModel? filteredPlayer,
        PageInfo pageInfo)
    {
        var translation = Translation(null!);
        var otherHandRating = GenerateOtherRatingsLinks(targetHand.Player, targetHand.HandType);

        var additionalNotes = GenerateRatingTypeDescription(targetHand.HandType);
        additionalNotes += GenerateQualificationNoteOrRankDescription(targetHand, translation, pageInfo);

        if (filteredPlayer == null)
        {
            additionalNotes += await GenerateJointNoteAsync(player, targetHand, translation, pageInfo);
        }
        else
        {
            additionalNotes += string.Format(translation.MyInfo_header_Filtered_by, filteredPlayer.ToUserLink());
        }

        return GenerateHeader(targetHand, otherHandRating, additionalNotes, filteredPlayer is not null, translation, pageInfo);
    }

    /// <summary>
    /// The game count shown is pageInfo.TotalItems. In an unfiltered view, any excess in hand.Games
    /// is shown as imported games. For example, Games 120 and TotalItems 100 give "100" followed by
    /// the imported text for 20.
    /// </summary>
    private string GenerateHeader(HandModel hand,
        string otherHandRating,
        string additionalNote,
        bool isFiltered,
        Translations.Translation translation,
        PageInfo pageInfo)
    {
        var link = hand.ToUserLink()!;
        if (!string.IsNullOrEmpty(hand.TelegramUsername))
            link += string.Format(translation.Top_alternative_username, hand.TelegramUsername);

        string text;
        if (hand.Games > 0)
        {
            var totalGames = pageInfo.TotalItems.ToString();
            if (hand.Games > pageInfo.TotalItems && !isFiltered)
            {
                totalGames += string.Format(translation.MyInfo_header_imported_games, (hand.Games - pageInfo.TotalItems));
            }

            text = string.Format(translation.MyInfo_header,
                link,
                hand.Rating,
                totalGames,
                translation.Top_games,
                otherHandRating,
                additionalNote,
                RatingName);
        }
        else
        {
            text = string.Format(translation.MyInfo_header_no_games,
                link,
                hand.Rating,
                otherHandRating,
                additionalNote,
                RatingName);
        }

        return text;
    }

    /// <summary>
    /// Shown only on page 1, and only when the viewer is not SimilarTo the hand's owner. A positive
    /// count produces a link carrying the hand and player ids, with declined word forms for the
    /// count.
    /// </summary>
    private async Task<string> GenerateJointNoteAsync(PlayerModel player,
        HandModel targetHand,
        Translations.Translation translation,
        PageInfo pageInfo)
    {
        var result = string.Empty;
        if (pageInfo.CurrentPage == 1 && !player.SimilarTo(targetHand.Player))
        {
            var count = await _gameRepository.GetGamesCountForBothAsync(targetHand.Id, player);
            if (count > 0)
            {
                result += string.Format(translation.MyInfo_Joint_games,
                    BotName, targetHand.Id, player.Id,
                    count,
                    Helper.NumDeclension(count,
                        translation.joint_nominative,
                        translation.joint_plural,
                        translation.joint_genitive),
                    Helper.NumDeclension(count,
                        translation.game_nominative,
                        translation.game_plural,
                        translation.game_genitive));
            }
            else
            {
                result += translation.MyInfo_No_Joint_games;
            }
        }

        return result;
    }
    
    /// <summary>
    /// An unqualified hand shows its qualification points against the configured requirement,
    /// labelled inactive if it is rated and unrated otherwise. A qualified hand shows its rank
    /// description, but only on page 1.
    /// </summary>
    private string GenerateQualificationNoteOrRankDescription(HandModel hand, Translations.Translation translation, PageInfo pageInfo)
    {
        var text = string.Empty;
        if (hand.IsNotQualified())
        {
            var state = hand.IsRated ? translation.MyInfo_inactive : translation.MyInfo_unrated;
            text += string.Format(translation.MyInfo_qualification_points, state, BotName, hand.QualificationPoints,
                AldenoConfiguration.EloQualificationPoints);
        }
        else if (pageInfo.CurrentPage == 1)
        {
            var description = RankMapper.GetRatingDescription(hand.Rating, translation, _botSettings.RankRatingMap, _botSettings.GetRankDescription);
            text += string.Format(translation.Rank_template, BotName, description);
        }

        return text;
    }

    /// <summary>
    /// Links to the player's opposite hand (Main to Weak; any other type maps to Main), but only if
    /// that hand has games; otherwise it returns an empty string.
    /// </summary>
    internal string GenerateOtherRatingsLinks(PlayerModel player, HandType currentRatingType)
    {
        var otherHandType = currentRatingType == HandType.Main ? HandType.Weak : HandType.Main;
        var otherHand = player.Hands.FirstOrDefault(h => h.HandType == otherHandType && h.Games > 0);

        var additionalNote = "";
        if (otherHand != null)
        {
            var translation = Translation(null);
            var text = otherHand!.ToHistoryLink(BotName, otherHandType == HandType.Main ? translation.Label_main_hand : translation.Label_weak_hand, false);
            additionalNote = string.Format(translation.MyInfo_another_rating_link, text, otherHand.Rating, RatingName);
        }

        return additionalNote;
    }

    internal string GenerateRatingTypeDescription(HandType currentRatingType)
    {
        return currentRatingType == HandType.Weak ? Translation(null).Weak_hand_Note : string.Empty;
    }

    /// <summary>
    /// Combines a result icon from comparing the two scores with a rating-change icon from the sign
    /// of the delta. For example, scores 2 and 1 with a delta of -3 give the win icon followed by
    /// the down icon.
    /// </summary>
    private string CreateGameIcon(decimal score1, decimal score2, int ratingDelta1)
    {
        string gameResult;

        if (score1 > score2) gameResult = Translation(null).IconGameWin;
        else if (score1 < score2) gameResult = Translation(null).IconGameLose;
        else gameResult = Translation(null).IconGameEqual;

        if (ratingDelta1 > 0) gameResult += Translation(null).IconRatingUp;
        else if (ratingDelta1 < 0) gameResult += Translation(null).IconRatingDown;
        else gameResult += Translation(null).IconRatingZero;

        return gameResult;
    }
}
