/*
 * Manages chats and their administrators: adding chats and admins, reading chat info and language,
 * checking admin rights, migrating a chat between Telegram chat ids, and updating name, link,
 * location, settings and last message. Lookups mix Telegram chat ids (long) with internal chat ids
 * (int).
 */
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions;

public interface IChatService
{
    Task<bool> AddChatAdministratorAsync(long telegramChatId, int playerId);
    Task<bool> AddChatAsync(long telegramChatId, string name, string chatLink);
    Task<List<ChatModel>> GetAllowedChatsAsync(bool useCache = false, int? adminId = null);
    Task<ChatModel> GetChatInfoAsync(long? telegramChatId, int? chatId = null);
    /// <summary>
    /// Returns a nullable string, so callers must handle null.
    /// </summary>
    Task<string?> GetChatLanguage(long telegramChatId);
    Task<bool> IsChatAdminAsync(int playerId, long telegramChatId);
    Task MigrateChatAsync(long fromTelegramChatId, long toTelegramChatId, CancellationToken cancellationToken = default);
    Task RecalculateChatDefaultTopicsAsync(CancellationToken cancellationToken = default);
    Task<bool> RemoveChatAdministratorAsync(long telegramChatId, int playerId);
    /// <summary>
    /// Name and chatLink are nullable here but required in AddChatAsync.
    /// </summary>
    Task<ChatModel> UpdateChatAsync(int chatId, string? name, string? chatLink);
    Task UpdateChatLastMessageAsync(TelegramIds confirmationIds, int playerId);
    Task<ChatModel> UpdateChatLocationAsync(int chatId, Point location, CancellationToken cancellationToken = default);
    Task<ChatModel> UpdateChatSettingsAsync(long telegramChatId, bool? removeJoinMessages = null, string? languageCode = null, TopInterval? topInterval = null, int? topLimit = null);
}
