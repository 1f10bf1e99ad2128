/*
 * Builds the bot's rating leaderboards, either as a plain reply in a group chat or as an
 * inline-keyboard flow in a private chat. In the private flow /top leads to a paged chat list
 * (AskChatAsync), a chat button leads to the interval picker (AskIntervalAsync), and an interval
 * button leads to the board itself (NavigateThroughTopAsync), which is re-rendered in place as the
 * user pages. Every step is driven by callback strings built by the link helpers at the bottom and
 * parsed back with the NAVIGATE, NAVIGATE_CHATS and SELECT_CHAT prefixes, so builders and parsers
 * must stay in step. A separate location dialog (AskPlayerLocationAsync, then
 * UpdatePlayerLocationAsync) stores the player's position and returns to the chat list.
 * Full-rating and interval boards share the same line layout, highlighting and footer logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Pagination;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Actions;

/// <summary>
/// Handles /top requests and their callbacks; deferred work such as message removal is queued
/// through the base class's AddDeferred rather than awaited inline.
/// </summary>
public class TopAction : ActionsBase
{
    private readonly ILogger<TopAction>  _logger;
    private readonly ITelegramBotClient _botClient;
    private readonly IChatService _chatService;
    private readonly IPlayerService _playerService;
    private readonly IGeocoding _geocoding;
    /// <summary>
    /// Holds the pending location dialog between the prompt and the player's reply.
    /// </summary>
    private readonly Dialog _dialog;
    private readonly GameMessageGenerator _messageGenerator;

    public TopAction(ILogger<TopAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient, IChatService chatService,
        IPlayerService playerService, IGeocoding geocoding, Dialog dialog, GameMessageGenerator messageGenerator)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _chatService = chatService;
        _playerService = playerService;
        _geocoding = geocoding;
        _dialog = dialog;
        _messageGenerator = messageGenerator;
    }

    /// <summary>
    /// Prefix of chat-list buttons; the link carries the chat id (-1 for the all-chats button) and
    /// the list page to return to.
    /// </summary>
    public const string SELECT_CHAT = "selectChatTopInterval";
    /// <summary>
    /// Prefix of chat-list paging links; ParseChatsPageInfo reads a single page number after it.
    /// </summary>
    public const string NAVIGATE_CHATS = "GetPagedChats";
    /// <summary>
    /// Prefix of board links carrying chat id and interval, optionally followed by a page number.
    /// </summary>
    public const string NAVIGATE = "getPagedTop";

    /// <summary>
    /// Incomplete commands are logged and dropped. In a private chat the user gets the chat picker
    /// instead of a board; in a group the board for that chat is sent at once, with the page size
    /// taken from the command's limit.
    /// </summary>
    public async Task TopListAsync(Message message, PlayerModel player, TopCommandData command, CancellationToken cancellationToken)
    {
        if (!command.IsFull())
        {
            _logger.LogWarning($"Wrong /top command.");
            return;
        }

        var isPersonal = message.Chat.Type == Telegram.Bot.Types.Enums.ChatType.Private;
        if (isPersonal)
        {
            await AskChatAsync(player, cancellationToken: cancellationToken);
            return;
        }

        var pageInfo = new PageInfo {PageSize = command.Limit};

        // isPersonal is always false here because the private case returned above, so the group
        // rendering is used and no pager or navigation line is added.
        var (responseMessage, newPageInfo) = command.Type == TopInterval.Full
            ? await GenerateFullTopAsync(message, command, isPersonal, player, pageInfo, cancellationToken: cancellationToken)
            : await GenerateActiveTopAsync(message, command, isPersonal, player, pageInfo, cancellationToken: cancellationToken);
        await _botClient.RespondInChatDivided(message.Chat.Id, message!.GetTopicId(), responseMessage, cancellationToken: cancellationToken);

    }

    /// <summary>
    /// Sends a new chat-list message to the player's private chat starting at the first page,
    /// optionally queuing removal of an earlier message first.
    /// </summary>
    public async Task AskChatAsync(PlayerModel player, TelegramIds? messageToRemove = null, CancellationToken cancellationToken = default)
    {
        if (messageToRemove.HasValue)
        {
            AddDeferred(_botClient.TryRemoveMessage(_logger, messageToRemove.Value, cancellationToken));
        }
        var pageInfo = new PageInfo {PageSize = _botSettings.Configuration.TopLimitChats};
        var (resultText, resultMarkup) = await GetAskChatMessageTextAsync(player, pageInfo);

        // TelegramUserId is used as the chat id, so this always goes to the player's private chat
        // even when the command came from elsewhere.
        await _botClient.SendMessage(player.TelegramUserId!,
            resultText,
            Telegram.Bot.Types.Enums.ParseMode.Html,
            replyMarkup: resultMarkup,
            linkPreviewOptions: true, cancellationToken: cancellationToken
        );
    }

    /// <summary>
    /// Paging variant: reads the page from a NAVIGATE_CHATS callback and edits the existing message
    /// instead of sending a new one; malformed data throws ArgumentException.
    /// </summary>
    public async Task AskChatAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        var pageInfo = ParseChatsPageInfo(callbackQuery);
        var (resultText, resultMarkup) = await GetAskChatMessageTextAsync(player, pageInfo);
        var ids = callbackQuery.Message!.GetTelegramIds();
        await _botClient.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, resultText,
            Telegram.Bot.Types.Enums.ParseMode.Html,
            replyMarkup: resultMarkup, linkPreviewOptions: false, cancellationToken: cancellationToken);
    }

    private PageInfo ParseChatsPageInfo(CallbackQuery callbackQuery)
    {
        if (Helper.TryParseCallbackLink(callbackQuery.Data!, NAVIGATE_CHATS, out int page))
        {
            return new PageInfo {PageSize = _botSettings.Configuration.TopLimitChats, CurrentPage = page};
        }

        throw new ArgumentException($"Unable to parse callback data: {callbackQuery.Data}", nameof(callbackQuery));
    }

    /// <summary>
    /// Removes the triggering message, sends a one-time keyboard with a location-request button,
    /// and registers a /location dialog whose DialogRespondId is the prompt's id so the reply
    /// handler can delete the prompt later.
    /// </summary>
    public async Task AskPlayerLocationAsync(Message message, PlayerModel player, CancellationToken cancellationToken)
    {
        var translation = Translation();

        AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        var keyboardButtons = new ReplyKeyboardMarkup(true)
                              {
                                  OneTimeKeyboard = true
                              }
                             .AddButton(KeyboardButton.WithRequestLocation(translation.Top_Button_Location_set));

        var resultMessage = await _botClient.SendMessage(player.TelegramUserId!,
            translation.Top_Location_Set_message + translation.Dialog_cancel_advice,
            Telegram.Bot.Types.Enums.ParseMode.Html,
            replyMarkup: keyboardButtons, cancellationToken: cancellationToken);

        var model = new LocationCommandData
                    {
                        PlayerId = player.Id, InitiatorId = player.TelegramUserId!.Value, Command = "/location",
                        DialogRespondId = resultMessage.Id
                    };
        await _dialog.UpdateAsync(resultMessage.GetTelegramIds(), resultMessage.Id, model, player.Id);
    }

    /// <summary>
    /// Deletes the location prompt, then stores the shared point. A reply without a usable location
    /// produces a null point and a fresh prompt, which registers a new dialog under the new prompt.
    /// </summary>
    public async Task UpdatePlayerLocationAsync(Message message, PlayerModel player, LocationCommandData model, CancellationToken cancellationToken)
    {
        AddDeferred(_botClient.TryRemoveMessage(_logger, new TelegramIds(player.TelegramUserId!.Value, model.DialogRespondId), cancellationToken));

        var point = Services.Geocoding.CreatePoint(message.Location?.Longitude, message.Location?.Latitude);
        if (point == null)
        {
            await AskPlayerLocationAsync(message, player, cancellationToken);
            return;
        }

        var translation = Translation();

        // The player is replaced by the updated model so the chat list shown below already sees
        // the new Location.
        player = await _playerService.UpdatePlayerLocationAsync(player.Id, point, cancellationToken);
        // ReplyKeyboardRemove hides the location keyboard that the prompt installed.
        var response = await _botClient.SendMessage(message.Chat.Id,
            translation.Top_Location_was_set,
            Telegram.Bot.Types.Enums.ParseMode.None,
            replyMarkup: new ReplyKeyboardRemove(), cancellationToken: cancellationToken);

        // The dialog is keyed by the location prompt, as AskPlayerLocationAsync registered it.
        await _dialog.CompleteAsync(new TelegramIds(player.TelegramUserId!.Value, model.DialogRespondId), response.Id, model, player.Id);

        // Returns to the chat picker, whose header now shows the new address.
        await AskChatAsync(player, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Builds the chat-picker text and keyboard. The header shows the player's stored location, or
    /// else the last game location, reverse-geocoded in the player's language (falling back to the
    /// configured one); without either a no-location hint is shown.
    /// </summary>
    private async Task<(string resultText, InlineKeyboardMarkup? resultMarkup)> GetAskChatMessageTextAsync(PlayerModel player, PageInfo pageInfo)
    {
        var translation = Translation();
        var resultText = translation.Top_Ask_chat;
        var geometry = player.Location ?? player.LastGameLocation;
        if (geometry != null)
        {
            var shortAddress = await _geocoding.GetShortAddressAsync(geometry.Coordinate,
                                                                     player.LanguageCode ?? AldenoConfiguration.LanguageCode);
            resultText += string.Format(translation.Top_Ask_chat_Show_location, shortAddress);
        }
        else
        {
            resultText += translation.Top_Ask_chat_No_location;
        }

        var (chats, newPageInfo) = await _database.GetTopChatsAsync(player, pageInfo);
        // The PageInfo from the database replaces the requested one, so the buttons, pager and
        // navigation footer all use what the query reported.
        pageInfo = newPageInfo;
        
        // Each chat button carries the current page, so the interval picker's back button reopens
        // this same page.
        var buttons = GenerateChatList(chats, pageInfo.CurrentPage, translation);
        var extraButtons = Pager.CreatePagination(pageInfo, NAVIGATE_CHATS);
        if (extraButtons != null)
        {
            // Pager rows go below the chat rows; when CreatePagination returns null no navigation
            // row is added.
            buttons.InlineKeyboard = buttons.InlineKeyboard.Concat(extraButtons.InlineKeyboard);
        }
        
        resultText = Pager.AppendNavigationInfo(translation, resultText + "\n", pageInfo);

        return (resultText, buttons);
    }

    /// <summary>
    /// Handles a chat button: parses chat id and page, refreshes the chat's title if stale, and
    /// edits the message into the interval picker whose back button returns to that page.
    /// </summary>
    public async Task AskIntervalAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken)
    {
        var translation = Translation();
        ParseChatIdPage(callbackQuery, SELECT_CHAT, out var chatId, out var page);
        
        var resultText = await GetAskIntervalTextFromRefreshedChatInfoAsync(translation, chatId, cancellationToken);

        var resultMarkup = GenerateIntervalButtons(chatId, page, translation);
        var ids = callbackQuery.Message!.GetTelegramIds();
        await _botClient.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, resultText,
            Telegram.Bot.Types.Enums.ParseMode.Html,
            replyMarkup: resultMarkup, linkPreviewOptions: false, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// For the all-chats placeholder -1 the generic prompt is returned without touching the
    /// database. Otherwise a stored chat older than ChatUpdateInterval is refreshed from Telegram;
    /// e.g. with a one-day interval, a record updated two days ago is refetched and its title and
    /// URL saved.
    /// </summary>
    private async Task<string> GetAskIntervalTextFromRefreshedChatInfoAsync(Translation translation, int chatId, CancellationToken cancellationToken)
    {
        if (chatId == -1)
        {
            return translation.Top_Ask_interval;
        }

        var chatInfo = await _chatService.GetChatInfoAsync(null, chatId);
        
        if (chatInfo.UpdateDate < DateTime.Now.Subtract(_botSettings.Configuration.ChatUpdateInterval))
        {
            _logger.LogTrace($"Refreshing chat information for {chatInfo}");
            try
            {
                var chat = await _botClient.GetChat(chatInfo.TelegramChatId, cancellationToken);
                chatInfo = await _chatService.UpdateChatAsync(chatId, chat.Title, chat.GetChatUrl());
            }
            catch (Exception e)
            {
                _logger.LogError($"Unable to resolve chat {chatInfo}: {e.Message}");
                // The model returned by this call is not assigned, so this reply still uses the
                // previously loaded name and link.
                await _chatService.UpdateChatAsync(chatId, null, null);
            }
        }

        return string.Format(translation.Top_Ask_interval_in_chat, Helper.CreateChatLink(chatInfo.ChatLink, chatInfo.Name));
    }

    /// <summary>
    /// Renders a board page for a NAVIGATE callback, always in personal mode (profile icons,
    /// highlighting, own-position summary), then appends the pager and page info and edits the
    /// message in place.
    /// </summary>
    public async Task NavigateThroughTopAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken)
    {
        if (!TryParseCommandCallback(callbackQuery.Data!, out var command, out var pageInfo))
        {
            throw new ArgumentException($"Unable to parse callback data: {callbackQuery.Data!}", nameof(callbackQuery));
        }

        var ids = callbackQuery.Message!.GetTelegramIds();
        var (resultText, newPageInfo) = command.Type == TopInterval.Full
            ? await GenerateFullTopAsync(callbackQuery.Message!, command, true, player, pageInfo, cancellationToken: cancellationToken)
            : await GenerateActiveTopAsync(callbackQuery.Message!, command!, true, player, pageInfo, cancellationToken: cancellationToken);
        pageInfo = newPageInfo;
        
        // Pager links are built on the same chat and interval link, so every page button comes
        // back here with only the page changed.
        var resultMarkup = Pager.CreatePagination(pageInfo, GetChatIntervalLink(command.TargetChatId, command.Type));
        
        var translation = Translation();
        resultText = Pager.AppendNavigationInfo(translation, resultText, pageInfo);
        
        await _botClient.SafeEditMessageText(_logger, ids.ChatId, ids.MessageId!.Value, resultText,
            parseMode: Telegram.Bot.Types.Enums.ParseMode.Html,
            replyMarkup: resultMarkup, linkPreviewOptions: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// First tries the form with a trailing page number after chat id and interval; failing that,
    /// accepts the bare link from GetChatIntervalLink, e.g. "getPagedTop_12_Weekly", as page 1.
    /// Command limit and page size both come from TopLimitInChat.
    /// </summary>
    private bool TryParseCommandCallback(string data, out TopCommandData? command, out PageInfo? pageInfo)
    {
        pageInfo = null;
        command = null;
        if (!Helper.TryParseCallbackLink<TopInterval, int>(data, NAVIGATE, out var chatId, out var interval, out var page))
        {
            if (Helper.TryParseCallbackLink<TopInterval>(data, NAVIGATE, out chatId, out interval))
            {
                page = 1;
            }
            else
            {
                return false;
            }
        }

        command = new TopCommandData(_botSettings.Configuration) { Command = "/top", TargetChatId = chatId, Type = interval, Limit = _botSettings.Configuration.TopLimitInChat };
        pageInfo = new PageInfo
                   {
                       CurrentPage = page,
                       PageSize = _botSettings.Configuration.TopLimitInChat
                   };
        return true;
    }

    /// <summary>
    /// Reads a chat id and page after the given prefix; used for SELECT_CHAT links and throws
    /// ArgumentException on anything else.
    /// </summary>
    private static void ParseChatIdPage(CallbackQuery callbackQuery, string prefix, out int chatId, out int page)
    {
        if (!Helper.TryParseCallbackLink<int>(callbackQuery.Data!, prefix, out chatId, out page))
        {
            throw new ArgumentException($"Unable to parse callback data: {callbackQuery.Data!}", nameof(callbackQuery));
        }
    }

    /// <summary>
    /// Builds the chat picker: an all-chats row first, then one row per chat in the order the query
    /// returned them.
    /// </summary>
    internal static InlineKeyboardMarkup GenerateChatList(IEnumerable<TopChats> chats, int currentPage, Translation translation)
    {
        // Label format is the chat name, then in parentheses an optional distance, optional player
        // games and the total games. Distance is divided by 1000 and labelled km: below 100 000
        // the "0.#" format allows one decimal, from 100 000 up none, so 250000 shows "250 km".
        static string GenerateChatButtonText(Translation t, TopChats chat)
        {
            var distanceStr = string.Empty;
            if (chat.Distance is not null)
            {
                distanceStr = chat.Distance < 100_000 ? $"{chat.Distance / 1000:0.#} {t.km}, " : $"{chat.Distance / 1000:0} {t.km}, ";
            }

            var gamesStr = $"{chat.TotalGames} {Helper.NumDeclension(chat.TotalGames, t.game_nominative, t.game_plural, t.game_genitive)}";
            if (chat.TotalPlayerGames > 0)
            {
                // When the player has played here the count becomes player/total, e.g. "3/15"
                // followed by the declined word for 15.
                gamesStr = $"{chat.TotalPlayerGames}/{gamesStr}";
            }

            var extraStr = "(" + distanceStr + gamesStr + ")";
            // The name is trimmed against the length of the bracketed part so the whole label
            // stays near 40 characters.
            var trimmedName = TrimName(chat.ChatName, extraStr.Length);
            return trimmedName + " " + extraStr;
        }

        // GetChatLink with no chat id yields "selectChatTopInterval_-1_{page}", the all-chats
        // choice.
        var result = new List<InlineKeyboardButton[]>
                     {
                         new[] {new InlineKeyboardButton(translation.Top_Button_All_chats) {CallbackData = GetChatLink(pageBack: currentPage)}}
                     };
        foreach (var chat in chats)
        {
            result.Add(new[]
                       {
                           new InlineKeyboardButton(GenerateChatButtonText(translation, chat))
                           {
                               // e.g. chat 5 on page 2 yields "selectChatTopInterval_5_2".
                               CallbackData = GetChatLink(chat.ChatId, currentPage)
                           }
                       });
        }

        return new InlineKeyboardMarkup(result);
    }

    /// <summary>
    /// Interval picker layout: full rating alone, yearly with monthly, weekly with daily, then a
    /// back button to chat-list page pageBack; every interval button keeps the chosen chat id.
    /// </summary>
    private static InlineKeyboardMarkup GenerateIntervalButtons(int? chatId, int pageBack, Translation translation)
    {
        return new InlineKeyboardMarkup(new[]
                                        {
                                            new[]
                                            {
                                                new InlineKeyboardButton(translation.Top_Button_All_rated) {CallbackData = GetChatIntervalLink(chatId, TopInterval.Full)}
                                            },
                                            new[]
                                            {
                                                new InlineKeyboardButton(string.Format(translation.Top_Button_Active_template, translation.Top_yearly))
                                                {
                                                    CallbackData = GetChatIntervalLink(chatId, TopInterval.Yearly)
                                                },
                                                new InlineKeyboardButton(string.Format(translation.Top_Button_Active_template, translation.Top_monthly))
                                                {
                                                    CallbackData = GetChatIntervalLink(chatId, TopInterval.Monthly)
                                                }
                                            },
                                            new[]
                                            {
                                                new InlineKeyboardButton(string.Format(translation.Top_Button_Active_template, translation.Top_weekly))
                                                {
                                                    CallbackData = GetChatIntervalLink(chatId, TopInterval.Weekly)
                                                },
                                                new InlineKeyboardButton(string.Format(translation.Top_Button_Active_template, translation.Top_day))
                                                {
                                                    CallbackData = GetChatIntervalLink(chatId, TopInterval.Daily)
                                                }
                                            },
                                            new[]
                                            {
                                                new InlineKeyboardButton(translation.Settings_Action_Back_to_chat_list) {CallbackData = GetChatsPageLink(pageBack)}
                                            }
                                        }
        );
    }

    /// <summary>
    /// e.g. page 3 gives "GetPagedChats_3".
    /// </summary>
    private static string GetChatsPageLink(int page) => $"{NAVIGATE_CHATS}_{page}";

    /// <summary>
    /// A null chat id is written as -1, e.g. (null, Full) gives "getPagedTop_-1_Full".
    /// </summary>
    private static string GetChatIntervalLink(int? chatId, TopInterval interval) => $"{NAVIGATE}_{chatId ?? -1}_{interval}";

    private static string GetChatLink(int? chatId = null, int pageBack = 1) => $"{SELECT_CHAT}_{chatId ?? -1}_{pageBack}";

    /// <summary>
    /// Personal mode resolves the internal chat id to a Telegram chat id (null when no chat is
    /// found); group mode uses the current chat's Telegram id. Returns the rendered text with the
    /// PageInfo from the query.
    /// </summary>
    private async Task<(string resultText, PageInfo newPageInfo)> GenerateFullTopAsync(Message message, TopCommandData command, bool isPersonalMode,
                                                                                       PlayerModel player, PageInfo pageInfo, CancellationToken cancellationToken = default)
    {
        ChatModel? chat = null;
        TopFull topFull;
        if (isPersonalMode)
        {
            chat = await _chatService.GetChatInfoAsync(null, command.TargetChatId);
            topFull = await _database.GetTopAsync(chat?.TelegramChatId, pageInfo: pageInfo, targetPlayer: player, cancellationToken: cancellationToken);
        }
        else
        {
            // In a group the board has no player highlighting: only personal mode shows it.
            topFull = await _database.GetTopAsync(message.Chat.Id, pageInfo: pageInfo, targetPlayer: player, cancellationToken: cancellationToken);
        }

        // In group mode chat stays null, so GenerateFullTop takes the Top_personal_title format
        // for the heading.
        return (GenerateFullTop(topFull, chat, isPersonalMode), topFull.PageInfo);
    }

    /// <summary>
    /// Renders a full-rating page. An empty page returns only the no-entries text with its
    /// explanation, dropping the title. Each entry shows position, rating, history link and game
    /// count, unqualified hands using the qualifying line format.
    /// </summary>
    private string GenerateFullTop(TopFull topFull, ChatModel? chat, bool isPersonalMode)
    {
        var translation = Translation();

        var result = chat == null
                         ? string.Format(translation.Top_personal_title, topFull.PageInfo.PageSize)
                         : string.Format(translation.Top_chat_title, topFull.PageInfo.PageSize, Helper.CreateChatLink(chat.ChatLink, chat.Name));

        if (topFull.Top.Count == 0)
        {
            return translation.Top_no_entries + translation.Top_no_entries_Full_explanation;
        }

        foreach (var (position, hand) in topFull.Top)
        {
            // Profile icons are shown only in personal mode.
            var historyLink = hand.ToHistoryLink(BotName, displayProfileIcon: isPersonalMode);
            // The extra username part is computed against every hand on the page, not only the
            // current one.
            historyLink += _messageGenerator.GenerateAdditionalUsername(hand, topFull.Top.Values);

            var message = hand.IsNotQualified()
                              ? translation.Top_full_qualifying_game_line
                              : translation.Top_full_game_line;
            var line = string.Format(message, position, hand.Rating, historyLink, $"{translation.Top_games}: {hand.Games}");
            // Only personal mode highlights entries whose position is among the player's
            // positions.
            if (isPersonalMode && topFull.PlayerPositions.Contains(position))
            {
                result += string.Format(translation.Top_highlight_my_game_line, line);
            }
            else
            {
                result += line;
            }

            result += translation.NewLine;
        }

        // The weak-hand note is added once if any hand on the page qualifies for it.
        if (topFull.Top.Values.ContainsWeakHand())
        {
            result += translation.NewLine + Translation().Weak_hand_Note;
        }

        // Personal boards end with the player's positions; group boards end with the chat footer.
        if (isPersonalMode)
        {
            result += HighlightPlayerPositions(topFull.PlayerPositions, translation);
        }
        else
        {
            result += "\n" + translation.Top_chat_footer;
        }

        return result;
    }

    /// <summary>
    /// Joins positions with the translated "and" and declines the place word by their count, e.g.
    /// [3, 7] gives both numbers joined and the form for 2; with no positions nothing is appended.
    /// </summary>
    private static string HighlightPlayerPositions(IEnumerable<int> playerPositions, Translation translation)
    {
        if (playerPositions.Any())
        {
            var positions = string.Join(translation.and, playerPositions);
            var word = Helper.NumDeclension(playerPositions.Count(), translation.place_nominative, translation.place_plural);
            return string.Format(translation.Top_Player_s_position, positions, word);
        }

        return string.Empty;
    }

    /// <summary>
    /// Renders an interval board: the interval gives the day window, and each entry also shows its
    /// rating change over that window. Personal titles use the "ALL" format when no chat was
    /// resolved; group titles include the page size.
    /// </summary>
    private async Task<(string resultText, PageInfo newPageInfo)> GenerateActiveTopAsync(Message message, TopCommandData command, bool isPersonalMode,
                                                                                         PlayerModel player, PageInfo pageInfo, CancellationToken cancellationToken)
    {
        var translation = Translation();
        ParseIntervals(command, translation, out var intervalText, out var days);

        string result;
        Dictionary<int, (HandModel, int)> topActive;
        IEnumerable<int> playerPositions;
        if (isPersonalMode)
        {
            var chat = await _chatService.GetChatInfoAsync(null, command.TargetChatId);
            (topActive, playerPositions, pageInfo) = await _database.GetTopActiveAsync(chat?.TelegramChatId, days, pageInfo, targetPlayer: player,
                                                                 cancellationToken: cancellationToken);
            result = chat == null
                         ? string.Format(translation.Top_active_personal_title_ALL, intervalText)
                         : string.Format(translation.Top_active_personal_title, Helper.CreateChatLink(chat.ChatLink, chat.Name!), intervalText);
        }
        else
        {
            (topActive, playerPositions, pageInfo) = await _database.GetTopActiveAsync(message.Chat.Id, days, pageInfo, targetPlayer: player, cancellationToken: cancellationToken);
            result = string.Format(translation.Top_active_chat_title, pageInfo.PageSize, intervalText);
        }

        if (topActive.Count == 0)
        {
            // Unlike the full board, the empty case here has no extra explanation.
            return (translation.Top_no_entries, pageInfo);
        }

        foreach (var (pos, (hand, delta)) in topActive)
        {
            var gameLink = hand.ToHistoryLink(BotName, displayProfileIcon: isPersonalMode);
            gameLink += _messageGenerator.GenerateAdditionalUsername(hand, topActive.Values.Select(t => t.Item1));
            string resultLine;
            if (hand.IsNotQualified())
            {
                // Unqualified hands also show their qualification points against the configured
                // EloQualificationPoints threshold.
                resultLine = string.Format(translation.Top_qualifying_game_line, pos, hand.Rating, Helper.FormatRatingDelta(delta), gameLink,
                                           $"{translation.Top_games}: {hand.Games}", hand.QualificationPoints, AldenoConfiguration.EloQualificationPoints
                );
            }
            else
            {
                resultLine = string.Format(translation.Top_game_line, pos, hand.Rating, Helper.FormatRatingDelta(delta), gameLink,
                                           $"{translation.Top_games}: {hand.Games}"
                );
            }

            if (isPersonalMode && playerPositions.Contains(pos))
            {
                result += string.Format(translation.Top_highlight_my_game_line, resultLine);
            }
            else
            {
                result += resultLine;
            }

            result += translation.NewLine;
        }

        if (topActive.Values.Select(t => t.Item1).ContainsWeakHand())
        {
            result += translation.NewLine + Translation().Weak_hand_Note;
        }

        if (isPersonalMode)
        {
            result += HighlightPlayerPositions(playerPositions, translation);
        }
        else
        {
            result += "\n" + translation.Top_chat_footer;
        }

        return (result, pageInfo);
    }

    /// <summary>
    /// The enum's numeric value is taken as the day count passed to GetTopActiveAsync. Only the
    /// four active intervals are accepted; Full or any other value throws, which is why callers
    /// route Full to GenerateFullTopAsync first.
    /// </summary>
    private static void ParseIntervals(TopCommandData command, Translation translation, out string intervalText, out int days)
    {
        intervalText = translation.Top_weekly;
        days = (int)command.Type;
        switch (command.Type)
        {
            case TopInterval.Weekly:
                intervalText = translation.Top_weekly;
                break;
            case TopInterval.Daily:
                intervalText = translation.Top_day;
                break;
            case TopInterval.Monthly:
                intervalText = translation.Top_monthly;
                break;
            case TopInterval.Yearly:
                intervalText = translation.Top_yearly;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(command));
        }
    }

    /// <summary>
    /// Shortens a chat name to 40 minus the label's extra length and appends "..." when cut; a null
    /// name becomes "...". Example: extraChars 20 allows 20 characters, so a 25-character name
    /// becomes its first 20 plus "...".
    /// </summary>
    internal static string TrimName(string name, int extraChars)
    {
        if (name == null) return "...";
        var maxLength = 40 - extraChars;
        if (name.Length > maxLength)
        {
            return name.Substring(0, maxLength) + "...";
        }

        return name;
    }
}
