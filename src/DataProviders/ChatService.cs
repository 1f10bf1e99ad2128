/*
 * Manages chat records and their administrators through an Entity Framework Core context. Each
 * public method opens its own context from GetContext, reads or changes rows, and saves before
 * returning. A static list shared by every instance caches all chats with their admins for cheap
 * lookups such as the chat language, and most methods that change chat data set it to null so the
 * next cached read reloads it. MigrateChatAsync moves a chat to a new Telegram id, merging it into
 * an existing chat when one already has that id, all inside one serializable transaction.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders;

internal class ChatService : SqlServicesBase, IChatService
{
    private readonly ILogger<ChatService> _logger;
    /// <summary>
    /// Shared by every instance; null means not loaded. Holds untracked entities with Admins
    /// loaded, and only ever the full unfiltered list.
    /// </summary>
    internal static List<ChatModel>? _cachedChats;

    public ChatService(ILoggerFactory loggerFactory, string connectionString) : base(loggerFactory, connectionString)
    {
        _logger = loggerFactory.CreateLogger<ChatService>();
    }

    public async Task<bool> AddChatAdministratorAsync(long telegramChatId, int playerId)
    {
        using var context = GetContext();

        // SingleAsync throws when no chat, or more than one, has this Telegram id. The query is
        // tracked, so the Admins change below is saved.
        var chat = await QueryChatSettingsInternal(telegramChatId, context).SingleAsync();
        var player = await context.Players.FindAsync(playerId) ?? throw new ArgumentNullException(nameof(playerId), "Player id not found.");

        // The admin list and the player come from the same context, so an existing admin is the
        // same tracked instance and Contains finds it.
        if (chat.Admins.Contains(player))
            return false;

        chat.Admins.Add(player);
        await context.SaveChangesAsync();

        _cachedChats = null;

        return true;
    }

    public async Task<bool> AddChatAsync(long telegramChatId, string name, string? chatLink)
    {
        using var context = GetContext();

        // Untracked because this read only checks whether the Telegram id is already taken.
        var chat = await context.Chats.AsNoTracking().FirstOrDefaultAsync(ch => ch.TelegramChatId == telegramChatId);
        if (chat is not null) return false;

        chat = new ChatModel()
        {
            TelegramChatId = telegramChatId,
            Name = name,
            ChatLink = chatLink
        };

        await context.Chats.AddAsync(chat);
        await context.SaveChangesAsync();

        _cachedChats = null;

        return true;
    }

    public async Task<List<ChatModel>> GetAllowedChatsAsync(bool useCache = false, int? adminId = null)
    {
        // A cached read filters the full list in memory for one admin. If the cache is empty, the
        // database is queried even when useCache is true.
        if (useCache && _cachedChats is not null)
            return adminId.HasValue
                ? _cachedChats.Where(s => s.Admins.Any(p => p.Id == adminId.Value)).ToList()
                : _cachedChats;

        using var context = GetContext();

        var query = context.Chats.AsNoTracking().Include(s => s.Admins);

        // Only the unfiltered result fills the cache, so the cache keeps holding every chat;
        // results filtered by admin are returned without being stored.
        if (!adminId.HasValue)
        {
            _cachedChats = await query.ToListAsync();
            return _cachedChats;
        }

        return await query.Where(s => s.Admins.Any(p => p.Id == adminId.Value)).ToListAsync();
    }

    /// <summary>
    /// Uses the cached list, so it costs no query once loaded. It falls back to the configured
    /// language when the chat is absent or has no language code.
    /// </summary>
    public async Task<string> GetChatLanguage(long telegramChatId)
        => (await GetAllowedChatsAsync(useCache: true))
            .FirstOrDefault(ch => ch.TelegramChatId == telegramChatId)?.LanguageCode ?? AldenoConfiguration.LanguageCode;

    /// <summary>
    /// When both ids are given, telegramChatId wins and chatId is ignored; with neither, null is
    /// returned without opening a context.
    /// </summary>
    public async Task<ChatModel?> GetChatInfoAsync(long? telegramChatId, int? chatId = null)
    {
        if (telegramChatId is null && chatId is null)
            return null;

        using var context = GetContext();

        var query = context.Chats.AsNoTracking().Include(ch => ch.Admins).Include(ch => ch.LastMessagePlayer);
        return telegramChatId is not null
            ? await query.FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId)
            : await query.FirstOrDefaultAsync(c => c.Id == chatId);
    }

    public async Task MigrateChatAsync(long fromTelegramChatId, long toTelegramChatId, CancellationToken cancellationToken = default)
    {
        if (fromTelegramChatId == toTelegramChatId)
        {
            return;
        }

        using var context = GetContext();
        // Serializable isolation keeps the source and target reads and all rewrites consistent
        // until commit.
        using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

        var sourceChat = await context.Chats
            .Include(ch => ch.PlayersChats).ThenInclude(pc => pc.Player)
            .Include(ch => ch.Admins)
            .FirstOrDefaultAsync(ch => ch.TelegramChatId == fromTelegramChatId, cancellationToken);

        if (sourceChat is null)
        {
            _logger.LogWarning("Unable to migrate from {fromTelegramChatId} to {toTelegramChatId}, source chat not found", fromTelegramChatId, toTelegramChatId);
            // Returning here disposes the transaction uncommitted, so nothing is changed.
            return;
        }

        // Dialogs store the Telegram chat id instead of the chat row id, so they are rewritten in
        // both the rename and the merge case.
        await context.Dialogs.Where(ch => ch.TelegramChatId == fromTelegramChatId)
            .ForEachAsync(ch => ch.TelegramChatId = toTelegramChatId, cancellationToken);

        var targetChat = await context.Chats
            .Include(ch => ch.PlayersChats).ThenInclude(pc => pc.Player)
            .Include(ch => ch.Admins)
            .FirstOrDefaultAsync(ch => ch.TelegramChatId == toTelegramChatId, cancellationToken);

        if (targetChat is null)
        {
            // With no target, the source row only gets the new Telegram id and keeps its database
            // id, so its games, tournaments and links stay attached.
            sourceChat.TelegramChatId = toTelegramChatId;
        }
        else
        {
            // Merge case: admins already on the target are skipped, so each player appears once.
            foreach (var player in sourceChat.Admins)
            {
                if (!targetChat.Admins.Contains(player))
                {
                    targetChat.Admins.Add(player);
                }
            }

            foreach (var playerChat in sourceChat.PlayersChats)
            {
                // Players are compared by instance; both chats load them in one context, so the
                // same player resolves to the same object.
                if (!targetChat.PlayersChats.Any(ch => ch.Player == playerChat.Player))
                {
                    targetChat.PlayersChats.Add(new PlayersChatsModel()
                    {
                        Player = playerChat.Player,
                        Chat = targetChat,
                        LastActivity = playerChat.LastActivity
                    });
                }
            }

            // Games and tournaments point at a chat row by its database id, so they must be moved to the
            // target id before the source row is removed in the same save, or they would be left
            // pointing at a deleted chat.
            await context.Games.Where(g => g.ChatId == sourceChat.Id).ForEachAsync(g => g.ChatId = targetChat.Id, cancellationToken);
            await context.Tournaments.Where(t => t.ChatId == sourceChat.Id).ForEachAsync(t => t.ChatId = targetChat.Id, cancellationToken);

            context.Chats.Remove(sourceChat);
        }

        // Save first, then commit; the cache is cleared only after the commit.
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        _cachedChats = null;
    }

    /// <summary>
    /// Sets each chat's default topic to the topic used most among its 100 newest games by Id. For
    /// example, 60 games in topic 5 and 40 in topic 9 give 5. A chat with no games gets the default
    /// value of the topic id type.
    /// </summary>
    public async Task RecalculateChatDefaultTopicsAsync(CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        var allChats = await context.Chats.ToListAsync(cancellationToken);

        foreach (var chat in allChats)
        {
            var newDefaultTopicId = await context.Games
                .Where(g => g.Chat != null && g.Chat.TelegramChatId == chat.TelegramChatId)
                .OrderByDescending(g => g.Id)
                .Take(100)
                .GroupBy(g => g.TelegramTopicId)
                .Select(gr => new { TelegramTopicId = gr.Key, Count = gr.Count() })
                .OrderByDescending(gr => gr.Count)
                .Select(gr => gr.TelegramTopicId)
                .FirstOrDefaultAsync(cancellationToken);

            if (chat.DefaultTopicId != newDefaultTopicId)
            {
                _logger.LogInformation("Default topic {old} was updated to {new} for chat {chat}", chat.DefaultTopicId, newDefaultTopicId, chat);
            }

            // Assigned on every pass; change tracking writes only the chats whose value differs.
            chat.DefaultTopicId = newDefaultTopicId;
        }

         // One save covers every chat in the loop.
         await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> RemoveChatAdministratorAsync(long telegramChatId, int playerId)
    {
        using var context = GetContext();

        // Same lookup as when adding an admin; throws if the chat is missing.
        var chat = await QueryChatSettingsInternal(telegramChatId, context).SingleAsync();
        var player = await context.Players.FindAsync(playerId) ?? throw new ArgumentNullException(nameof(playerId), "Player id not found.");

        // Relies on the same single context as the add path, so an existing admin is the same
        // tracked instance.
        if (!chat.Admins.Contains(player))
            return false;

        chat.Admins.Remove(player);
        await context.SaveChangesAsync();

        _cachedChats = null;

        return true;
    }

    /// <summary>
    /// Blank or whitespace name and link leave the stored values unchanged, so this call cannot
    /// clear them. SingleAsync throws if the id does not exist.
    /// </summary>
    public async Task<ChatModel> UpdateChatAsync(int chatId, string? name, string? chatLink)
    {
        using var context = GetContext();

        var chat = await context.Chats.SingleAsync(ch => ch.Id == chatId);

        if (!string.IsNullOrWhiteSpace(name))
            chat.Name = name;

        if (!string.IsNullOrWhiteSpace(chatLink))
            chat.ChatLink = chatLink;

        // _now is the base class's clock, so the update time comes from one source.
        chat.UpdateDate = _now();
        await context.SaveChangesAsync();

        _cachedChats = null;

        return chat;
    }

    public async Task UpdateChatLastMessageAsync(TelegramIds confirmationIds, int playerId)
    {
        using var context = GetContext();

        // Tracked so the new message id and player id are saved.
        var chat = await context.Chats
            .FirstOrDefaultAsync(c => c.TelegramChatId == confirmationIds.ChatId);

        if (chat is not null)
        {
            chat.LastMessageId = confirmationIds.MessageId;
            chat.LastMessagePlayerId = playerId;
        }

        // When no chat matches, nothing is tracked as changed and the save writes nothing.
        await context.SaveChangesAsync();
    }

    public async Task<ChatModel> UpdateChatLocationAsync(int chatId, NetTopologySuite.Geometries.Point location, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Admins are included so the returned model carries them for callers.
        var chat = await context.Chats.Include(ch => ch.Admins).FirstOrDefaultAsync(ch => ch.Id == chatId, cancellationToken);

        if (chat is null) throw new ChatNotFoundException(chatId);

        chat.Location = location;
        await context.SaveChangesAsync(cancellationToken);

        _cachedChats = null;

        return chat;
    }

    /// <summary>
    /// Each null argument leaves its setting unchanged. Returns null when no chat has the Telegram
    /// id, and the updated tracked chat otherwise.
    /// </summary>
    public async Task<ChatModel?> UpdateChatSettingsAsync(
        long telegramChatId,
        bool? removeJoinMessages = null, string? languageCode = null,
        TopInterval? topInterval = null, int? topLimit = null)
    {
        using var context = GetContext();
        var chat = await QueryChatSettingsInternal(telegramChatId, context).SingleOrDefaultAsync();
        if (chat is null) return null;

        if (removeJoinMessages is not null) chat.RemoveJoinMessages = removeJoinMessages.Value;
        if (languageCode is not null) chat.LanguageCode = languageCode;
        if (topInterval is not null) chat.TopInterval = topInterval.Value;
        if (topLimit is not null) chat.TopLimit = topLimit.Value;

        await context.SaveChangesAsync();

        _cachedChats = null;

        return chat;
    }

    /// <summary>
    /// A tracked query with Admins loaded, shared by the admin and settings methods; each caller
    /// picks Single or SingleOrDefault.
    /// </summary>
    private static IIncludableQueryable<ChatModel, IList<PlayerModel>> QueryChatSettingsInternal(
        long telegramChatId, TTRatingDB context) => 
            context.Chats
            .Where(s => s.TelegramChatId == telegramChatId)
            .Include(s => s.Admins);

    /// <summary>
    /// Reads the database through GetChatInfoAsync instead of the cache, so admin changes apply at
    /// once.
    /// </summary>
    public async Task<bool> IsChatAdminAsync(int playerId, long telegramChatId)
    {
        var chat = await GetChatInfoAsync(telegramChatId);

        return chat != null && chat.Admins.Any(p => p.Id == playerId);
    }
}
