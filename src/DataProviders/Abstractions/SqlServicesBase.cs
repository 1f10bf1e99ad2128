/*
 * Provides a base for SQL-backed services: it opens a new database context on request and offers
 * static helpers that work inside a context the caller passes in. Chats are looked up by Telegram
 * chat id and raise an exception when absent. Hands are fetched or created and saved on demand.
 * ReplacePlayersAsync merges duplicate player records into one replacement by repointing rows in
 * many tables to the replacement and its hands, removing the duplicates, then saving. It refuses
 * the merge when QueryGamesForBoth finds valuable games between the two sides. Two static
 * delegates supply the current local and UTC time.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions
{
    /// <summary>
    /// The logger factory and connection string captured here are reused for the logger and for
    /// every context this class creates.
    /// </summary>
    public abstract class SqlServicesBase(ILoggerFactory loggerFactory, string connectionString)
    {
        private readonly ILogger<SqlServicesBase> _logger = loggerFactory.CreateLogger<SqlServicesBase>();

        public bool IsDebug { get; set; }

        /// <summary>
        /// Each call builds a new context from the stored connection string, so callers do not
        /// share tracked entities. IsDebug is read at call time, so changing it affects only
        /// contexts created afterwards.
        /// </summary>
        internal TTRatingDB GetContext()
        {
            return new TTRatingDB(loggerFactory, connectionString, IsDebug);
        }

        /// <summary>
        /// Takes the first chat whose TelegramChatId matches. When there is none, the
        /// null-coalescing throw raises ChatNotFoundException carrying the searched id instead of
        /// returning null.
        /// </summary>
        internal static async Task<ChatModel> GetChatByTelegramChatIdAsync(
            TTRatingDB context,
            long telegramChatId,
            CancellationToken cancellationToken = default)
        {
            return await context.Chats
                .Where(c => c.TelegramChatId == telegramChatId)
                .FirstOrDefaultAsync(cancellationToken) ?? throw new ChatNotFoundException(telegramChatId);
        }

        /// <summary>
        /// Looks for the single hand of the given type for the player. If there is none, it loads
        /// the player through Find, which also sees entities already tracked, and throws
        /// PlayerNotFoundException when the player is absent. A new hand for an external player
        /// starts rated with the configured qualification points. The save runs at once, so the
        /// caller receives a hand with a database Id. It also commits every other pending change
        /// tracked by the same context.
        /// </summary>
        internal static async Task<HandModel> GetOrCreatePlayerHandAsync(
            TTRatingDB context,
            int playerId,
            HandType handType,
            CancellationToken cancellationToken = default)
        {
            var hand = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == playerId && h.HandType == handType,
                cancellationToken);
            if (hand == null)
            {
                var player = context.Players.Find(playerId) ?? throw new PlayerNotFoundException(playerId);
                hand = new HandModel { Player = player, HandType = handType };
                if (player.IsExternal)
                {
                    hand.QualificationPoints = AldenoConfiguration.EloQualificationPoints;
                    hand.IsRated = true;
                }

                await context.Hands.AddAsync(hand, cancellationToken);
                await context.SaveChangesAsync(cancellationToken);
            }

            return hand;
        }

        internal async Task ReplacePlayersAsync(TTRatingDB context, List<PlayerModel> players,
            PlayerModel replacement, CancellationToken cancellationToken = default)
        {
            // An empty list returns before any query or save runs.
            if (players.Count == 0)
            {
                return;
            }

            // Collects the ids of all hands of all duplicates. This relies on each player's Hands
            // collection already being loaded.
            var removingHandIds = players.SelectMany(p => p.Hands).Select(h => h.Id).ToArray();
            // A valuable game between a duplicate hand and a replacement hand would become a game
            // of the replacement against itself after repointing, so any such game aborts the
            // merge before anything changes. The exception carries the count found.
            var gamesCount = await QueryGamesForBoth(context, replacement, removingHandIds)
                .CountAsync(cancellationToken);
            if (gamesCount > 0)
            {
                throw new MergePlayersException(gamesCount);
            }

            foreach (var removingPlayer in players)
            {
                _logger.LogWarning(
                    $"Discovered duplicated player record: {removingPlayer} against existing {replacement}.");
                // Maps each removed hand id to the replacement's hand of the same type, creating
                // that hand if needed. For example, a duplicate's hand 7 could map to the
                // replacement's hand 3.
                var handMapping = new Dictionary<int, HandModel>(removingPlayer.Hands.Count);
                foreach (var hand in removingPlayer.Hands)
                {
                    var replacementHand =
                        await GetOrCreatePlayerHandAsync(context, replacement.Id, hand.HandType, cancellationToken);
                    handMapping[hand.Id] = replacementHand;
                }

                // The hand is included so its Id can be used as the mapping key. A game whose hand
                // is missing from the loaded Hands collection would make the dictionary lookup
                // throw.
                var games1 = await context.Games.Include(g => g.PlayerHand1)
                    .Where(g => g.PlayerHand1.PlayerId == removingPlayer.Id).ToListAsync(cancellationToken);
                games1.ForEach(g => g.PlayerHand1Id = handMapping[g.PlayerHand1.Id].Id);
                var games2 = await context.Games.Include(g => g.PlayerHand2)
                    .Where(g => g.PlayerHand2.PlayerId == removingPlayer.Id).ToListAsync(cancellationToken);
                games2.ForEach(g => g.PlayerHand2Id = handMapping[g.PlayerHand2.Id].Id);
                (await context.Games.Where(g => g.DiscardedById == removingPlayer.Id)
                    .ToListAsync(cancellationToken)).ForEach(g => g.DiscardedById = replacement.Id);
                (await context.Imports.Include(i => i.Hand).Where(i => i.Hand.PlayerId == removingPlayer.Id)
                    .ToListAsync(cancellationToken)).ForEach(i => i.HandId = handMapping[i.Hand.Id].Id);
                (await context.Imports.Where(i => i.ImportedById == removingPlayer.Id)
                        .ToListAsync(cancellationToken))
                    .ForEach(i => i.ImportedById = replacement.Id);
                (await context.Dialogs.Where(d => d.PlayerId == removingPlayer.Id).ToListAsync(cancellationToken))
                    .ForEach(d =>
                    {
                        // Dialogs taken over from the duplicate are also marked completed.
                        d.PlayerId = replacement.Id;
                        d.IsCompleted = true;
                    });
                (await context.Chats.Where(ch => ch.LastMessagePlayerId == removingPlayer.Id)
                    .ToListAsync(cancellationToken)).ForEach(ch =>
                    ch.LastMessagePlayerId = replacement.Id);
                (await context.Chats.Where(c => c.Admins.Contains(removingPlayer) && !c.Admins.Contains(replacement)).ToListAsync(cancellationToken))
                    .ForEach(s => replacement.AdminChats.Add(s));
                (await context.RefreshTokens.Where(rt => rt.Player == removingPlayer).ToListAsync(cancellationToken))
                    .ForEach(rt => rt.Player = replacement);
                (await context.TelegramTokens.Where(tt => tt.Player == removingPlayer).ToListAsync(cancellationToken))
                    .ForEach(tt => tt.Player = replacement);
                // Holds the token strings the replacement already has. A duplicate's token with
                // the same string is deleted; any other token is moved to the replacement.
                var fcmTokens = await context.FcmTokens.Where(ft => ft.Player == replacement)
                    .Select(ft => ft.Token).ToListAsync(cancellationToken);
                var repetitiveTokens = await context.FcmTokens.Where(ft => ft.Player == removingPlayer)
                    .ToListAsync(cancellationToken);
                foreach (var fcmToken in repetitiveTokens)
                {
                    if (!fcmTokens.Contains(fcmToken.Token))
                    {
                        fcmToken.Player = replacement;
                    }
                    else
                    {
                        context.FcmTokens.Remove(fcmToken);
                    }
                }

                (await context.ExceptionLogs.Where(el => el.Player == removingPlayer)
                        .ToListAsync(cancellationToken))
                    .ForEach(el => el.Player = replacement);
                (await context.Tournaments.Where(t => t.ImportedById == removingPlayer.Id)
                        .ToListAsync(cancellationToken))
                    .ForEach(t => t.ImportedById = replacement.Id);
                (await context.Images.Where(img => img.PlayerId == removingPlayer.Id).ToListAsync(cancellationToken))
                    .ForEach(img => img.PlayerId = replacement.Id);
                (await context.PrivateMessages.Where(pm => pm.SenderId == removingPlayer.Id)
                        .ToListAsync(cancellationToken))
                    .ForEach(pm => pm.SenderId = replacement.Id);
                (await context.PrivateMessages.Where(pm => pm.RecipientId == removingPlayer.Id)
                        .ToListAsync(cancellationToken))
                    .ForEach(
                        pm => pm.RecipientId = replacement.Id);
                var playersChats = await context.Set<PlayersChatsModel>()
                    .Where(pc => pc.PlayersId == removingPlayer.Id).ToListAsync(cancellationToken);
                // Chat membership rows are always removed and re-added under the replacement only
                // when it is not already a member, so a chat both players belonged to does not get
                // a duplicate membership row. Find also sees a row added for an earlier duplicate
                // and not saved yet.
                foreach (var pc in playersChats)
                {
                    if (await context.Set<PlayersChatsModel>().FindAsync([replacement.Id, pc.ChatsId], cancellationToken) == null)
                    {
                        context.Set<PlayersChatsModel>().Add(new PlayersChatsModel
                        {
                            PlayersId = replacement.Id,
                            Player = replacement,
                            ChatsId = pc.ChatsId,
                            Chat = pc.Chat
                        });
                    }

                    context.Set<PlayersChatsModel>().Remove(pc);
                }

                (await context.Chats.Include(ch => ch.Admins)
                    .Where(ch => ch.Admins.Any(a => a.Id == removingPlayer.Id)).ToListAsync(cancellationToken)).ForEach(
                    ch =>
                    {
                        // The duplicate is dropped from the admin list. The replacement is added
                        // only if the loaded list does not already contain it by Id.
                        ch.Admins.Remove(removingPlayer);
                        if (!ch.Admins.Any(a => a.Id == replacement.Id))
                        {
                            ch.Admins.Add(replacement);
                        }
                    });
                // The duplicate is removed only after its references have been repointed in this
                // loop. The final save then commits the whole merge.
                context.Players.Remove(removingPlayer);
            }

            await context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Returns valuable games that have a hand from hand1Ids on one side and one of player2's
        /// hands on the other, in either order. player2's hands are read from the database.
        /// </summary>
        internal static IQueryable<GameModel> QueryGamesForBoth(TTRatingDB context, PlayerModel player2,
            params IEnumerable<int> hand1Ids)
        {
            // This builds an unexecuted subquery, so the filter below is translated into one SQL
            // query. hand1Ids and the replacement's hand ids are both checked against both sides
            // of a game. For example, ids {7} match a game with hands (7, 3) or (3, 7) when hand 3
            // belongs to player2 and the game is valuable.
            var hands = context.Hands.Where(h => h.PlayerId == player2.Id).Select(h => h.Id);
            return context.Games.Where(g =>
                ((hand1Ids.Contains(g.PlayerHand1Id) && hands.Contains(g.PlayerHand2Id)) ||
                 (hand1Ids.Contains(g.PlayerHand2Id) && hands.Contains(g.PlayerHand1Id))) && g.IsValuable);
        }

        /// <summary>
        /// Static delegates that read the local and UTC clocks. Being static, they are shared by
        /// all instances, and code in the same assembly can reassign them.
        /// </summary>
        internal static Func<DateTime> _now = () => DateTime.Now;
        internal static Func<DateTime> _utcNow = () => DateTime.UtcNow;
    }
}
