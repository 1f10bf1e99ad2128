/*
 * Reads and updates players and hands that are linked to RTTF profiles through the base class's
 * database contexts. Each public method opens its own context and disposes it before returning, so
 * the entities it returns are detached. Hand lookup and profile confirmation run inside a
 * transaction. If an exception escapes before the commit, disposing the transaction rolls back
 * every write made under it. Confirmation finds a player by RTTF id and a confirmation string. It
 * then hands all external players with the same RTTF id to ReplacePlayersAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders
{
    /// <summary>
    /// An implementation of <see cref="IRttfRepository"/> interface that works with MySQL Db for the server
    /// </summary>
    internal class RttfRepository : SqlServicesBase, IRttfRepository
    {
        private readonly ILogger<RttfRepository> _logger;
        public RttfRepository(ILoggerFactory loggerFactory, string connectionString)
            : base(loggerFactory, connectionString)
        {
            _logger = loggerFactory.CreateLogger<RttfRepository>();
        }

        public async Task<HandModel> GetOrCreateRttfPlayerHandAsync(int rttfUserId, HandType handType, string name, CancellationToken cancellationToken = default)
        {
            // The player lookup and the hand lookup share this context and transaction, so both
            // take effect together or not at all.
            using var context = GetContext();
            using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

            var player = await GetOrCreateUserByRttfIdAsync(context, rttfUserId, name, cancellationToken);
            var hand = await GetOrCreatePlayerHandAsync(context, player.Id, handType, cancellationToken);

            // Commit comes only after both steps succeed.
            await transaction.CommitAsync(cancellationToken);
            return hand;
        }

        /// <summary>
        /// Only players whose RTTF profile is confirmed match. An unconfirmed player with the same
        /// RttfUserId is ignored, and a new external player is created beside it.
        /// </summary>
        private static async Task<PlayerModel> GetOrCreateUserByRttfIdAsync(TTRatingDB context, int rttfUserId, string name, CancellationToken cancellationToken = default)
        {
            // Try to find the user with the given RttfUserId
            var player = await context.Players
                .Include(p => p.Hands)
                .AsNoTrackingWithIdentityResolution()
                .FirstOrDefaultAsync(p => p.IsRttfProfileConfirmed && p.RttfUserId == rttfUserId, cancellationToken: cancellationToken);

            // If the user is not found, create a new user with the given RttfUserId and name
            if (player is null)
            {
                // A new player keeps Id 0 until SaveChangesAsync below. After that, the caller
                // reads player.Id to find or create the hand.
                player = new PlayerModel
                {
                    Name = name,
                    RttfUsername = name,
                    RttfUserId = rttfUserId,
                    IsRttfProfileConfirmed = true,
                    UseRttfName = true,
                    IsExternal = true,
                };
                await context.Players.AddAsync(player, cancellationToken);
            }

            // The found player is loaded without tracking, so this save writes only a newly added
            // player.
            await context.SaveChangesAsync(cancellationToken);

            return player;
        }

        public async Task<PlayerModel> UpdateRttfProfileAsync(int playerId, int? rttfUserId = null, string? rttfUserName = null, bool? useRttfName = null)
        {
            using var context = GetContext();

            // FindAsync returns a tracked entity, so the field changes below are saved by
            // SaveChangesAsync.
            var player = await context.Players.FindAsync(playerId)
                ?? throw new PlayerNotFoundException(playerId);

            if (rttfUserId.HasValue)
            {
                // Switching to a different RTTF id clears the confirmation. Sending the same id
                // leaves it as it was.
                if (player.RttfUserId != rttfUserId)
                {
                    player.IsRttfProfileConfirmed = false;
                }
                player.RttfUserId = rttfUserId;
            }
            // A null, empty or whitespace name leaves the stored username unchanged.
            if (!string.IsNullOrWhiteSpace(rttfUserName))
            {
                player.RttfUsername = rttfUserName;
            }
            if (useRttfName.HasValue)
            {
                player.UseRttfName = useRttfName.Value;
                // This runs after the username update. For example, rttfUserName "abc" with
                // useRttfName true sets CustomName to "abc".
                player.CustomName = useRttfName.Value ? player.RttfUsername : player.Name;
            }

            await context.SaveChangesAsync();

            return player;
        }

        public async Task<HandModel> UpdateHandAsync(HandModel hand, int? externalTournamentsCount = null)
        {
            using var context = GetContext();

            // Only hand.Id is read from the argument. Other fields on the passed hand are not
            // saved.
            var dbHand = await context.Hands.FindAsync(hand.Id)
                ?? throw new HandNotFoundException(hand.Id);

            if (externalTournamentsCount.HasValue)
            {
                dbHand.ExternalTournamentsCount = externalTournamentsCount.Value;
            }

            await context.SaveChangesAsync();

            return dbHand;
        }

        public async Task<PlayerModel?> ConfirmRttfProfileAsync(int rttfUserId, string confirmation, CancellationToken cancellationToken = default)
        {
            using var context = GetContext();
            // Serializable isolation keeps the lookup, the confirmation and the duplicate handling
            // in one consistent view.
            using var transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

            // The match holds only when the player's Telegram user id, as text, equals
            // confirmation. A null TelegramUserId never matches, and more than one match throws.
            var player = await context.Players
                .Include(p => p.Hands)
                .SingleOrDefaultAsync(p => p.TelegramUserId.ToString() == confirmation && p.RttfUserId == rttfUserId, cancellationToken: cancellationToken);

            if (player is null)
            {
                // Returning here disposes the transaction without committing, so nothing is
                // written.
                return null;
            }

            player.IsRttfProfileConfirmed = true;

            await RemoveDuplicatedExternalsAsync(context, player, cancellationToken);

            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return player;
        }

        private async Task RemoveDuplicatedExternalsAsync(TTRatingDB context, PlayerModel player, CancellationToken cancellationToken = default)
        {
            // The query selects every external player with the same RttfUserId, and their hands
            // are loaded for ReplacePlayersAsync.
            var duplicatedPlayers = await context.Players
                .Include(p => p.Hands)
                .Where(p => p.RttfUserId == player.RttfUserId && p.IsExternal)
                .ToListAsync(cancellationToken);

            await ReplacePlayersAsync(context, duplicatedPlayers, player, cancellationToken);
        }
    }
}
