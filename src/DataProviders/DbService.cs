/*
 * Reads and writes the rating database through Entity Framework Core contexts from GetContext,
 * opening one per public method and disposing it on return. Imports of external ratings are
 * recorded as ImportModel rows and copied onto the hand in a single save. Read methods return
 * hands, tournament games and tops, loading navigation properties eagerly because the context is
 * gone afterwards. Get-or-create methods resolve a player by Telegram id or username and then a
 * hand, wrapping the steps in a transaction on one context so the lookup, insert and commit happen
 * together.
 */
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
        /// <summary>
        /// Injected configuration instance kept for other members; the import below reads a static
        /// configuration value instead.
        /// </summary>
        private readonly AldenoConfiguration _aldenoConfiguration;
        private readonly ILogger<DbService> _logger;
        public DbService(ILoggerFactory _loggerFactory, string _connectionString, AldenoConfiguration _aldenoConfiguration)
            : base(_loggerFactory, _connectionString)
        {
            this._aldenoConfiguration = _aldenoConfiguration;
            _logger = _loggerFactory.CreateLogger<DbService>();
        }
        #region import and rating
        /// <summary>
        /// Returns false, without throwing, when the hand is missing, does not satisfy
        /// IsNotQualified, already has a comment, or when any step throws; returns true only after
        /// the import row and the hand changes are saved together.
        /// </summary>
        public async Task<bool> ImportRatingAsync(int handId, int newRating, int newGames, string ratingSystem, int externalRating, string profileLink, PlayerModel? updatedBy = null)
        {
            using var context = GetContext();
            try
            {
                var hand = await context.Hands.FindAsync(handId);
                if (hand == null || !hand.IsNotQualified() || hand.Comment != null)
                {
                    // When the id does not exist, hand is null here, so the message shows no hand
                    // details.
                    _logger.LogWarning($"Unexpected attempt to update player hand {hand}");
                    return false;
                }
                // OldRating and OldGames are read from the hand before the assignments below
                // overwrite it; moving those assignments above this block would make the old and
                // new values equal.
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
                // The hand was loaded with FindAsync and is tracked, so these assignments and the
                // added import are written by the single SaveChangesAsync call.
                hand.Rating = newRating;
                hand.Games = newGames;
                // Qualification points are set to a fixed value from the configuration type, not
                // accumulated.
                hand.QualificationPoints = AldenoConfiguration.EloQualificationPoints;
                hand.IsRated = true;
                await context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Unable to complete import operation.");
                return false;
            }
            return true;
        }
        /// <summary>
        /// An unknown hand id is ignored: nothing is changed and the save writes nothing.
        /// </summary>
        public async Task UpdateRatingCommentAsync(int handId, string comment)
        {
            using var context = GetContext();
            var hand = await context.Hands.FindAsync(handId);
            if (hand != null)
            {
                hand.Comment = comment;
            }
            await context.SaveChangesAsync();
        }
        #endregion
        #region game handling
        /// <summary>
        /// Throws HandNotFoundException instead of returning null, so callers always get a hand.
        /// </summary>
        public async Task<HandModel> GetHandAsync(int handId, bool includeHands = false)
        {
            using var context = GetContext();
            HandModel? hand;
            if (includeHands)
            {
                // Loads the hand's player and all of that player's hands without tracking;
                // identity resolution makes the same hand instance appear in the player's Hands
                // list.
                hand = await context.Hands
                    .Include(p => p.Player.Hands)
                    .AsNoTrackingWithIdentityResolution()
                    .FirstOrDefaultAsync(h => h.Id == handId);
            }
            else
            {
                // Without includeHands the navigation properties are not loaded.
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
            // Both hands of every game and their players are included, since the context is
            // disposed before the caller reads them.
            return await context.Games.Where(g => g.TournamentId == tournamentId)
                .Include(g => g.PlayerHand1)
                    .ThenInclude(h => h.Player)
                .Include(g => g.PlayerHand2)
                    .ThenInclude(h => h.Player)
                .ToListAsync();
        }
        public async Task<List<TournamentModel>> GetUnfinishedTournamentsAsync(bool onlyNotExpired, CancellationToken cancellationToken = default)
        {
            return await GetNotFinishedTournaments(onlyNotExpired, cancellationToken);
        }
        public async Task UpdateReminderAttemptsAsync(int gameId, short reminderAttempts)
        {
            using var context = GetContext();
            // A missing game raises ArgumentException naming gameId rather than returning
            // silently.
            var game = await context.Games.FindAsync(gameId) ??
                throw new ArgumentException($"The game with id {gameId} was not found.", nameof(gameId));
            game.ReminderAttempts = reminderAttempts;
            await context.SaveChangesAsync();
        }
        #endregion
        /// <summary>
        /// Loads every player with hands and chats in one synchronous query.
        /// </summary>
        internal List<PlayerModel> GetPlayers()
        {
            using var context = GetContext();
            return context.Players
                .Include(p => p.Hands)
                .Include(p => p.PlayersChats)
                .ToList();
        }

        /// <summary>
        /// Each player's key is its Telegram id, or 0 when that id is null, and the value is the
        /// rating of its first hand. ToDictionary throws when two players map to the same key, and
        /// Hands[0] throws for a player with no hands.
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
            return await GetTopFullAsync(location, distance, chatId, context, includeNewbies, includeImages, cancellationToken, targetPlayer, pageInfo);
        }
        /// <summary>
        /// Unlike GetTopWithChatIdAsync, the chat is given as a Telegram chat id and translated to
        /// the internal id first.
        /// </summary>
        public async Task<TopFull> GetTopAsync(long? telegramChatId, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, Point location = null, double? distance = null,
            CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            int? chatId = await GetChatIdByTelegramChatIdAsync(context, telegramChatId, cancellationToken);
            return await GetTopFullAsync(location, distance, chatId, context, includeNewbies, includeImages, cancellationToken, targetPlayer, pageInfo);
        }
        /// <summary>
        /// Yields null both when telegramChatId is null and when no chat has that Telegram id.
        /// </summary>
        private static async Task<int?> GetChatIdByTelegramChatIdAsync(TTRatingDB context, long? telegramChatId, CancellationToken cancellationToken = default)
        {
            return telegramChatId == null ? null : (await context.Chats.FirstOrDefaultAsync(c => c.TelegramChatId == telegramChatId, cancellationToken))?.Id;
        }
        public async Task<TopActive> GetTopActiveWithChatIdAsync(int? chatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            return await GetTopActiveHandsAsync(chatId, days, pageInfo, includeImages, targetPlayer, includeNewbies, cancellationToken);
        }
        public async Task<TopActive> GetTopActiveAsync(long? telegramChatId, int days, PageInfo pageInfo, PlayerModel targetPlayer,
            bool includeNewbies = false, bool includeImages = false, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            int? chatId = await GetChatIdByTelegramChatIdAsync(context, telegramChatId, cancellationToken);
            return await GetTopActiveHandsAsync(chatId, days, pageInfo, includeImages, targetPlayer, includeNewbies, cancellationToken);
        }
        public async Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(string telegramUserName)
        {
            using var context = GetContext();
            return await GetOrCreateUserByTelegramUsernameAsync(context, telegramUserName);
        }
        /// <summary>
        /// Throws ArgumentException on a null or empty username. An existing player is returned
        /// untracked with its hands; otherwise a new player is added, and the save assigns its Id,
        /// which callers use right after.
        /// </summary>
        private static async Task<PlayerModel> GetOrCreateUserByTelegramUsernameAsync(TTRatingDB context, string telegramUserName)
        {
            if (string.IsNullOrEmpty(telegramUserName))
            {
                throw new ArgumentException($"'{nameof(telegramUserName)}' cannot be null or empty.", nameof(telegramUserName));
            }

            var player = await context.Players.Include(p => p.Hands).AsNoTrackingWithIdentityResolution().FirstOrDefaultAsync(p => p.TelegramUsername == telegramUserName);
            if (player == null)
            {
                player = new PlayerModel { TelegramUsername = telegramUserName };
                await context.Players.AddAsync(player);
            }
            // Runs in both branches; for an existing untracked player it writes nothing.
            await context.SaveChangesAsync();

            return player;
        }
        public async Task<PlayerModel> GetOrCreateUserByTelegramIdAsync(long telegramId, string telegramUsername, string name, long? telegramChatId,
            string? languageCode, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            // Serializable isolation keeps the user lookup and insert from interleaving with
            // another transaction running the same get-or-create.
            using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            var player = await GetCreateUserAsync(telegramId, telegramUsername, name, languageCode, telegramChatId, context, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return player;
        }
        /// <summary>
        /// User and hand are created on one context inside one serializable transaction; if either
        /// step throws, the transaction is disposed without commit and rolled back.
        /// </summary>
        public async Task<HandModel> GetOrCreatePlayerHandAsync(long telegramId, string telegramUsername, string name, long telegramChatId,
            string? languageCode, HandType handType, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);
            var player = await GetCreateUserAsync(telegramId, telegramUsername, name, languageCode, telegramChatId, context, cancellationToken);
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
        public async Task<HandModel> GetOrCreatePlayerHandAsync(string telegramUsername, HandType handType, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            // Uses the default isolation level, unlike the Telegram-id overloads above.
            using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            var player = await GetOrCreateUserByTelegramUsernameAsync(context, telegramUsername);
            var hand = await GetOrCreatePlayerHandAsync(context, player.Id, handType, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return hand;
        }
        /// <summary>
        /// Keeps a username on a single non-external player: any other player holding it under a
        /// different Telegram id loses it. Null, empty or whitespace usernames are skipped.
        /// </summary>
        private static async Task EmptyDuplicatedUsernamesAsync(string telegramUsername, TTRatingDB context, long telegramId)
        {
            // handle case duplicated usernames (single player case)
            if (!string.IsNullOrWhiteSpace(telegramUsername))
            {
                // ForEachAsync loads the matching players as tracked entities, so clearing the
                // property here is persisted by the next save.
                await context.Players
                    .Where(p => p.TelegramUserId != telegramId && p.TelegramUsername == telegramUsername && !p.IsExternal)
                    .ForEachAsync(p => p.TelegramUsername = null);
                await context.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Targets only players with no Telegram id that share the username and are not external; a
        /// null username does nothing.
        /// </summary>
        private async Task RemoveDuplicatedPlayersAsync(TTRatingDB context, string? telegramUsername, PlayerModel player, 
            CancellationToken cancellationToken = default)
        {
            if (telegramUsername == null)
            {
                return;
            }
            var duplicates = await context.Players.Include(p => p.Hands)
                .Where(p => p.Id != player.Id && p.TelegramUserId == null && p.TelegramUsername == telegramUsername && !p.IsExternal)
                .ToListAsync(cancellationToken);
            // Replacement is refused when any candidate hand has played games, so only unused
            // placeholder players are replaced.
            if (duplicates.Any(p => p.Hands.Any(h => h.Games != 0)))
            {
                throw new InvalidOperationException($"Unable to remove duplicates for {player}: candidates for removing should not have any completed games (potential database inconsistency).");
            }
            // The candidate list, which can be empty, is handed to ReplacePlayersAsync with the
            // surviving player.
            await ReplacePlayersAsync(context, duplicates, player, cancellationToken);
        }
    }
}
