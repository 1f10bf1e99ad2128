/*
 * Front for the memory cache, used for per-bot, per-chat lookups. Each getter builds a string key
 * from a fixed prefix, the bot type and ids, then under that category's semaphore returns the
 * cached value or runs the caller's provider to fill it. No expiration is set here. The reset
 * method drops the permission, read-only admin and admin keys for a chat but keeps user titles,
 * which IsSameTitle compares without a semaphore.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Runtime;
using Telegram.Bot.Types;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Cache;

public class CacheProvider(IMemoryCache cache) : ICacheProvider
{
    private const string CACHE_PREFIX_BOT_CHAT_PERMISSIONS = "BotChatPermissions";
    private const string CACHE_PREFIX_BOT_CHAT_PLAYER_RATING = "BotChatPlayerRating";
    private const string CACHE_PREFIX_READ_ONLY_ADMINS = "ReadOnlyAdmins";
    private const string CACHE_PREFIX_BOT_CHAT_ADMINS = "ChatAdmins";
    private const string CACHE_PREFIX_ADDRESSES = "Addresses";

    /// <summary>
    /// There is one semaphore per category, not per key, so a slow provider for one chat holds up
    /// lookups for every chat in that category.
    /// </summary>
    private readonly SemaphoreSlim _semaphorePermissions = new(1);
    private readonly SemaphoreSlim _semaphoreAdminsRO = new(1);
    private readonly SemaphoreSlim _semaphoreUserTitles = new(1);
    private readonly SemaphoreSlim _semaphoreAdmins = new(1);
    private readonly SemaphoreSlim _semaphoreAddress = new(1);
    private readonly IMemoryCache _cache = cache;

    public static TimeSpan ChatPermissionsCacheRefreshInterval => TimeSpan.FromDays(1);

    public async Task<bool> GetCustomTitlePermissionsAsync(BotType botType, long chatId, Func<Task<bool>> provider)
    {
        var key = CreateBotChatPermissionsKey(botType, chatId);

        await _semaphorePermissions.WaitAsync();
        try
        {
            // The lock is held across the provider call, so two concurrent misses on the same key
            // run the provider once; the second caller finds the cached value.
            return await _cache.GetOrCreateAsync(key, _ => provider());
        }
        finally
        {
            _semaphorePermissions.Release();
        }
    }

    public async Task<ChatMember[]> GetChatAdminsAsync(BotType botType, long chatId, Func<Task<ChatMember[]>> provider)
    {
        var key = CreateBotChatAdminsKey(botType, chatId);

        await _semaphoreAdmins.WaitAsync();
        try
        {
            // A null cached or provided array comes back as an empty one.
            return await _cache.GetOrCreateAsync(key, _ => provider()) ?? [];
        }
        finally
        {
            _semaphoreAdmins.Release();
        }
    }

    public async Task<string> GetShortAddressAsync(double latitude, double longitude, string language, Func<Task<string>> provider)
    {
        // Interpolation formats the doubles with the current culture: 55.75, 37.62 and "en" give
        // Addresses_55.75_37.62_en, but a comma-decimal culture gives Addresses_55,75_37,62_en.
        var key = CreateShortAddressKey(latitude, longitude, language);

        await _semaphoreAddress.WaitAsync();
        try
        {
            return await _cache.GetOrCreateAsync(key, _ => provider());
        }
        finally
        {
            _semaphoreAddress.Release();
        }
    }

    public async Task<bool> IsReadOnlyAdminAsync(BotType botType, long chatId, long userId, Func<Task<List<long>>> provider)
    {
        var key = CreateReadOnlyAdminsKey(botType, chatId);

        await _semaphoreAdminsRO.WaitAsync();
        List<long>? adminIds;
        try
        {
            // The whole id list is cached per chat, so one provider call serves every user checked
            // in that chat. Contains then runs after the lock is released.
            adminIds = await _cache.GetOrCreateAsync(key, _ => provider());
        }
        finally
        {
            _semaphoreAdminsRO.Release();
        }

        return adminIds!.Contains(userId);
    }

    public bool IsSameTitle(BotType botType, long chatId, long userId, string title)
    {
        var key = CreateBotChatUserTitleKey(botType, chatId, userId);

        // Checking also stores the title. A first call or a changed title writes it and returns
        // false, and a repeat returns true. For example, "Pro" then "Pro" gives false then true,
        // and a following "Ace" gives false.
        if (!_cache.TryGetValue(key, out var currentTitle) || (string)currentTitle! != title)
        {
            _cache.Set(key, title);
            return false;
        }

        return true;
    }

    public async Task ResetUserTitleAsync(BotType botType, long chatId, long userId)
    {
        var key = CreateBotChatUserTitleKey(botType, chatId, userId);

        await _semaphoreUserTitles.WaitAsync();
        // Removing the key makes the next IsSameTitle for this user return false.
        _cache.Remove(key);
        _semaphoreUserTitles.Release();
    }

    public async Task ResetPermissionsCacheAsync(BotType botType, long chatId)
    {
        await _semaphorePermissions.WaitAsync();
        _cache.Remove(CreateBotChatPermissionsKey(botType, chatId));
        _semaphorePermissions.Release();

        await _semaphoreAdminsRO.WaitAsync();
        _cache.Remove(CreateReadOnlyAdminsKey(botType, chatId));
        _semaphoreAdminsRO.Release();

        await _semaphoreAdmins.WaitAsync();
        _cache.Remove(CreateBotChatAdminsKey(botType, chatId));
        _semaphoreAdmins.Release();
    }

    private static string CreateBotChatPermissionsKey(BotType botType, long chatId) => $"{CACHE_PREFIX_BOT_CHAT_PERMISSIONS}_{botType}_{chatId}";
    private static string CreateBotChatAdminsKey(BotType botType, long chatId) => $"{CACHE_PREFIX_BOT_CHAT_ADMINS}_{botType}_{chatId}";
    private static string CreateBotChatUserTitleKey(BotType botType, long chatId, long? userId = null)
    {
        if (!userId.HasValue)
        {
            // Without a user id, the key ends in the underscore that begins every per-user key of
            // that chat.
            return $"{CACHE_PREFIX_BOT_CHAT_PLAYER_RATING}_{botType}_{chatId}_";
        }
        
        return $"{CACHE_PREFIX_BOT_CHAT_PLAYER_RATING}_{botType}_{chatId}_{userId}";
    }

    private static string CreateReadOnlyAdminsKey(BotType botType, long chatId) => $"{CACHE_PREFIX_READ_ONLY_ADMINS}_{botType}_{chatId}";
    private static string CreateShortAddressKey(double latitude, double longitude, string language) => $"{CACHE_PREFIX_ADDRESSES}_{latitude}_{longitude}_{language}";
}
