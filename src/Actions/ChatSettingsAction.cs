/*
 * Runs a Telegram bot's per-chat administration: it registers a group when the bot joins it,
 * reports joins and removals to a configured super admin, moves chat records across a
 * group-to-supergroup migration, and drives a settings menu in private chat built from inline
 * keyboards. Every inline button carries callback data of the form prefix_chatId or
 * prefix_chatId_value, built by the link helpers at the bottom and parsed back by ParseChatId or
 * ParseChatIdAny in the matching handler. Each handler then calls GetSettingsAsync, which returns
 * a chat only if it is in the caller's allowed list. After a change is stored, the handler redraws
 * the menu from the updated ChatModel, mostly by editing the message whose button was pressed.
 * Setting a location takes two updates: a prompt registered as a dialog, then the user's location
 * message that completes it.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Commands.Models;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Dialogs;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

/// <summary>
/// Shares the logger, database and bot settings with ActionsBase. Translation(), AddDeferred,
/// BotName and DefaultRatingType come from that base class. The Telegram client, services and
/// dialog store are held here.
/// </summary>
public class ChatSettingsAction : ActionsBase
{
    /// <summary>
    /// Each constant is the leading part of a callback string. The Get...Link helpers write these
    /// prefixes, and ParseChatId or ParseChatIdAny must be given the same one, so renaming a value
    /// changes which stored buttons still parse. ASK_LOCATION is also stored as the dialog command.
    /// SHOW_CHAT_LIST is written into buttons but is not parsed anywhere in this class.
    /// </summary>
    public const string SELECT_CHAT = "SelectChat";
    public const string SHOW_CHAT_LIST = "ShowChatList";
    public const string ASK_LOCATION = "AskLocation";
    public const string EDIT_CHAT_ADMINS = "EditChatAdmins";
    public const string ADD_CHAT_ADMIN = "AddChatAdmin";
    public const string REMOVE_CHAT_ADMIN = "RemoveChatAdmin";
    public const string SWITCH_JOIN_MESSAGES = "SwitchJoinMessages";
    public const string SHOW_CHAT_LANGUAGE = "ShowChatLanguage";
    public const string SELECT_CHAT_LANGUAGE = "SelectChatLanguage";
    public const string SHOW_TOP_SETTINGS = "ShowTopSettings";
    public const string EDIT_TOP_INTERVAL = "EditTopInterval";
    public const string EDIT_TOP_LIMIT = "EditTopLimit";

    /// <summary>
    /// Only these limits get a button in the top-settings menu. A stored TopLimit outside this list
    /// is still shown in the header text, but no limit button gets the selected icon.
    /// </summary>
    private readonly int[] _preselectedTopLimits = [10, 25, 50, 100, 200, 500];
    private ILogger<ChatSettingsAction> _logger;
    private ITelegramBotClient _botClient;
    private IPlayerService _playerService;
    private IChatService _chatService;
    private IGeocoding _geocoding;
    private Dialog _dialogService;

    public ChatSettingsAction(ILogger<ChatSettingsAction> logger, IDbService database, BotSettings botSettings, ITelegramBotClient botClient,
        IPlayerService playerService, IChatService chatService, IGeocoding geocoding, Dialog dialogService)
        : base(logger, database, botSettings)
    {
        _logger = logger;
        _botClient = botClient;
        _playerService = playerService;
        _chatService = chatService;
        _geocoding = geocoding;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Called from OnBotMemberChangedAsync with the full chat info. The chat must already be
    /// registered before AddDefaultAdminsAsync writes administrators under the same Telegram chat
    /// id. The member-count warning and the recommendation are sent into the group itself, in the
    /// topic of the triggering message.
    /// </summary>
    public async Task LinkBotWithChatAsync(Message message, PlayerModel player, Chat chat, CancellationToken cancellationToken)
    {
        var translation = Translation();
        // A private chat can't be linked, so the reply goes back in that chat and nothing is
        // stored.
        if (message.Chat.Type == ChatType.Private)
        {
            // The reply is handed to AddDeferred instead of being awaited, so this return doesn't
            // wait for the send.
            AddDeferred(_botClient.RespondInChat(message, translation.Not_PM_command, null, cancellationToken));
            return;
        }

        var telegramChatId = message.Chat.Id;
        await _chatService.AddChatAsync(telegramChatId, chat.Title, chatLink: chat.GetChatUrl());
        // The administrator list is fetched before the success reply but used only afterwards, by
        // AddDefaultAdminsAsync.
        var admins = await _botClient.GetChatAdministrators(telegramChatId, cancellationToken: cancellationToken);
        string chatLink = message.Chat.CreateChatLink();
        await _botClient.RespondInChat(message, string.Format(translation.Chat_bot_successfully_linked, chatLink, $"@{BotName}"), null, cancellationToken);
        await AddDefaultAdminsAsync(telegramChatId, admins, player, cancellationToken);

        // Compares the live member count with the configured minimum. For example, a minimum of 5
        // with 3 members sends the warning, while 5 members skips it. The recommendation message
        // below is sent in either case.
        if (await _botClient.GetChatMemberCount(telegramChatId, cancellationToken) < _botSettings.Configuration.MinimalChatMemberCount)
        {
            string warning = string.Format(translation.Settings_MinimalChatMemberCount, _botSettings.Configuration.MinimalChatMemberCount);
            await _botClient.SendMessage(telegramChatId, warning, ParseMode.Html, messageThreadId: message.GetTopicId(), cancellationToken: cancellationToken);
        }
        await _botClient.SendMessage(telegramChatId, translation.Settings_RTTF_link_recommendation, ParseMode.Html, messageThreadId: message.GetTopicId(), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Entry point for service messages about the bot's own membership. It builds a report for the
    /// super admin and, when the bot was added, links the chat.
    /// </summary>
    public async Task OnBotMemberChangedAsync(Message message, CancellationToken cancellationToken)
    {
        var chatId = message.Chat.Id;
        // Loads or creates the player who caused the change, so the report can link to that
        // player's history.
        var player = await message.From.GetOrCreatePlayerAsync(_database, chatId, cancellationToken);
        string playerLink = player.Hand(DefaultRatingType).ToHistoryLink(BotName);
        string language = await _chatService.GetChatLanguage(chatId);
        // The culture is set from the player and the chat's stored language before any
        // Translation() call below.
        CurrentCultureInfo = CultureInfoHelper.GetCultureInfo(player, language);

        string report;
        switch (message.Type)
        {
            // LeftChatMember and the default branch build the same removal report.
            case MessageType.LeftChatMember:
                _logger.LogInformation($"The bot has been removed from the chat {chatId} by {message.From}");
                var chat = message.Chat;
                report = string.Format(Translation().Chat_removed_report, chat.Type, chat.CreateChatLink(), playerLink);
                break;
            // Adding the bot to a group and creating a group or channel with it share one path.
            case MessageType.NewChatMembers:
            case MessageType.GroupChatCreated:
            case MessageType.SupergroupChatCreated:
            case MessageType.ChannelChatCreated:
                _logger.LogInformation($"The bot has been added to new chat {chatId} by {message.From}");
                // Fetches the full chat, because the description and invite link used in the
                // report are not on message.Chat.
                var chatExtended = await _botClient.GetChat(chatId, cancellationToken);
                report = string.Format(
                    Translation().Chat_added_report,
                    chatExtended.Type,
                    chatExtended.CreateChatLink(),
                    playerLink,
                    WebUtility.HtmlEncode(chatExtended.Description),
                    chatExtended.InviteLink);
                // Runs the full linking sequence inside this handler, so the group gets its
                // replies before the super admin report goes out.
                await LinkBotWithChatAsync(message, player, chatExtended, cancellationToken);
                break;
            default:
                _logger.LogInformation($"The bot has been removed from the chat {chatId} by {message.From}");
                var chatChanged = message.Chat;
                report = string.Format(Translation().Chat_removed_report, chatChanged.Type, chatChanged.CreateChatLink(), playerLink);
                break;
        }

        // The report goes to the super admin id from configuration. It does not depend on who
        // triggered the change.
        AddDeferred(SafeRespondPersonalMessage(_botClient, _botSettings.Configuration.SuperAdmin, report, cancellationToken));
        // Only NewChatMembers also sends the administrator list. A GroupChatCreated message sends
        // just the report.
        if (message.Type == MessageType.NewChatMembers)
        {
            var admins = await _botClient.GetChatAdministrators(chatId, cancellationToken: cancellationToken);
            foreach (var admin in admins)
            {
                // Each administrator becomes a separate private message, awaited one after
                // another. A chat with 4 administrators therefore sends 4 messages after the
                // report.
                await SafeRespondPersonalMessage(_botClient, _botSettings.Configuration.SuperAdmin, $"{admin.User.ToUserLink()}, {admin.Status}", cancellationToken);
            }
        }
    }

    /// <summary>
    /// Telegram sends a pair of messages when a group becomes a supergroup. MigrateToChatId arrives
    /// in the old group, and MigrateFromChatId arrives in the new one.
    /// </summary>
    public async Task MigrateChatAsync(Message message, CancellationToken cancellationToken)
    {
        if (message.Type == MessageType.MigrateFromChatId ||
            message.Type == MessageType.MigrateToChatId)
        {
            // The ?? fallbacks give the same pair for either message. With old id 5 and new id 9,
            // the message in the old chat gives (null ?? 5, 9), and the message in the new chat
            // gives (5, null ?? 9). Both calls become MigrateChatAsync(5, 9).
            await _chatService.MigrateChatAsync(
               message.MigrateFromChatId ?? message.Chat.Id,
               message.MigrateToChatId ?? message.Chat.Id,
               cancellationToken);
        }
        else
        {
            // Any other message type only logs. No chat record is changed.
            _logger.LogError("Unexpected chat migration call detected: message.Type = '{type}', message.MigrateFromChatId = '{MigrateFromChatId}', message.MigrateToChatId = '{MigrateToChatId}'",
                message.Type,
                message.MigrateFromChatId,
                message.MigrateToChatId);
        }
    }

    /// <summary>
    /// Stores the first bot administrators for a newly linked chat: the Telegram creator, plus the
    /// player who added the bot.
    /// </summary>
    private async Task AddDefaultAdminsAsync(long telegramChatId, ChatMember[] admins, PlayerModel player, CancellationToken cancellationToken = default)
    {
        // An empty administrator list adds nobody.
        if (admins.Length == 0)
        {
            return;
        }

        // The creator is found by status. A player record is then loaded or created for that user,
        // because the chat service stores player ids, not Telegram user ids.
        var creator = admins.First(u => u.Status == ChatMemberStatus.Creator).User;
        var owner = await creator.GetOrCreatePlayerAsync(_database, telegramChatId, cancellationToken);

        await _chatService.AddChatAdministratorAsync(telegramChatId, owner.Id);
        // Compares Telegram user ids so the same person is not added twice. With creator 111 and
        // adding player 222, two admins are stored. If the creator added the bot, only one is
        // stored.
        if (owner.TelegramUserId != player.TelegramUserId)
        {
            await _chatService.AddChatAdministratorAsync(telegramChatId, player.Id);
        }
    }

    /// <summary>
    /// Callback variant, used by the "back to chat list" button. The old menu message is removed
    /// (deferred) and a new list is sent instead of editing.
    /// </summary>
    public async Task ShowChatListAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        AddDeferred(_botClient.TryRemoveMessage(_logger, callbackQuery.Message, cancellationToken));
        await ShowChatListAsync(admin, cancellationToken);
    }

    /// <summary>
    /// Lists the chats this player may administer, with one button per chat. Each button opens that
    /// chat's settings through a SELECT_CHAT link.
    /// </summary>
    public async Task ShowChatListAsync(PlayerModel admin, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var chats = await _chatService.GetAllowedChatsAsync(adminId: admin.Id);

        // With no allowed chats, the header is filled with the not-allowed text and no keyboard is
        // sent.
        if (chats.Count == 0)
        {
            var notFound = string.Format(translation.Settings_chats, translation.Settings_not_allowed);
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                notFound,
                cancellationToken);
            return;
        }

        string label = Helper.NumDeclension(chats.Count, translation.chat, translation.chats);
        // A single chat uses its own format string. Otherwise the count and its declined noun are
        // inserted together, such as the count 3 followed by the plural label. The result is then
        // wrapped by the Settings_chats header.
        string select = string.Format(chats.Count == 1 ? translation.Settings_Choose_1_chat_to_manage : translation.Settings_Choose_chat_to_manage, $"{chats.Count} {label}");
        select = string.Format(translation.Settings_chats, select);

        var buttons = new List<InlineKeyboardButton[]>(chats.Count);
        foreach (var chat in chats)
        {
            // One chat per row. A chat with a null name gets a button with empty text, but its
            // callback still carries the chat's internal id.
            buttons.Add([new InlineKeyboardButton(chat.Name ?? "") { CallbackData = GetChatSettingsLink(chat) }]);
        }

        var chatListKeyboard = new InlineKeyboardMarkup(buttons);
        await _botClient.SafeRespondPersonalMessage(
          _logger,
          _database,
          admin.TelegramUserId!.Value,
          select,
          cancellationToken,
          chatListKeyboard);
    }

    /// <summary>
    /// Handles SELECT_CHAT buttons: the chat list, "back to settings" and "re-check permissions"
    /// all land here. The id in the callback is the internal chat id, not the Telegram chat id.
    /// </summary>
    public async Task ShowChatSettingsAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        var translation = Translation();
        int chatId = ParseChatId(callbackQuery, SELECT_CHAT);
        var chat = await GetSettingsAsync(admin, chatId);
        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        await ShowChatSettingsInternalAsync(callbackQuery, chat, translation, cancellationToken);
    }

    /// <summary>
    /// Redraws the main settings menu in place, over the message whose button was pressed. Because
    /// this message is rebuilt each time, the bot's permissions are re-checked on every visit.
    /// </summary>
    private async Task ShowChatSettingsInternalAsync(CallbackQuery callbackQuery, ChatModel chat, Translation translation, CancellationToken cancellationToken)
    {
        string message = await GenerateChatSettingsMessage(chat, translation, cancellationToken);
        var keyboard = GenerateChatSettingsKeyboard(chat, translation);

        var result = await _botClient.SafeEditMessageText(
            _logger,
            callbackQuery.From.Id,
            callbackQuery.Message!.Id,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            linkPreviewOptions: new LinkPreviewOptions { IsDisabled = true },
            cancellationToken: cancellationToken);

        // A null result from SafeEditMessageText is reported to the user as a pop-up alert on the
        // pressed button.
        if (result is null)
        {
            AddDeferred(_botClient.AnswerCallbackQuery(callbackQuery.Id, translation.Settings_AnswerCallback_permissions_check_failed, showAlert: true, cancellationToken: cancellationToken));
        }
    }

    /// <summary>
    /// Sends the main menu as a new message instead of editing one. It is used after a location
    /// update, whose trigger is a user message, not a button on the old menu.
    /// </summary>
    private async Task ShowChatSettingsInternalAsync(PlayerModel admin, ChatModel chat, Translation translation, CancellationToken cancellationToken)
    {
        var message = await GenerateChatSettingsMessage(chat, translation, cancellationToken);
        var keyboard = GenerateChatSettingsKeyboard(chat, translation);
        await _botClient.SendMessage(
            admin.TelegramUserId!,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            linkPreviewOptions: new LinkPreviewOptions { IsDisabled = true },
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The callback is answered right away with an "obtaining admins" notice, before the slower
    /// lookups. The menu is then rebuilt from a fresh Telegram administrator list.
    /// </summary>
    public async Task ShowChatAdminsAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        AddDeferred(_botClient.AnswerCallbackQuery(callbackQuery.Id, Translation().Settings_AnswerCallback_obtaining_admins, cancellationToken: cancellationToken));
        int chatId = ParseChatId(callbackQuery, EDIT_CHAT_ADMINS);
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                Translation().Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        var admins = await _botClient.GetChatAdministrators(settings.TelegramChatId, cancellationToken: cancellationToken);
        await ShowChatAdminsInternalAsync(callbackQuery, admin, admins, settings, cancellationToken);
    }

    /// <summary>
    /// The second value in the callback is an internal player id. It was produced by
    /// GetAddAdminLink for a Telegram administrator not yet in the bot's list.
    /// </summary>
    public async Task AddChatAdminAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        ParseChatIdAny<int>(callbackQuery, ADD_CHAT_ADMIN, out var chatId, out var playerId);
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                Translation().Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        // The chat is re-read after the insert so that settings.Admins includes the new
        // administrator when the keyboard is drawn.
        await _chatService.AddChatAdministratorAsync(settings.TelegramChatId, playerId);
        settings = await _chatService.GetChatInfoAsync(settings.TelegramChatId);
        var admins = await _botClient.GetChatAdministrators(settings.TelegramChatId, cancellationToken: cancellationToken);
        await ShowChatAdminsInternalAsync(callbackQuery, admin, admins, settings, cancellationToken);
    }

    /// <summary>
    /// Removes a bot administrator, except for the person who is the Telegram creator of the chat.
    /// </summary>
    public async Task RemoveChatAdminAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        ParseChatIdAny<int>(callbackQuery, REMOVE_CHAT_ADMIN, out var chatId, out var playerId);
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                Translation().Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        // The stored player's Telegram user id is needed to match them against the live
        // administrator list.
        var member = await _playerService.GetPlayerAsync(playerId, cancellationToken: cancellationToken);
        var chatAdmins = await _botClient.GetChatAdministrators(settings.TelegramChatId, cancellationToken: cancellationToken);
        // The creator is refused with an alert and nothing is changed. This matches
        // AddChatOwnerIfMissingAsync, which adds the creator back whenever the list is shown.
        if (chatAdmins.Any(a => a.Status == ChatMemberStatus.Creator && a.User.Id == member.TelegramUserId))
        {
            AddDeferred(_botClient.AnswerCallbackQuery(
                callbackQuery.Id,
                Translation().Settings_AnswerCallback_unable_remove_owner,
                showAlert: true,
                cancellationToken: cancellationToken));
            return;
        }
        
        // The Telegram administrator list fetched above is reused for the redraw. Removing a bot
        // administrator doesn't change Telegram's own list.
        await _chatService.RemoveChatAdministratorAsync(settings.TelegramChatId, playerId);
        settings = await _chatService.GetChatInfoAsync(settings.TelegramChatId);
        await ShowChatAdminsInternalAsync(callbackQuery, admin, chatAdmins, settings, cancellationToken);
    }

    /// <summary>
    /// Replaces the settings message with the language picker for the chat.
    /// </summary>
    public async Task ShowLanguagesAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        int chatId = ParseChatId(callbackQuery, SHOW_CHAT_LANGUAGE);
        var translation = Translation();
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        var keyboard = GenerateLanguagesKeyboard(settings, translation);
        string message = string.Format(translation.Settings_Header, settings.Name);
        message += translation.Settings_Select_languages;

        await _botClient.SafeEditMessageText(
            _logger,
            admin.TelegramUserId!,
            callbackQuery.Message!.Id,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// One row per supported language, then a row to go back to the main settings. The list
    /// capacity is the language count plus that back row.
    /// </summary>
    private static InlineKeyboardMarkup GenerateLanguagesKeyboard(ChatModel settings, Translation translation)
    {
        var languageSettings = SupportedLanguages.GetNames(translation);
        List<InlineKeyboardButton[]> buttons = new(languageSettings.Count + 1);
        foreach (var value in languageSettings)
        {
            // The stored code is compared with the enum name using plain string equality, so only
            // an exact match gets the selected icon. The enum key is shown in the button text and
            // also written into the callback.
            string name = string.Format(translation.Settings_Language_button, settings.LanguageCode == value.Key.ToString() ? translation.IconSelected : string.Empty , value.Value, value.Key);
            buttons.Add(new InlineKeyboardButton[] { new InlineKeyboardButton(name) { CallbackData = GetSelectLanguagesLink(settings, value.Key) } });
        }

        string back = translation.Settings_Action_Back_to_settings;
        buttons.Add(new InlineKeyboardButton[] { new InlineKeyboardButton(back) { CallbackData = GetChatSettingsLink(settings) } });
        return new InlineKeyboardMarkup(buttons);
    }

    /// <summary>
    /// Opens the top-settings submenu after the usual parse and permission check.
    /// </summary>
    public async Task ShowTopSettingsAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        int chatId = ParseChatId(callbackQuery, SHOW_TOP_SETTINGS);
        var translation = Translation();
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        await ShowTopSettingsAsync(callbackQuery, admin, settings, translation, cancellationToken);
    }

    /// <summary>
    /// Shared by the submenu entry and both Select handlers, so the header always shows the
    /// interval and limit from the ChatModel passed in.
    /// </summary>
    private async Task ShowTopSettingsAsync(CallbackQuery callbackQuery, PlayerModel admin, ChatModel settings, Translation translation, CancellationToken cancellationToken)
    {
        var keyboard = GenerateTopSettingsKeyboard(settings, translation);
        string message = string.Format(translation.Settings_Header, settings.Name);
        message += string.Format(translation.Settings_Select_Top, settings.TopInterval, settings.TopLimit);

        await _botClient.SafeEditMessageText(
            _logger,
            admin.TelegramUserId!,
            callbackQuery.Message!.Id,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Interval buttons are packed two per row, followed by the preset limit buttons, two per row,
    /// then a back row.
    /// </summary>
    private InlineKeyboardMarkup GenerateTopSettingsKeyboard(ChatModel settings, Translation translation)
    {
        var intervals = Enum.GetNames<TopInterval>();
        List<InlineKeyboardButton[]> buttons = new();
        List<InlineKeyboardButton> rows = new (2);
        // Intervals are handled as enum names. The same name marks the current choice and travels
        // in the callback, where ParseChatIdAny<TopInterval> turns it back into the enum. For
        // example, three names would give one row of two and one row of one.
        for (int i = 0; i < intervals.Length; i++)
        {
            var name = string.Format(translation.Settings_Action_Top_interval, settings.TopInterval.ToString() == intervals[i] ? translation.IconSelected : string.Empty, intervals[i]);
            rows.Add(new InlineKeyboardButton(name) { CallbackData = GetEditTopIntervalLink(settings, intervals[i]) });
            // A row is flushed each time it reaches two buttons.
            if (rows.Count % 2 == 0)
            {
                buttons.Add([.. rows]);
                rows.Clear();
            }
        }

        // Any odd interval left over gets a row of its own. The shared list is then cleared for
        // the limit buttons.
        if (rows.Count > 0)
        {
            buttons.Add([.. rows]);
        }
        rows.Clear();

        // The six preset limits fill exactly three rows of two, so nothing is left over after this
        // loop.
        for (int i = 0; i < _preselectedTopLimits.Length; i++)
        {
            var name = string.Format(translation.Settings_Action_Top_limit, settings.TopLimit == _preselectedTopLimits[i] ? translation.IconSelected : string.Empty, _preselectedTopLimits[i]);
            rows.Add(new InlineKeyboardButton(name) { CallbackData = GetEditTopLimitLink(settings, _preselectedTopLimits[i]) });
            if (rows.Count % 2 == 0)
            {
                buttons.Add([.. rows]);
                rows.Clear();
            }
        }

        string back = translation.Settings_Action_Back_to_settings;
        buttons.Add(new InlineKeyboardButton[] { new InlineKeyboardButton(back) { CallbackData = GetChatSettingsLink(settings) } });
        return new InlineKeyboardMarkup(buttons);
    }

    /// <summary>
    /// Stores the chosen interval. The submenu is then redrawn from the model that
    /// UpdateChatSettingsAsync returns, so the selected icon moves to the new choice.
    /// </summary>
    public async Task SelectTopIntervalAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        var translation = Translation();
        ParseChatIdAny<TopInterval>(callbackQuery, EDIT_TOP_INTERVAL, out var chatId, out var topInterval);
        var chat = await GetSettingsAsync(admin, chatId);

        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        chat = await _chatService.UpdateChatSettingsAsync(chat.TelegramChatId, topInterval: topInterval);
        await ShowTopSettingsAsync(
            callbackQuery,
            admin,
            chat,
            translation,
            cancellationToken);
    }

    /// <summary>
    /// Same flow as the interval handler, but the second callback value is a limit from the preset
    /// list.
    /// </summary>
    public async Task SelectTopLimitAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        var translation = Translation();
        ParseChatIdAny<int>(callbackQuery, EDIT_TOP_LIMIT, out var chatId, out var topLimit);
        var chat = await GetSettingsAsync(admin, chatId);

        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        chat = await _chatService.UpdateChatSettingsAsync(chat.TelegramChatId, topLimit: topLimit);
        await ShowTopSettingsAsync(
            callbackQuery,
            admin,
            chat,
            translation,
            cancellationToken);
    }

    /// <summary>
    /// Stores the chosen language as its enum name. It then returns to the main settings menu, not
    /// the language picker.
    /// </summary>
    public async Task SelectChatLanguageAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        ParseChatIdAny<LanguageCode>(callbackQuery, SELECT_CHAT_LANGUAGE, out var chatId, out var code);
        var chat = await GetSettingsAsync(admin, chatId);
        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                Translation().Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        chat = await _chatService.UpdateChatSettingsAsync(chat.TelegramChatId, languageCode: code.ToString());
        await ShowChatSettingsInternalAsync(callbackQuery, chat, Translation(), cancellationToken);
    }

    /// <summary>
    /// A toggle: the new value is the negation of the one just read. If RemoveJoinMessages was
    /// true, false is stored, and the next press stores true again.
    /// </summary>
    public async Task SwitchJoinMessagesAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        int chatId = ParseChatId(callbackQuery, SWITCH_JOIN_MESSAGES);  
        var settings = await GetSettingsAsync(admin, chatId);
        if (settings is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                Translation().Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        settings = await _chatService.UpdateChatSettingsAsync(settings.TelegramChatId, removeJoinMessages: !settings.RemoveJoinMessages);
        await ShowChatSettingsInternalAsync(callbackQuery, settings, Translation(), cancellationToken);
    }

    /// <summary>
    /// Before drawing, the Telegram creator is added to the bot's administrators if missing. The
    /// same settings object is then used for the keyboard.
    /// </summary>
    private async Task ShowChatAdminsInternalAsync(CallbackQuery callbackQuery, PlayerModel admin, ChatMember[] chatAdmins, ChatModel settings, CancellationToken cancellationToken)
    {
        await AddChatOwnerIfMissingAsync(chatAdmins, settings, cancellationToken);
        var keyboard = await GenerateAdminListKeyboardAsync(chatAdmins, settings, cancellationToken);
        string message = string.Format(Translation().Settings_Header, settings.Name);
        message += Translation().Settings_Edit_admins;

        await _botClient.SafeEditMessageText(
            _logger,
            admin.TelegramUserId!,
            callbackQuery.Message!.Id,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The keyboard has two groups of rows. Current bot administrators come first with the passed
    /// icon and a remove link. Then come Telegram administrators who could be added, with the
    /// failed icon and an add link, and finally a back row.
    /// </summary>
    private async Task<InlineKeyboardMarkup> GenerateAdminListKeyboardAsync(ChatMember[] admins, ChatModel settings, CancellationToken cancellationToken = default)
    {
        List<InlineKeyboardButton[]> buttons = new(admins.Length + 2);
        foreach (var admin in settings.Admins)
        {
            string telegramName = Translation().IconSettingsPassed + " " + admin.ToString(hideTelegramUserId: true);
            buttons.Add([new InlineKeyboardButton(telegramName) { CallbackData = GetRemoveAdminLink(settings, admin) }]);
        }

        // Only human administrators that are ChatMemberAdministrator with delete rights are
        // offered. The creator is a ChatMemberOwner, so it never appears here.
        foreach (var admin in admins
            .Where(a => !a.User.IsBot)
            .Where(a => a is ChatMemberAdministrator acm && acm.CanDeleteMessages))
        {
            // Matching is by Telegram user id. Anyone already in settings.Admins is skipped, so a
            // person never appears in both groups.
            if (!settings.Admins.Any(a => a.TelegramUserId == admin.User.Id))
            {
                // A player record is created if needed, because the add link carries the internal
                // player id.
                var member = await admin.User.GetOrCreatePlayerAsync(_database, settings.TelegramChatId, cancellationToken);
                string telegramName = Translation().IconSettingsFailed + " " + member.ToString(hideTelegramUserId: true);
                buttons.Add([new InlineKeyboardButton(telegramName) { CallbackData = GetAddAdminLink(settings, member) }]);
            }
        }

        string back = Translation().Settings_Action_Back_to_settings;
        buttons.Add([new InlineKeyboardButton(back) { CallbackData = GetChatSettingsLink(settings) }]);
        return new InlineKeyboardMarkup(buttons);
    }

    /// <summary>
    /// Makes sure the Telegram creator is among the bot's administrators. It runs every time the
    /// admin list is shown, so an owner removed some other way is added back.
    /// </summary>
    internal async Task AddChatOwnerIfMissingAsync(ChatMember[] admins, ChatModel settings, CancellationToken cancellationToken = default)
    {
        // A creator entry is required in the list. The type test then gives access to the owner's
        // user.
        var creator = admins.First(m => m.Status == ChatMemberStatus.Creator);
        if (creator is ChatMemberOwner owner && !settings.Admins.Any(a => a.TelegramUserId == owner.User.Id))
        {
            var player = await owner.User.GetOrCreatePlayerAsync(_database, settings.TelegramChatId, cancellationToken);
            await _chatService.AddChatAdministratorAsync(settings.TelegramChatId, player.Id);
            _logger.LogInformation($"Chat {settings} owner {player} has been added to {BotName} administrators.");
        }
    }

    /// <summary>
    /// This is the permission check for every settings handler. A chat is returned only if its
    /// internal id is in the list of chats this player may administer. A null id, a null player, or
    /// an id outside that list returns null, and the caller sends the not-allowed message.
    /// </summary>
    private async Task<ChatModel?> GetSettingsAsync(PlayerModel admin, int? chatId)
    {
        if (chatId is null || admin is null)
        {
            return null;
        }

        var chats = await _chatService.GetAllowedChatsAsync(adminId: admin.Id);
        return chats.FirstOrDefault(s => s.Id == chatId);
    }

    /// <summary>
    /// Four rows: location and language, then admins and re-check, then top settings and join
    /// messages, then back to the list. The re-check button uses the SELECT_CHAT link, so pressing
    /// it just reloads this menu with a fresh permission check.
    /// </summary>
    private static InlineKeyboardMarkup GenerateChatSettingsKeyboard(ChatModel chat, Translation translation)
    {
        return new InlineKeyboardMarkup(
        [
          [
            new InlineKeyboardButton(translation.Settings_Action_Location_Ask) { CallbackData = GetAskLocationLink(chat) },
            new InlineKeyboardButton(translation.Settings_Action_Language) { CallbackData = GetLanguagesLink(chat) }
          ],
          [
            new InlineKeyboardButton(translation.Settings_Action_Edit_admins) { CallbackData = GetEditAdminsLink(chat) },
            new InlineKeyboardButton(translation.Settings_Action_Re_check_permissions) { CallbackData = GetChatSettingsLink(chat) }
          ],
          [
            new InlineKeyboardButton(translation.Settings_Action_Top) { CallbackData = GetTopSettingsLink(chat) },
            new InlineKeyboardButton(translation.Settings_Action_join_messages) { CallbackData = GetJoinMessagesSwitchLink(chat) },
          ],
          [
            new InlineKeyboardButton(translation.Settings_Action_Back_to_chat_list) { CallbackData = GetShowChatListLink(chat) }
          ]
        ]);
    }

    private async Task<string> GenerateChatSettingsMessage(ChatModel chat, Translation translation, CancellationToken cancellationToken)
    {
        // Asks Telegram for the bot's own membership in the chat. The result decides the three
        // permission checks shown in the summary.
        var me = await _botClient.GetChatMember(chat.TelegramChatId, _botClient.BotId, cancellationToken);
        bool isAdmin = me is not null and ChatMemberAdministrator;
        bool canDeleteMessages = me is not null and ChatMemberAdministrator acm && acm.CanDeleteMessages;
        // Managing the chat needs both promote and restrict rights. Each of the three flags is
        // false unless the bot is a ChatMemberAdministrator.
        bool canManageChat = me is not null and ChatMemberAdministrator acm2 && acm2.CanPromoteMembers && acm2.CanRestrictMembers;
        string permissionsText;
        if (isAdmin
            && canDeleteMessages
            && canManageChat)
        {
            permissionsText = translation.Settings_permisions_ok;
        }
        else
        {
            // When any check fails, the three icons appear in a fixed order: admin, delete,
            // manage. For example, an admin with delete rights but no promote right shows passed,
            // passed, failed.
            permissionsText = string.Format(translation.Settings_permisions_incomplete, ValidationIcon(isAdmin, translation), ValidationIcon(canDeleteMessages, translation), ValidationIcon(canManageChat, translation));
        }

        // The parse ignores case. A stored code that is not in LanguageCode is logged and shown as
        // English. The stored value itself is not changed.
        if (!Enum.TryParse(chat.LanguageCode, true, out LanguageCode language))
        {
            _logger.LogWarning($"unexpected language detected: {chat.LanguageCode}.");
            language = LanguageCode.en;
        }

        string languageText = SupportedLanguages.GetName(language, translation);
        string joinNotificationsText = chat.RemoveJoinMessages ? translation.Settings_remove_join_messages_YES : translation.Settings_remove_join_messages_NO;
        string location;
        if (chat.Location is not null)
        {
            // The stored point is turned into a short address in the language of the current
            // translation, so it costs a geocoding call on every render.
            string address = await _geocoding.GetShortAddressAsync(chat.Location.Coordinate, translation.LanguageCode);
            location = string.Format(translation.Settings_Location_coordinate, BotName, chat.Id, address);
        }
        else
        {
            location = translation.Settings_Location_not_set;
        }

        string text = string.Format(translation.Settings_Header, chat.Name);
        // The format arguments are positional. Their order (location, admin count, permissions,
        // language, interval, limit, join setting) must match the Settings_all_list template.
        text += string.Format(
            translation.Settings_all_list,
            location,
            chat.Admins.Count,
            permissionsText,
            languageText,
            chat.TopInterval,
            chat.TopLimit,
            joinNotificationsText);

        return text;
    }

    /// <summary>
    /// Callback entry for setting the location. The callback is answered right away because the
    /// prompt is a new message, not an edit.
    /// </summary>
    public async Task AskChatLocationAsync(CallbackQuery callbackQuery, PlayerModel admin, CancellationToken cancellationToken)
    {
        int chatId = ParseChatId(callbackQuery, ASK_LOCATION);
        AddDeferred(_botClient.AnswerCallbackQuery(callbackQuery.Id, cancellationToken: cancellationToken));
        await AskChatLocationAsync(admin, chatId, cancellationToken);
    }

    /// <summary>
    /// Also called again from UpdateChatLocationAsync when the reply had no location, which sends a
    /// fresh prompt.
    /// </summary>
    private async Task AskChatLocationAsync(PlayerModel admin, int chatId, CancellationToken cancellationToken)
    {
        var translation = Translation();
        var chat = await GetSettingsAsync(admin, chatId);
        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        // A reply keyboard with a single location-request button. It is resized to fit and hidden
        // after one use.
        var keyboard = new ReplyKeyboardMarkup(true) { OneTimeKeyboard = true }
            .AddButton(KeyboardButton.WithRequestLocation(string.Format(translation.Settings_Location_Button_Set, chat.Name)));
        string message = translation.Settings_Location_ask_message + translation.Dialog_cancel_advice;
        var reply = await _botClient.SendMessage(
            admin.TelegramUserId!,
            message,
            ParseMode.Html,
            replyMarkup: keyboard,
            cancellationToken: cancellationToken);

        // The dialog data records which chat is being edited, who asked, and the prompt's message
        // id. UpdateChatLocationAsync later uses the prompt id to find this dialog.
        var model = new LocationCommandData
        {
            ChatId = chat.Id,
            InitiatorId = admin.TelegramUserId!.Value,
            Command = ASK_LOCATION,
            DialogRespondId = reply.Id
        };
        await _dialogService.UpdateAsync(reply.GetTelegramIds(), reply.Id, model, admin.Id);
    }

    public async Task UpdateChatLocationAsync(Message message, PlayerModel admin, LocationCommandData model, CancellationToken cancellationToken)
    {
        // Only a fully filled dialog model is accepted. Anything else throws ArgumentException
        // before any message is sent.
        if(!model.IsFull())
        {
            throw new ArgumentException("Unexpected LocationCommandData.", nameof(model));
        }

        // Longitude is passed first, as the point's X. A message without a location gives null and
        // leads to a new prompt instead of an error.
        var location = Geocoding.CreatePoint(message.Location?.Longitude, message.Location?.Latitude);
        if (location is null)
        {
            await AskChatLocationAsync(admin, model.ChatId!.Value, cancellationToken);
            return;
        }

        var translation = Translation();
        // The permission check runs again, because administrator rights can change between the
        // prompt and the reply.
        var chat = await GetSettingsAsync(admin, model.ChatId);
        if (chat is null)
        {
            await _botClient.SafeRespondPersonalMessage(
                _logger,
                _database,
                admin.TelegramUserId!.Value,
                translation.Settings_not_allowed_for_chat,
                cancellationToken);
            return;
        }

        // The location is stored under the internal chat id. The updated model is used to redraw
        // the menu below.
        chat = await _chatService.UpdateChatLocationAsync(chat.Id, location, cancellationToken);
        // ReplyKeyboardRemove hides the location-request keyboard that the prompt opened.
        var reply = await _botClient.SendMessage(
            message.Chat.Id,
            translation.Settings_Location_was_set,
            cancellationToken: cancellationToken,
            replyMarkup: new ReplyKeyboardRemove());
        // The dialog is keyed by the location prompt, as AskChatLocationAsync registered it: a
        // location from the request button is no reply to it.
        await _dialogService.CompleteAsync(new TelegramIds(message.Chat.Id, model.DialogRespondId), reply.Id, model, admin.Id);
        // The settings menu is sent as a new message in the private chat, with the stored
        // location.
        await ShowChatSettingsInternalAsync(admin, chat, translation, cancellationToken);
    }

    /// <summary>
    /// Shows a chat's stored location to any player who asks, with no administrator check. The chat
    /// comes from the start command's data, and the triggering message is removed (deferred).
    /// </summary>
    public async Task ShowChatLocationAsync(Message message, PlayerModel player, StartCommandData model, 
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(player.TelegramUserId, nameof(player.TelegramUserId));
        ArgumentNullException.ThrowIfNull(model.ChatId, nameof(model.ChatId));
        AddDeferred(_botClient.TryRemoveMessage(_logger, message, cancellationToken));

        // The lookup is by internal chat id. An unknown id throws ChatNotFoundException.
        var chat = await _chatService.GetChatInfoAsync(null, chatId: model.ChatId)
            ?? throw new ChatNotFoundException(model.ChatId.Value);

        var translation = Translation();
        // With no stored location, a single text message is sent and no map is shown.
        if (chat.Location is null)
        {
            await _botClient.SendMessage(
                player.TelegramUserId,
                translation.Settings_Location_Show_message + string.Format(translation.Settings_Location_Show_no_location, chat.Name),
                ParseMode.Html,
                cancellationToken: cancellationToken);
            return; 
        }

        await _botClient.SendMessage(
            player.TelegramUserId,
            translation.Settings_Location_Show_message + string.Format(translation.Settings_Location_Show_location, chat.Name),
            ParseMode.Html,
            cancellationToken: cancellationToken);
        // The point stores longitude as X and latitude as Y, so they are swapped back into
        // Telegram's named arguments here. The accuracy of 1500 is in meters, the largest radius
        // the Bot API accepts.
        await _botClient.SendLocation(
            player.TelegramUserId,
            latitude: chat.Location.Coordinate.Y,
            longitude: chat.Location.Coordinate.X,
            horizontalAccuracy: 1500,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Picks the passed or failed icon for one permission check in the settings summary.
    /// </summary>
    private static string ValidationIcon(bool passed, Translation translation)
    {
        return passed ? translation.IconSettingsPassed : translation.IconSettingsFailed;
    }

    #region Button names
    /// <summary>
    /// Telegram limits callback data to 64 bytes, so these strings carry only a prefix, the
    /// internal chat id and at most one short value, such as SelectChatLanguage followed by the
    /// chat id and a language code.
    /// </summary>
    private static string GetChatSettingsLink(ChatModel chat) => $"{SELECT_CHAT}_{chat.Id}";
    private static string GetEditAdminsLink(ChatModel chat) => $"{EDIT_CHAT_ADMINS}_{chat.Id}";
    private static string GetAskLocationLink(ChatModel chat) => $"{ASK_LOCATION}_{chat.Id}";
    private static string GetShowChatListLink(ChatModel chat) => $"{SHOW_CHAT_LIST}_{chat.Id}";
    private static string GetRemoveAdminLink(ChatModel chat, PlayerModel member) => $"{REMOVE_CHAT_ADMIN}_{chat.Id}_{member.Id}";
    private static string GetAddAdminLink(ChatModel chat, PlayerModel member) => $"{ADD_CHAT_ADMIN}_{chat.Id}_{member.Id}";
    private static string GetLanguagesLink(ChatModel chat) => $"{SHOW_CHAT_LANGUAGE}_{chat.Id}";
    private static string GetSelectLanguagesLink(ChatModel chat, LanguageCode key) => $"{SELECT_CHAT_LANGUAGE}_{chat.Id}_{key}";
    private static string GetTopSettingsLink(ChatModel chat) => $"{SHOW_TOP_SETTINGS}_{chat.Id}";
    private static string GetEditTopIntervalLink(ChatModel chat, string interval) => $"{EDIT_TOP_INTERVAL}_{chat.Id}_{interval}";
    private static string GetEditTopLimitLink(ChatModel chat, int limit) => $"{EDIT_TOP_LIMIT}_{chat.Id}_{limit}";
    private static string GetJoinMessagesSwitchLink(ChatModel chat) => $"{SWITCH_JOIN_MESSAGES}_{chat.Id}";
    #endregion

    /// <summary>
    /// Reads the chat id after the given prefix. Data that doesn't parse throws ArgumentException
    /// with the raw callback data, instead of returning a value the handler could misread.
    /// </summary>
    private static int ParseChatId(CallbackQuery callbackQuery, string prefix)
    {
        if (!Helper.TryParseCallbackLink(callbackQuery.Data, prefix, out int chatId))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }
        return chatId;
    }

    /// <summary>
    /// Parses "&lt;prefix&gt;_&lt;chat id&gt;_&lt;value&gt;". The second output is a player id,
    /// TopInterval, limit or LanguageCode, depending on the caller.
    /// Bad data throws instead of returning false.
    /// </summary>
    private static void ParseChatIdAny<TResult>(CallbackQuery callbackQuery, string prefix, out int chatId, out TResult value) where TResult : struct
    {
        if (!Helper.TryParseCallbackLink(callbackQuery.Data, prefix, out chatId, out value))
        {
            throw new ArgumentException("Unable to parse callback data: " + callbackQuery.Data, nameof(callbackQuery));
        }
    }
}
