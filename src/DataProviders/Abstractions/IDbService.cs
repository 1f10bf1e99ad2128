/*
 * Data-access contract covering ratings and rating imports, players and their per-hand-type
 * records, leaderboards, dialogs, tournaments, name search, inactivity tracking, player merging
 * and exception logging. Leaderboard queries come in pairs, keyed either by Telegram chat id
 * (long?) or by internal chat id (int?). GetOrCreate methods resolve a player or hand from a
 * Telegram username or id. Paged queries take a PageInfo, and some return it alongside results in
 * a tuple.
 */
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

public interface IDbService
{
    /// <summary>
    /// Attempts are passed as a short, capping the value at 32767.
    /// </summary>
    Task UpdateReminderAttemptsAsync(int gameId, short reminderAttempts);
    /// <summary>
    /// Besides the new rating and game count, this takes the external system name, its rating and a
    /// profile link, and reports success as a bool; updatedBy defaults to null, so callers may omit
    /// it.
    /// </summary>
    Task<bool> ImportRatingAsync(int handId, int newRating, int newGames, string ratingSystem, int externalRating, string profileLink, PlayerModel updatedBy = null);
    Task UpdateRatingCommentAsync(int handId, string comment);
    Task<PlayerModel> UpdateTelegramUserIdAsync(string telegramUsername, long? telegramUserId, string name, string languageCode);
    Task UpdatePMAllowedStatusAsync(long telegramUserId, bool isPMAllowed);
    Task<HandModel> GetHandAsync(int handId, bool includeHands = false);
    /// <summary>
    /// Location and distance are optional, and including newbies or images is opt-in, defaulting to
    /// false.
    /// </summary>
    Task<TopFull> GetTopAsync(long? telegramChatId, PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false, Point? location = null,
        double? distance = null, CancellationToken cancellationToken = default);
    Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false, Point? location = null,
        double? distance = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a days argument and has no location or distance parameters, unlike GetTopAsync.
    /// </summary>
    Task<TopActive> GetTopActiveAsync(long? telegramChatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default);
    Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
        bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default);
    Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(string telegramUsername);
    /// <summary>
    /// TelegramChatId is nullable here but required in the third GetOrCreatePlayerHandAsync
    /// overload.
    /// </summary>
    Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(long telegramId, string telegramUsername,
        string name, long? telegramChatId, string languageCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Three overloads resolve a hand for a hand type, starting from an internal player id, a
    /// Telegram username, or a full Telegram identity.
    /// </summary>
    Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType,
        CancellationToken cancellationToken = default);
    Task<HandModel> GetOrCreatePlayerHandAsync(string telegramUsername, HandType handType,
        CancellationToken cancellationToken = default);
    Task<HandModel> GetOrCreatePlayerHandAsync(long telegramId, string telegramUsername, string name,
        long telegramChatId, string languageCode, HandType handType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Dialogs are keyed by Telegram ids plus player id; this stores the new message id, command
    /// type and command object as a string, and can also complete the dialog in the same call.
    /// </summary>
    Task UpdateDialogAsync(TelegramIds confirmationIds, int newMessageId, string commandType, string commandObject,
        int playerId, bool completeDialog = false);
    /// <summary>
    /// The player id is nullable here, unlike in the other dialog methods.
    /// </summary>
    Task CompleteDialogAsync(TelegramIds confirmationIds, int? playerId);
    /// <summary>
    /// The result is nullable, so callers must check it before use.
    /// </summary>
    Task<LoadDialogData?> LoadDialogAsync(TelegramIds confirmationIds, int playerId);
    Task<bool> IsAnotherDialogDiscoveredAsync(TelegramIds confirmationIds, int playerId);
    Task<List<DialogModel>> GetExpiredDialogsAsync();
    /// <summary>
    /// Returns the chats together with a PageInfo in one tuple.
    /// </summary>
    Task<(List<TopChats>, PageInfo)> GetTopChatsAsync(PlayerModel player, PageInfo pageInfo);
    
    /// <summary>
    /// The result is nullable, so callers must check it; the URL parameter expects an already
    /// normalized value.
    /// </summary>
    Task<TournamentModel?> RegisterNewTournamentAsync(string normalizedUrl, string name, DateTime tournamentDate, PlayerModel importedBy, bool isFinished, TelegramIds ids);
    Task<List<GameModel>> GetTournamentGamesAsync(int tournamentId);
    Task<List<TournamentModel>> GetUnfinishedTournamentsAsync(bool onlyNotExpired, CancellationToken cancellationToken = default);
    Task<TournamentModel?> UpdateTournamentDataAsync(int tournamentId, TelegramIds? ids = null, bool? isFinished = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns matches and a PageInfo; searchFrom and excludedPlayerIds are optional, and including
    /// chats, images or empty players is opt-in.
    /// </summary>
    Task<(List<SearchPlayerResults>, PageInfo)> SearchByName(string pattern, PageInfo pageInfo, bool includeChats = false,
        bool includeImages = false, bool includeEmptyPlayers = false, Point? searchFrom = null,
        IEnumerable<int>? excludedPlayerIds = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both inactivity queries take a day count and return hand records rather than player models.
    /// </summary>
    Task<List<HandModel>> GetInactivePlayersAsync(int inactiveDays, CancellationToken cancellationToken = default);
    Task<List<HandModel>> GetInactivePlayersWithoutNotificationsAsync(int inactiveNotificationsDays, CancellationToken cancellationToken = default);
    /// <summary>
    /// Qualification points and the inactive notification are both set per hand, by hand id.
    /// </summary>
    Task UpdateQualificationPointsAsync(int handId, int qualificationPoints);
    Task SetInactiveNotification(int handId);
    /// <summary>
    /// MergeFields defaults to false.
    /// </summary>
    Task MergePlayersAsync(int sourcePlayerId, int destinationPlayerId, bool mergeFields = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes an ExceptionLogModel and an optional cancellation token.
    /// </summary>
    Task SaveExceptionLogAsync(ExceptionLogModel log, CancellationToken cancellationToken = default);
}
