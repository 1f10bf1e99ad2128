using FirebaseAdmin.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MimeKit;
using MimeKit.Text;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Types;
using static System.Net.WebRequestMethods;

namespace ALDENO.DataProviders
{
    public partial class DbService : SqlServicesBase, IDbService
    {
        private readonly AldenoConfiguration _aldenoConfiguration;
        private readonly ILogger<DbService> _logger;
        public DbService(ILoggerFactory _loggerFactory, string _connectionString, AldenoConfiguration _aldenoConfiguration)
            : base(_loggerFactory, _connectionString)
        {
            this._aldenoConfiguration = _aldenoConfiguration;
            _logger = _loggerFactory.CreateLogger<DbService>();
        }
        #region import and rating
        public async Task<bool> ImportRatingAsync(int handId, int newRating, int newGames, string ratingSystem, int externalRating, string profileLink, PlayerModel? updatedBy = null)
        {
            using var context = GetContext();
            try
            {
                var hand = await context.Hands.FindAsync(handId);
                // Only an unqualified hand with no rating comment may receive an imported rating;
                // once a comment is set, any further import is rejected.
                if (hand == null || !hand.IsNotQualified() || hand.Comment != null)
                {
                    _logger.LogWarning($"Unexpected attempt to update player hand {hand}");
                    return false;
                }
                // The import record keeps both the old and new rating and game count, so the
                // hand's state before the import stays on record.
                var import = new ImportModel
                {
                    Hand = hand,
                    Date = _now(),
                    OldRating = hand.Rating,
                    NewRating = newRating,
                    OldGames = hand.Games,
                    NewGames = newGames,
                    RatingSystem = ratingSystem,
                    ExternalRating = externalRating,
                    ProfileLink = profileLink,
                    ImportedById = updatedBy?.Id
                };
                await context.Imports.AddAsync(import);
                hand.Rating = newRating;
                hand.Games = newGames;
                // An imported hand counts as qualified by giving it the configured Elo
                // qualification points; the leaderboard queries check QualificationPoints > 0.
                hand.QualificationPoints = AldenoConfiguration.EloQualificationPoints;
                hand.IsRated = true;
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is logged and reported as false instead
                // of being thrown to the caller.
                _logger.LogCritical(ex, "Unable to complete import operation.");
                return false;
            }
            return true;
        }
        public async Task UpdateRatingCommentAsync(int handId, string comment)
        {
            using var context = GetContext();
            var hand = await context.Hands.FindAsync(handId);
            // An unknown hand id is silently ignored; SaveChanges then has nothing to write.
            if (hand != null)
            {
                hand.Comment = comment;
            }
            await context.SaveChangesAsync();
        }
        #endregion
        #region game handling
        public async Task<HandModel> GetHandAsync(int handId, bool includeHands = false)
        {
            using var context = GetContext();
            HandModel? hand;
            if (includeHands)
            {
                // No-tracking with identity resolution lets the hand and its player's hand list
                // share instances without attaching them to the disposed context.
                hand = await context.Hands
                    .Include(p => p.Player.Hands)
                    .AsNoTrackingWithIdentityResolution()
                    .FirstOrDefaultAsync(h => h.Id == handId);
            }
            else
            {
                hand = await context.Hands.FindAsync(handId);
            }
            if (hand == null)
            {
                throw new HandNotFoundException(handId);
            }
            return hand;
        }
        public async Task<List<GameModel>> GetTournamentGamesAsync(int tournamentId)
        {
            using var context = GetContext();
            return await context.Games.Where(g => g.TournamentId == tournamentId)
                .Include(g => g.PlayerHand1)
                    .ThenInclude(h => h.Player)
                .Include(g => g.PlayerHand2)
                    .ThenInclude(h => h.Player)
                .ToListAsync();
        }
        public async Task<List<TournamentModel>> GetUnfinishedTournamentsAsync(bool onlyNotExpired, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            var now = _now();
            return await context.Tournaments
                .Where(t => t.DateTime <= now && !t.IsFinished &&
                    (!onlyNotExpired || EF.Functions.DateDiffDay(t.DateTime, now) <= AldenoConfiguration.TournamentUploadGameResultsMaximumPeriodInDays))
                .Include(t => t.Games)
                    .ThenInclude(g => g.PlayerHand1)
                .Include(t => t.Games)
                    .ThenInclude(g => g.PlayerHand2)
                .ToListAsync(cancellationToken);
        }
        public async Task UpdateReminderAttemptsAsync(int gameId, short reminderAttempts)
        {
            using var context = GetContext();
            var game = await context.Games.FindAsync(gameId) ??
                throw new ArgumentException($"The game with id {gameId} was not found.", nameof(gameId));
            game.ReminderAttempts = reminderAttempts;
            await context.SaveChangesAsync();
        }
        #endregion
        internal List<PlayerModel> GetPlayers()
        {
            using var context = GetContext();
            return context.Players
                .Include(p => p.Hands)
                .Include(p => p.PlayersChats)
                .ToList();
        }

        /// <summary>
        /// Keys on TelegramUserId, where players without one map to 0. ToDictionary throws if more
        /// than one player has no Telegram id. Hands[0] throws for a player with no hands.
        /// </summary>
        internal Dictionary<long, int> GetRatingTable()
        {
            return GetPlayers()
                .Select(p => new KeyValuePair<long, int>(p.TelegramUserId.GetValueOrDefault(), p.Hands[0].Rating))
                .ToDictionary(k => k.Key, v => v.Value);
        }

        public async Task<TopFull> GetTopWithChatIdAsync(int? chatId, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, Point location = null, double? distance = null,
            CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            return await GetTopAsync(context, chatId, pageInfo, targetPlayer, includeNewbies, includeImages, location, distance, cancellationToken);
        }
        /// <summary>
        /// Resolves the Telegram chat id to the internal Chats.Id first; an unknown or null
        /// Telegram chat yields a null chatId, which the query then treats like the overall
        /// leaderboard.
        /// </summary>
        public async Task<TopFull> GetTopAsync(long? telegramChatId, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, Point location = null, double? distance = null,
            CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            int? chatId = await GetChatIdByTelegramChatIdAsync(context, telegramChatId, cancellationToken);
            return await GetTopAsync(context, chatId, pageInfo, targetPlayer, includeNewbies, includeImages, location, distance, cancellationToken);
        }
        private static async Task<int?> GetChatIdByTelegramChatIdAsync(TTRatingDB context, long? telegramChatId, CancellationToken cancellationToken = default)
        {
            return telegramChatId == null ? null : (await context.Chats.FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId, cancellationToken))?.Id;
        }
        /// <summary>
        /// Builds raw SQL by string.Format; page offset is (Page - 1) * ItemsPerPage, so page 3
        /// with 20 items per page gives OFFSET 40 LIMIT 20 and places 41..60.
        /// </summary>
        private static async Task<TopFull> GetTopAsync(TTRatingDB context, int? chatId, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, Point location = null, double? distance = null,
            CancellationToken cancellationToken = default)
        {
            // Player hands are collapsed to one row per player: rating and games take the maximum
            // across hands, and each qualification flag is true if any hand has it. A player is
            // listed only if at least one hand passes the comment check and at least one
            // qualification flag holds.
            const string queryTemplate =
                @"SELECT p.*
FROM
(
    SELECT                 
        players.id            
    FROM
    (
        SELECT players.*
        FROM
        (
            SELECT
                ph.Player_Id AS Id,
                MAX(ph.Rating) AS Rating,
                MAX(ph.Games) AS Games,
                SUM(ph.IsJuniorQualificationByBirth) > 0 AS IsJuniorByBirth,
                SUM(ph.IsQualifiedByRating) > 0 AS IsQualifiedByRatingPreviously,
                SUM(ph.QualificationPoints > 0) > 0 AS IsQualifiedByGameHistory,
                SUM(ph.Comment NOT LIKE 'Статус российского клуба%') > 0 AS IsNotRussianClub
            FROM
                Hands AS ph
            GROUP BY ph.Player_Id
        ) AS players
        WHERE IsNotRussianClub AND (IsQualifiedByRatingPreviously OR IsQualifiedByGameHistory OR IsJuniorByBirth)
    ) AS player
    INNER JOIN {0} (players.Id, players.Rating, players.Games) ON 1=1";
            // Without newbies a listed player must have some contact channel: a Telegram chat, a
            // phone or an email.
            string queryClosure =
@") AS p
    INNER JOIN Players AS pl ON p.id = pl.Id
    WHERE
        pl.TelegramChatId IS NOT NULL OR
        pl.Phone IS NOT NULL OR
        pl.Email IS NOT NULL
    ORDER BY id
    OFFSET {0} LIMIT {1}",
                querySelect =
@") AS p
    INNER JOIN Players AS pl ON p.id = pl.Id
    WHERE
        CASE WHEN TelegramChatId = (SELECT TelegramChatId FROM Chats WHERE Id = {3}) THEN TRUE ELSE pl.Phone IS NOT NULL OR pl.Email IS NOT NULL END
    ORDER BY id
    OFFSET {0} LIMIT {1}",
                queryDistanceTemplate =
@"SELECT aldeno.id
FROM
(
SELECT p.*
FROM
(
    SELECT                 
        players.id            
    FROM
    (
        SELECT players.*
        FROM
        (
            SELECT
                ph.Player_Id AS Id,
                MAX(ph.Rating) AS Rating,
                MAX(ph.Games) AS Games,
                SUM(ph.IsJuniorQualificationByBirth) > 0 AS IsJuniorByBirth,
                SUM(ph.IsQualifiedByRating) > 0 AS IsQualifiedByRatingPreviously,
                SUM(ph.QualificationPoints > 0) > 0 AS IsQualifiedByGameHistory,
                SUM(ph.Comment NOT LIKE 'Статус российского клуба%') > 0 AS IsNotRussianClub
            FROM
                Hands AS ph
            INNER JOIN
                Players AS pl
                ON ph.Player_Id = pl.Id
            WHERE pl.Location IS NOT NULL AND ST_DISTANCE_SPHERE(pl.Location, ST_GeomFromText('{0}')) <= {1}
            GROUP BY ph.Player_Id
        ) AS players
        WHERE IsNotRussianClub AND (IsQualifiedByRatingPreviously OR IsQualifiedByGameHistory OR IsJuniorByBirth)
    ) AS player
    INNER JOIN GetExtendedTop (players.Id, players.Rating, players.Games) ON 1=1";
            var queryDistanceClosure =
@") AS p
INNER JOIN Players AS pl
ON p.id = pl.Id
) AS aldeno
INNER JOIN Players AS pl ON aldeno.id = pl.Id
ORDER BY id
OFFSET {0} LIMIT {1}";
            string query;
            // The distance filter applies only when both a location and a distance are given;
            // otherwise the chat-based queries are used and includeNewbies picks the table
            // function.
            if (location == null || distance == null)
            {
                if (!includeNewbies)
                {
                    string chatTable = $"GetTopChatExcluded({(chatId == null ? "NULL" : $"{chatId}")})";
                    query = string.Format(queryTemplate, chatTable) + string.Format(queryClosure, (pageInfo.Page - 1) * pageInfo.ItemsPerPage, pageInfo.ItemsPerPage);
                }
                else
                {
                    string chatTable = $"GetExtendedTopChatExcluded({(chatId == null ? "NULL" : $"{chatId}")})";
                    // querySelect takes the chat id as its fourth argument {3}; the third argument
                    // is passed but querySelect has no {2} placeholder.
                    query = string.Format(queryTemplate, chatTable) + string.Format(querySelect, (pageInfo.Page - 1) * pageInfo.ItemsPerPage, pageInfo.ItemsPerPage, chatTable, chatId == null ? "NULL" : $"{chatId}");
                }
            }
            else
            {
                query = string.Format(queryDistanceTemplate, location, distance) +
                    string.Format(queryDistanceClosure, (pageInfo.Page - 1) * pageInfo.ItemsPerPage, pageInfo.ItemsPerPage);
            }
            var items = await context.BestPlayers.FromSqlRaw(query).ToListAsync(cancellationToken);
            // Places are numbered continuously across pages, starting one past the rows skipped by
            // earlier pages.
            var places = Enumerable.Range((pageInfo.Page - 1) * pageInfo.ItemsPerPage + 1, items.Count).ToList();
            return new TopFull
            {

                Items = [.. items.Zip(places).Select(t => (t.First.Player.Hands[0], t.Second))],
                Top = places[0],
                Bottom = places[^1],
                Current = targetPlayer.IsEmpty ?
                    null :
                    items.FirstOrDefault(t => t.Player.Id == targetPlayer.Id)?.Player.Hands[0]
            };
        }
        public async Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            return await GetTopActiveAsync(context, chatId, days, pageInfo, targetPlayer, includeNewbies, includeImages, cancellationToken);
        }
        public async Task<TopActive> GetTopActiveAsync(long? telegramChatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            int? chatId = await GetChatIdByTelegramChatIdAsync(context, telegramChatId, cancellationToken);
            return await GetTopActiveAsync(context, chatId, days, pageInfo, targetPlayer, includeNewbies, includeImages, cancellationToken);
        }
        private static async Task<TopActive> GetTopActiveAsync(TTRatingDB context, int? chatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies, bool includeImages, CancellationToken cancellationToken = default)
        {
            // Delta is the sum of NetScore over the player's games within the last {1} days, from
            // the hands that pass the filter substituted for {0}. Players are ranked by Delta and
            // capped at TopLimitOnTraffic before paging, so pages beyond the cap come back empty.
            // Ties are broken by how complete the player's Telegram identity is, then by Id.
            const string queryTemplate =
            @"SELECT p.*
FROM
(
SELECT
        players.Id AS Id,
        (SELECT CAST(SUM(NetScore) AS SIGNED) AS Delta
        FROM
        (
            SELECT hhh.Rating, hhh.PreviousRating, g.Id, hhh.NetScore, g.DateTime
                FROM Games AS g
                INNER JOIN 
{0}
                    AS hhh
                    ON hhh.Games = g.Id
        ) AS hh
        where hh.DateTime >= NOW() - INTERVAL {1} DAY) AS Delta
    FROM
        Players AS players
    ORDER BY Delta DESC, Id LIMIT {2}) AS hha
INNER JOIN Hands ON hha.id = Hands.Player_Id
INNER JOIN Players AS p ON hha.id = p.Id
ORDER BY Delta DESC, p.TelegramUsername IS NOT NULL DESC, p.TelegramUserId IS NOT NULL DESC, LENGTH(p.TelegramUsername) DESC, p.Id
OFFSET {3} LIMIT {4}
";
            string chatTable, query;
            if (!includeNewbies)
            {
                // The filter text is placed directly after "INNER JOIN", so it must read as a
                // table followed by its WHERE clause.
                chatTable = $"Hands WHERE IsNotRussianClub AND (QualificationPoints > 0 OR IsQualifiedByRating OR IsJuniorQualificationByBirth)";
                query = string.Format(queryTemplate, chatTable, days, AldenoConfiguration.TopLimitOnTraffic,
                    (pageInfo.Page - 1) * pageInfo.ItemsPerPage, pageInfo.ItemsPerPage);
            }
            else
            {
                chatTable = "Hands WHERE IsNotRussianClub";
                query = string.Format(queryTemplate, chatTable, days, AldenoConfiguration.TopLimitOnTraffic,
                    (pageInfo.Page - 1) * pageInfo.ItemsPerPage, pageInfo.ItemsPerPage);
            }
            var full = await context.BestPlayers.FromSqlRaw(query).ToListAsync(cancellationToken);
            // DeltaSum adds the same per-hand deltas for the same period, using the same
            // TopLimitOnTraffic cap, so it totals only the top entries shown by the ranking.
            int deltaSum = await context.BestPlayers.FromSqlRaw(@$"SELECT hhh.Id
            , CAST(SUM(NetScore) AS SIGNED) AS Delta
    FROM Games AS g
    INNER JOIN 
        {chatTable}
            AS hhh
    ON hhh.Games = g.Id
    where g.DateTime >= NOW() - INTERVAL {days} DAY
    GROUP BY Id
    ORDER BY Delta DESC LIMIT {AldenoConfiguration.TopLimitOnTraffic}").SumAsync(i => i.Delta, cancellationToken);
            var places = Enumerable.Range((pageInfo.Page - 1) * pageInfo.ItemsPerPage + 1, full.Count).ToList();
            return new TopActive
            {
                Items = [.. full.Zip(places).Select(t => (t.First.Player.Hands[0], t.First.Delta, t.Second))],
                Top = 1,
                Bottom = full[^1].Delta,
                DeltaSum = deltaSum,
                Current = targetPlayer.IsEmpty ?
                    null :
                    full.FirstOrDefault(t => t.Player.Id == targetPlayer.Id)?.Player.Hands[0]
            };
        }
        public async Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(string telegramUserName)
        {
            using var context = GetContext();
            return await GetOrCreateUserByTelegramUsernameAsync(context, telegramUserName);
        }
        private static async Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(TTRatingDB context, string telegramUserName)
        {
            if (string.IsNullOrEmpty(telegramUserName))
            {
                throw new ArgumentException($"'{nameof(telegramUserName)}' cannot be null or empty.", nameof(telegramUserName));
            }

            // The lookup is untracked, so SaveChanges persists only a newly added player; an
            // existing one is returned without any write.
            var player = await context.Players.Include(p => p.Hands).AsNoTrackingWithIdentityResolution().FirstOrDefaultAsync(p => p.TelegramUsername == telegramUserName);
            if (player == null)
            {
                player = new PlayerModel { TelegramUsername = telegramUserName };
                await context.Players.AddAsync(player);
            }
            await context.SaveChangesAsync();

            return player;
        }
        public async Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(long telegramId, string telegramUsername, string name, long? telegramChatId,
            string? languageCode, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            // Serializable isolation keeps the chat lookup and creation, the player upsert and the
            // duplicate cleanup as one unit, so that concurrent updates from the same user do not
            // each insert a row.
            using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            var player = await GetOrCreateUserByTelegramIdAsync(context, telegramId, telegramUsername, name, telegramChatId, languageCode, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return player;
        }
        private async Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(TTRatingDB context, long telegramId, string? telegramUsername, string name, long? telegramChatId,
            string? languageCode, CancellationToken cancellationToken = default)
        {
            int? chatId = null;
            if (telegramChatId != null)
            {
                chatId = await GetChatIdByTelegramChatIdAsync(context, telegramChatId, cancellationToken);
                // A Telegram chat seen for the first time gets a Chats row with an empty name and
                // empty rules. It is saved immediately so that its generated Id can be stored on
                // the player.
                if (chatId == null)
                {
                    var now = _now();
                    ChatModel chat = new()
                    {
                        TelegramChatId = telegramChatId.Value,
                        WasCreated = now,
                        WasUpdated = now,
                        Name = "",
                        Rules = ""
                    };
                    await context.AddAsync(chat, cancellationToken);
                    await context.SaveChangesAsync(cancellationToken);
                    chatId = chat.Id;
                }
            }
            var player = await context.Players
                .FirstOrDefaultAsync(p => p.TelegramUserId == telegramId, cancellationToken);
            if (player == null)
            {
                player = new();
                context.Players.Add(player);
            }
            // Profile fields are overwritten on every call, including with null username or
            // language, so the latest Telegram data always wins.
            player.TelegramUserId = telegramId;
            player.LanguageCode = languageCode;
            player.TelegramUsername = telegramUsername;
            player.TelegramName = name;
            player.TelegramChatId = chatId;
            await context.SaveChangesAsync(cancellationToken);

            // Must run after the player is saved. Other non-external players keeping this username
            // lose it, which leaves a username on a single Telegram user.
            await EmptyDuplicatedUsernamesAsync(telegramUsername, context, telegramId);

            // Profiles created earlier by username alone (no Telegram id) are merged into this
            // player.
            await RemoveDuplicatedPlayersAsync(context, telegramUsername, player, cancellationToken);

            return player;
        }
        public async Task<HandModel> GetOrCreatePlayerHandAsync(long telegramId, string telegramUsername, string name, long telegramChatId,
            string? languageCode, ALDENO.Types.HandType handType, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            var player = await GetOrCreateUserByTelegramIdAsync(context, telegramId, telegramUsername, name, telegramChatId, languageCode, cancellationToken);
            var hand = await GetOrCreatePlayerHandAsync(context, player.Id, handType, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return hand;
        }
        public async Task<HandModel> GetOrCreatePlayerHandAsync(int playerId, HandType handType, 
            CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            return await GetOrCreatePlayerHandAsync(context, playerId, handType, cancellationToken);
        }
        public async Task<HandModel> GetOrCreatePlayerHandAsync(string telegramUsername, ALDENO.Types.HandType handType, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            // Uses the default isolation level, unlike the Telegram-id overloads, which use
            // Serializable.
            using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            var player = await GetOrCreateUserByTelegramUsernameAsync(context, telegramUsername);
            var hand = await GetOrCreatePlayerHandAsync(context, player.Id, handType, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return hand;
        }
        private static async Task EmptyDuplicatedUsernamesAsync(string telegramUsername, TTRatingDB context, long telegramId)
        {
            // handle case duplicated usernames (single player case)
            if (!string.IsNullOrWhiteSpace(telegramUsername))
            {
                await context.Players
                    .Where(p => p.TelegramUserId != telegramId && p.TelegramUsername == telegramUsername && !p.IsExternal)
                    .ForEachAsync(p => p.TelegramUsername = null);
                await context.SaveChangesAsync();
            }
        }
        private async Task RemoveDuplicatedPlayersAsync(TTRatingDB context, string? telegramUsername, PlayerModel player, 
            CancellationToken cancellationToken = default)
        {
            // Only a null username causes an early return; an empty string still runs the
            // duplicate query.
            if (telegramUsername == null)
            {
                return;
            }
            var duplicates = await context.Players.Include(p => p.Hands)
                .Where(p => p.Id != player.Id && p.TelegramUserId == null && p.TelegramUsername == telegramUsername && !p.IsExternal)
                .ToListAsync(cancellationToken);
            // Merging is refused if any duplicate has played games, because those results would
            // otherwise be moved or lost; the exception rolls back the surrounding transaction.
            if (duplicates.Any(p => p.Hands.Any(h => h.Games != 0)))
            {
                throw new InvalidOperationException($"Unable to remove duplicates for {player}: candidates for removing should not have any completed games (potential database inconsistency).");
            }
            await ReplacePlayersAsync(context, duplicates, player, cancellationToken);
        }
    }
}
