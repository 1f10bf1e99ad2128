/*
 * Shared base for bot actions. It holds the bot settings, the database service and a current
 * culture that picks translations, and it sends personal messages through a helper that also
 * receives the logger and database. ValidateAllowedChats checks a message against the cached list
 * of allowed chats. Work that is started but not awaited is collected and only awaited in
 * DisposeAsync. Set CurrentCultureInfo before anything translates, or texts come from the
 * invariant culture.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.Actions.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Helpers;
using ALDENO.Translations;
using ALDENO.Types;

namespace ALDENO.Actions;

public abstract class ActionsBase : IAldenoAction, IAsyncDisposable
{
    private readonly ILogger<ActionsBase> _logger;
    internal readonly BotSettings _botSettings;
    internal readonly IDbService _database;
    /// <summary>
    /// Stays invariant until CurrentCultureInfo is set; the shown commands assign it through
    /// InitializeAction before calling an action.
    /// </summary>
    private CultureInfo _currentCultureInfo;

    protected ActionsBase(ILogger<ActionsBase> _logger, IDbService database, BotSettings botSettings)
    {
        this._logger = _logger;
        Deferred = [];
        _botSettings = botSettings;
        _database = database;
        _currentCultureInfo = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Holds tasks that were started but not awaited. ConcurrentBag lets concurrent handlers add
    /// without locking, and entries are never removed.
    /// </summary>
    private ConcurrentBag<Task> Deferred { get; }

    public string BotName => _botSettings.Name;
    public HandType DefaultRatingType => _botSettings.DefaultRatingType;
    public string RatingName => _botSettings.RatingName(Translation());

    /// <inheritdoc />
    public CultureInfo CurrentCultureInfo { get => _currentCultureInfo; set => _currentCultureInfo = value; }

    /// <summary>
    /// A null argument falls back to CurrentCultureInfo, so RatingName and reply texts follow the
    /// culture set on the action.
    /// </summary>
    internal Translation Translation(CultureInfo? cultureInfo = null) => cultureInfo == null
        ? Helper.GetTranslation(CurrentCultureInfo)
        : Helper.GetTranslation(cultureInfo);

    public bool IsSuperAdmin(User user) => IsSuperAdmin(user.Id);
    /// <summary>
    /// A player with no Telegram id is never a super admin, and the HasValue check keeps Value from
    /// throwing.
    /// </summary>
    public bool IsSuperAdmin(PlayerModel player) => player.TelegramUserId.HasValue && IsSuperAdmin(player.TelegramUserId.Value);
    public virtual bool IsSuperAdmin(long telegramUserId) => telegramUserId == _botSettings.Configuration.SuperAdmin;

    public virtual bool IsDialogModeAllowed() => true;
    // ReSharper disable once MemberCanBeProtected.Global
    public static bool IsRemoveCommandAllowed() => true;
    public virtual bool IsRemoveDialogAllowed() => true;

    internal async Task<Message?> SafeRespondPersonalMessage(ITelegramBotClient botClient, long tUserId, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup = null)
    {
        return await botClient.SafeRespondPersonalMessage(_logger, _database, tUserId, text, cancellationToken, replyMarkup, null);
    }

    public async Task<Message?> SafeRespondPersonalMessage(ITelegramBotClient botClient, User user, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup = null)
    {
        return await SafeRespondPersonalMessage(botClient, user.Id, text, cancellationToken, replyMarkup);
    }

    public async Task<Message?> SafeRespondPersonalMessage(ITelegramBotClient botClient, PlayerModel player, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup = null)
    {
        // The player must have a Telegram id; on null, Value throws InvalidOperationException,
        // while the HandModel overload returns null instead.
        return await SafeRespondPersonalMessage(botClient, player.TelegramUserId!.Value, text, cancellationToken, replyMarkup);
    }

    public async Task<Message?> SafeRespondPersonalMessage(ITelegramBotClient botClient, HandModel player, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup = null)
    {
        if (player.TelegramUserId == null)
        {
            return null;
        }

        var msg = await SafeRespondPersonalMessage(botClient, player.TelegramUserId.Value, text, cancellationToken, replyMarkup);
        // A non-null message means delivery worked, so the stored PM flag is turned on. Checking
        // IsPMAllowed first skips the write when the flag is already true.
        if (msg != null && !player.IsPMAllowed)
        {
            await _database.UpdatePMAllowedStatusAsync(player.TelegramUserId.Value, true);
        }

        return msg;
    }

    internal async Task<bool> ValidateAllowedChats(ITelegramBotClient botClient, Message message, IChatService chatService, CancellationToken cancellationToken)
    {
        var chat = message.Chat;

        // Only allow in group chats
        if (chat.Type == Telegram.Bot.Types.Enums.ChatType.Private || chat.Type == Telegram.Bot.Types.Enums.ChatType.Sender)
        {
            _logger.LogInformation($"Attempt to register a game in PM: {message.From?.Id} ({message.From?.Username}).");

            Deferred.Add(botClient.RespondInChat(message, Translation().New_game_Only_in_chat, cancellationToken: cancellationToken));

            return false;
        }

        // Reads all allowed chats (cached) on every call and matches by Telegram chat id.
        var allowed = (await chatService.GetAllowedChatsAsync(useCache: true)).Any(s => s.TelegramChatId == chat.Id);

        if (!allowed)
        {
            _logger.LogWarning("Not supported chat. ChatId = {chat.Id}, title = {chat.Title}", chat.Id, chat.Title);

            Deferred.Add(botClient.RespondInChat(message, Translation().New_game_Not_supported_group, cancellationToken: cancellationToken));

            return false;
        }

        return true;
    }

    internal void AddDeferred(Task task)
    {
        // The bag gets the continuation, not the task itself. A fault is logged here, and the
        // continuation completes normally, so DisposeAsync never sees it. Tasks added straight to
        // Deferred keep their fault, which reaches the catch below.
        Deferred.Add(task.ContinueWith(t =>
        {
            if (t.IsFaulted)
            {
                _logger.LogError(t.Exception, "Deferred task failed");
            }
        }, TaskScheduler.Default));
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Wait for all deferred tasks with timeout
            await Task.WhenAll(Deferred.Select(t =>
                t.WaitAsync(TimeSpan.FromSeconds(10))));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "One or more deferred tasks failed.");
        }
        finally
        {
            // Sits in finally so it runs whether or not waiting threw.
            GC.SuppressFinalize(this);
        }
    }
}
