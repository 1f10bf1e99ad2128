/*
 * Gives a Telegram group member an administrator custom title that shows their highest rating
 * among the configured hand types. The bot promotes the member to a minimal administrator first if
 * needed. UpdateCustomTitleAsync runs only for group chats (negative ids) where the bot may
 * promote and restrict members, a per-chat fact kept in the cache. It serializes work per chat
 * through semaphores in a shared dictionary and skips players whose rated hands are all at the
 * start rating, whose title is unchanged, or who are read-only administrators. When promotion hits
 * the chat's admin limit, deleted accounts and up to three random title-only administrators are
 * demoted before a retry.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using ALDENO.Cache;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Services.Abstractions;
using ALDENO.Translations;

namespace ALDENO.Actions
{
    /// <summary>
    /// One instance shares its per-chat semaphores among all its callers, so concurrent updates for
    /// the same chat through this instance run one at a time.
    /// </summary>
    public class CustomTitle
    {
        readonly ITelegramBotClient client;
        readonly IPlayerService playerService;
        private readonly ILogger<CustomTitle> _logger;
        private readonly ICacheProvider _cache;
        private readonly BotSettings _botSettings;

        /// <summary>
        /// Used only to shuffle candidate indexes when picking administrators to demote.
        /// </summary>
        private readonly Random _random;
        /// <summary>
        /// Holds one semaphore per chat id, created on first use and removed once no caller holds
        /// or awaits it.
        /// </summary>
        private readonly ConcurrentDictionary<long, SemaphoreSlim> _locks;

        public CustomTitle(ILogger<CustomTitle> logger, ITelegramBotClient botClient, ICacheProvider cache, IPlayerService playerService, BotSettings botSettings)
        {
            client = botClient;
            this.playerService = playerService;
            _logger = logger;
            _cache = cache;
            _botSettings = botSettings;
            _random = new Random();
            _locks = new ConcurrentDictionary<long, SemaphoreSlim>();
        }

        /// <summary>
        /// Returns before loading the player when the chat id is null or the chat does not allow
        /// custom titles, then hands the loaded player to the overload below.
        /// </summary>
        public virtual async Task UpdateCustomTitleAsync(long? chatId, int playerId, CancellationToken cancellationToken)
        {
            if (chatId == null || !await IsCustomTitleAllowedAsync(chatId.Value, cancellationToken)) { return; }

            var player = await playerService.GetPlayerAsync(playerId, true, false, false, default);

            await UpdateCustomTitleAsync(chatId.Value, player, cancellationToken);
        }

        public virtual async Task UpdateCustomTitleAsync(long chatId, PlayerModel player, CancellationToken cancellationToken)
        {
            if (!await IsCustomTitleAllowedAsync(chatId, cancellationToken)) { return; }

            // The title is set on a Telegram user, so a player with no linked user cannot get one.
            if (!player.TelegramUserId.HasValue)
            {
                _logger.LogError($"Player {player} has no TelegramUserId!");
                return;
            }

            SemaphoreSlim semaphore;
            while (true)
            {
                // Under contention the factory may run more than once, but the dictionary keeps a
                // single semaphore per chat, and every caller waits on that stored one.
                semaphore = _locks.GetOrAdd(chatId, (long k) => new SemaphoreSlim(1, 1));
                await semaphore.WaitAsync(cancellationToken);
                // A semaphore dropped from the dictionary after this caller fetched it no longer
                // guards the chat, so it is given back and the chat's current one is taken.
                lock (_locks)
                {
                    if (_locks.TryGetValue(chatId, out var current) && current == semaphore)
                        break;
                }
                semaphore.Release();
            }
            try
            {
                // Example: hands rated 1200 and 1350 in RatingSet with a start rating of 1200 pass
                // the check below and give the title "1350" plus the rating name. Hands all at
                // 1200, or no hand in the set, return with no change.
                var rating = player.Hands.Where(r => _botSettings.RatingSet.Contains(r.HandType));
                if (!rating.Any() || rating.All(r => r.Rating == _botSettings.Configuration.StartRatingElo)) { return; }

                string title = GenerateCustomTitle(rating);

                // The short-circuit skips the read-only administrator lookup when the cached title
                // already matches.
                if (IsCustomTitleAlreadyUsed(chatId, player.TelegramUserId.Value, title) || await IsRestrictedToChangeCustomTitleAsync(chatId, player.TelegramUserId.Value, cancellationToken))
                {
                    return;
                }

                // Uses the cached administrator list, so a player who is already an administrator
                // is not promoted again. A failed promotion ends the update, because the title
                // call that follows needs the player to be an administrator.
                if (!(await GetAdminsAsync(chatId, cancellationToken)).Any(adm => player.TelegramUserId == adm.User.Id))
                {
                    try
                    {
                        await PromoteChatMemberAsync(chatId, player, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning($"Unable to promote {player}: {ex.Message}");
                        return;
                    }
                }

                try
                {
                    // A failure here is logged and swallowed, so the caller always returns
                    // normally past this point.
                    await client.SetChatAdministratorCustomTitle(chatId, player.TelegramUserId.Value, title, cancellationToken);
                    _logger.LogInformation($"New custom title for {player}: {title}");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning($"Unable to change a title for {player}: {ex.Message}");
                }
            }
            finally
            {
                semaphore.Release();
                // A count of 1 after release means no other caller holds or awaits this semaphore,
                // so the entry is dropped to keep the dictionary from growing with every chat
                // seen. The check and the removal hold the lock of the check above, so a caller that
                // took this semaphore in between finds it gone and takes a new one.
                lock (_locks)
                {
                    if (semaphore.CurrentCount == 1)
                        _locks.TryRemove(chatId, out _);
                }
            }
        }

        /// <summary>
        /// Promotes with the second permission flag true and every other flag false.
        /// </summary>
        internal async Task PromoteChatMemberAsync(long chatId, PlayerModel player, CancellationToken cancellationToken)
        {
            try
            {
                await client.PromoteChatMember(chatId, player.TelegramUserId!.Value,
                    false, true, false, false, false, false, false, false, false,
                    false, false, false, false, false, false, false, false, false,
                    cancellationToken);
            }
            catch (ApiRequestException ex)
            {
                // Only a 400 error carrying ADMINS_TOO_MUCH is handled here. Every other API error
                // is rethrown, and the caller logs it and abandons the update.
                if (ex.ErrorCode == 400 && ex.Message.Contains("ADMINS_TOO_MUCH"))
                {
                    _logger.LogInformation($"Unable to promote {player}: {ex.Message}. Trying to demote random user.");

                    var admins = await client.GetChatAdministrators(chatId, cancellationToken: cancellationToken);
                    var chat = await client.GetChat(chatId, cancellationToken);
                    var permissions = chat.Permissions;

                    // Administrators with an empty first name are treated as deleted accounts.
                    // Each one is restricted to the chat's default permissions and has its cached
                    // title reset.
                    var deletedAccounts = admins.Where(m => string.IsNullOrEmpty(m.User.FirstName));
                    foreach (var deleted in deletedAccounts)
                    {
                        _logger.LogInformation($"Demoting Deleted account {deleted.User.Id}");
                        await client.RestrictChatMember(chatId, deleted.User.Id, permissions, false, cancellationToken: cancellationToken);
                        await _cache.ResetUserTitleAsync(_botSettings.Type, chatId, deleted.User.Id);
                    }

                    // Filter admins that have only "Custom Title" rights
                    var editableAdmins = admins.Where(m => !string.IsNullOrEmpty(m.User.FirstName)).Where(m => JustCustomTitle(m, permissions));
                    int size = editableAdmins.Count();

                    // Select random users based on the number of added admins
                    var randomIndexes = Enumerable.Range(0, size).OrderBy(_ => _random.Next()).Take(3).ToArray();
                    for (int i = 0; i < randomIndexes.Length; i++)
                    {
                        var admin = editableAdmins.ElementAt(randomIndexes[i]);
                        _logger.LogInformation($"Demoting random user {admin.User.FullName()} ({admin.User.Id}, @{admin.User.Username}) from chat {chatId}.");
                        await client.RestrictChatMember(chatId, admin.User.Id, permissions, false, cancellationToken: cancellationToken);
                        await _cache.ResetUserTitleAsync(_botSettings.Type, chatId, admin.User.Id);
                    }

                    // This retry is not caught here, so a second failure propagates to the caller.
                    await client.PromoteChatMember(chatId, player.TelegramUserId!.Value,
                                                   false, true, false, false, false, false, false, false, false,
                                                   false, false, false, false, false, false, false, false, false,
                                                   cancellationToken);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Matches administrators the bot can edit who have can-manage-chat rights and whose
        /// change-info, pin and topic rights equal the chat defaults. They must also lack delete,
        /// restrict, video-chat, promote and edit-message rights and not be anonymous.
        /// </summary>
        static bool JustCustomTitle(ChatMember member, ChatPermissions permissions) =>
            member is ChatMemberAdministrator admin && admin.CanBeEdited &&
                     admin.CanChangeInfo == permissions.CanChangeInfo && !admin.CanDeleteMessages &&
                     !admin.CanRestrictMembers && admin.CanPinMessages == permissions.CanPinMessages && admin.CanManageTopics == permissions.CanManageTopics &&
                     !admin.CanManageVideoChats &&
                     !admin.IsAnonymous && !admin.CanPromoteMembers && !admin.CanEditMessages && admin.CanManageChat;

        /// <summary>
        /// The cache calls the factory to build the chat's read-only administrator list when it has
        /// none stored.
        /// </summary>
        private async Task<bool> IsRestrictedToChangeCustomTitleAsync(long chatId, long userId, CancellationToken cancellationToken)
        {
            return await _cache.IsReadOnlyAdminAsync(_botSettings.Type, chatId, userId, () => GetReadOnlyAdminsAsync(chatId, cancellationToken));
        }

        private bool IsCustomTitleAlreadyUsed(long chatId, long userId, string title)
        {
            return _cache.IsSameTitle(_botSettings.Type, chatId, userId, title);
        }

        private async Task<bool> IsCustomTitleAllowedAsync(long chatId, CancellationToken cancellationToken)
        {
            // Positive ids are private chats, which have no administrators or titles.
            if (chatId > 0) { return false; }

            return await _cache.GetCustomTitlePermissionsAsync(_botSettings.Type, chatId, () => CheckCustomTitlePermissionsAsync(chatId, cancellationToken));
        }

        private async Task<bool> CheckCustomTitlePermissionsAsync(long chatId, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Obtaining chat {chatId} permissions.");

            // The bot must be an administrator with both promote and restrict rights, since the
            // promotion and demotion paths use both.
            bool isAllowed = await client.GetChatMember(chatId, client.BotId, cancellationToken) is ChatMemberAdministrator administrator && administrator.CanPromoteMembers && administrator.CanRestrictMembers;

            _logger.LogInformation($"Chat {chatId} is {(isAllowed ? "" : "NOT ")}permitted to set Custom titles for bot id {client.BotId}.");
            return isAllowed;
        }

        /// <summary>
        /// Owners and administrators the bot cannot edit count as read-only, because their titles
        /// cannot be set through the bot.
        /// </summary>
        private async Task<List<long>> GetReadOnlyAdminsAsync(long chatId, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Obtaining chat {chatId} administrators.");

            List<long> readOnlyUserIds = new();
            var admins = await GetAdminsAsync(chatId, cancellationToken);

            foreach (ChatMember member in admins)
            {
                var title = ExtractCustomTitle(member);
                var sameTitle = _cache.IsSameTitle(_botSettings.Type, chatId, member.User.Id, title);

                // Every administrator that fails this test is skipped, so the list holds only
                // owners and non-editable administrators.
                if (!(member is ChatMemberOwner || (member is ChatMemberAdministrator admin && !admin.CanBeEdited))) { continue; }

                _logger.LogInformation($"{member.User} is R/O admin.");
                readOnlyUserIds.Add(member.User.Id);
            }

            return readOnlyUserIds;
        }

        private async Task<ChatMember[]> GetAdminsAsync(long chatId, CancellationToken cancellationToken)
        {
            // The administrator list comes from the cache, and the API is called only when the
            // cache invokes the factory.
            return await _cache.GetChatAdminsAsync(_botSettings.Type, chatId, () => client.GetChatAdministrators(chatId, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns custom title or <c>null</c>.
        /// </summary>
        private static string? ExtractCustomTitle(ChatMember member)
        {
            // Owners and administrators each carry their own CustomTitle property, so each type is
            // checked on its own.
            if (member is ChatMemberOwner owner)
            {
                return owner.CustomTitle;
            }
            if (member is ChatMemberAdministrator admin)
            {
                return admin.CustomTitle;
            }
            return null;
        }

        internal string GenerateCustomTitle(IEnumerable<HandModel> playerRatingSet)
        {
            // Takes the highest rating among the given hands and appends the localized rating
            // name. For example, ratings 1280 and 1350 give "1350" followed by that name.
            return $"{playerRatingSet.Max(r => r.Rating)} {_botSettings.RatingName(new Translation())}";
        }
    }
}
