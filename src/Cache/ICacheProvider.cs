/*
 * Caches per-chat Telegram data keyed by bot type and chat id, with reset methods, plus short
 * addresses keyed by coordinates and language. Each getter takes a delegate.
 */
using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Cache;

public interface ICacheProvider
{
    Task<bool> GetCustomTitlePermissionsAsync(BotType botType, long chatId, Func<Task<bool>> provider);
    Task<ChatMember[]> GetChatAdminsAsync(BotType botType, long chatId, Func<Task<ChatMember[]>> provider);
    /// <summary>
    /// The delegate yields a list of user ids, while the method answers for a single user.
    /// </summary>
    Task<bool> IsReadOnlyAdminAsync(BotType botType, long chatId, long userId, Func<Task<List<long>>> provider);
    bool IsSameTitle(BotType botType, long chatId, long userId, string title);
    Task ResetPermissionsCacheAsync(BotType botType, long chatId);
    Task ResetUserTitleAsync(BotType botType, long chatId, long userId);
    Task<string> GetShortAddressAsync(double latitude, double longitude, string language, Func<Task<string>> provider);
}
