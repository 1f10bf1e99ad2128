/*
 * Stores and changes table games between pairs of player hands through Entity Framework Core,
 * opening a fresh context from GetContext in each public method and disposing it before returning.
 * A game is registered, confirmed by each side, and then scored by the public
 * UpdateGameRatingAsync overloads. Scoring adds rating deltas, a game count and qualification
 * points to both hands. RevertGameAsync subtracts the same amounts using the same qualification
 * rule, so the increase and decrease paths must stay in step. Read-only queries use
 * AsNoLonger-free tracking (AsNoTracking), and the paged queries write the total row count back
 * into the caller's PageInfo. Limit checks sum recent scores per hand.
 */
using Telegram.Bot.Types;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using System.Linq.Expressions;
using System.Threading.Tasks;

using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders;

/// <summary>
/// Entities returned from public methods come from a context that has already been disposed. Later
/// edits to them are not saved unless a method attaches them again.
/// </summary>
internal class GameRepository : SqlServicesBase, IGameRepository
{
    /// <summary>
    /// Supplies ConfirmTimeout for confirmation expiry and for the default age of pending games,
    /// QualificationTimeout for the head-to-head windows, and DailyScoreLimit for
    /// ValidateGamesLimitAsync.
    /// </summary>
    private readonly AldenoConfiguration _configuration;
    private readonly ILogger<GameRepository> _logger;

    public GameRepository(ILoggerFactory loggerFactory, string connectionString, AldenoConfiguration _aldenoConfiguration) :
        base(loggerFactory, connectionString)
    {
        _configuration = _aldenoConfiguration;
        _logger = loggerFactory.CreateLogger<GameRepository>();
    }

    /// <summary>
    /// Games are sorted by SubmitDate, and Id breaks ties between games submitted at the same
    /// instant, so the order is stable between calls. Hands are loaded but not their players.
    /// </summary>
    public async Task<List<GameModel>> GetAllGamesAsync(TelegramIds confirmationIds)
    {
        using var context = GetContext();
        return await context.Games.With(confirmationIds)
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .OrderBy(g => g.SubmitDate)
            .ThenBy(g => g.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Looks up each side's player and hand, creating them in memory when missing, and inserts
    /// everything in one save. New players and hands reach the database only through the game graph
    /// passed to AddAsync.
    /// </summary>
    public async Task<GameModel> RegisterNewUnconfirmedGameAsync(
        PlayerHand player1, PlayerHand player2, decimal score1, decimal score2,
        bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds,
        long? player1ChatId = null, int? player1MessageId = null,
        long? player2ChatId = null, int? player2MessageId = null)
    {
        // A chat registration carries a MessageId. When confirmationIds is present but has no
        // MessageId, all four private-chat identifiers must be supplied. When confirmationIds is
        // null, this check is skipped.
        if (confirmationIds is { MessageId: null } && (player1ChatId == null || player1MessageId == null || player2ChatId == null || player2MessageId == null))
        {
            throw new ArgumentNullException(nameof(confirmationIds),
                $"Chat based registrations should have valid {nameof(TelegramIds.MessageId)} property.");
        }

        using var context = GetContext();
        // MatchesPlayer prefers an explicit player id and then falls back to Telegram identity. A
        // player that is not found becomes a new, unsaved PlayerModel.
        var user1 = await context.Players.FirstOrDefaultAsync(MatchesPlayer(player1)) ??
            new PlayerModel
            {
                TelegramUserId = player1.TelegramUserId,
                TelegramUsername = player1.TelegramUsername,
                Name = player1.Name,
                LanguageCode = player1.LanguageCode
            };

        // A hand is keyed by player and hand type. When none exists, a new hand is attached to the
        // player object, so EF inserts the player and the hand together.
        var hand1 = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == user1.Id && h.HandType == player1.HandType)
            ?? new HandModel { Player = user1, HandType = player1.HandType };

        var user2 = await context.Players.FirstOrDefaultAsync(MatchesPlayer(player2)) ??
            new PlayerModel
            {
                TelegramUserId = player2.TelegramUserId,
                TelegramUsername = player2.TelegramUsername,
                Name = player2.Name,
                LanguageCode = player2.LanguageCode
            };

        var hand2 = await context.Hands.FirstOrDefaultAsync(h => h.PlayerId == user2.Id && h.HandType == player2.HandType)
            ?? new HandModel { Player = user2, HandType = player2.HandType };
        
        ChatModel? chat = null;
        // Location is taken from the chat only when the game came from a chat. Without
        // confirmationIds, Chat stays null and LastGameLocation is left unchanged.
        if (confirmationIds != null)
        {
            chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.Value.ChatId);
            user1.LastGameLocation = chat.Location;
            user2.LastGameLocation = chat.Location;
        }
        var game = new GameModel
        {
            Chat = chat,
            TelegramMessageId = confirmationIds?.MessageId,
            TelegramTopicId = confirmationIds?.TopicId,
            PlayerHand1 = hand1,
            PlayerHand2 = hand2,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = _now(),
            IsConfirmed1 = isConfirmed1,
            IsConfirmed2 = isConfirmed2,
            Player1ChatId = player1ChatId,
            Player1MessageId = player1MessageId,
            Player2ChatId = player2ChatId,
            Player2MessageId = player2MessageId,
        };
        // When both sides are confirmed at registration, the notification flags are reset here,
        // just as MarkConfirmation resets them when the second confirmation arrives.
        if (game.IsConfirmed())
        {
            game.PlayerHand1.IsInactiveNotificationSent = false;
            game.PlayerHand2.IsInactiveNotificationSent = false;
        }

        // Adding the game cascades to any new players and hands it references. SaveChangesAsync
        // then writes them all in one call.
        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();
        return game;
    }

    /// <summary>
    /// Takes hands that already exist and links them to the game only by Id. Because of this, the
    /// context never attaches the hand objects and does not write changes made to them.
    /// </summary>
    public async Task<GameModel> RegisterNewUnconfirmedGameAsync(HandModel hand1, HandModel hand2,
        decimal score1, decimal score2, bool isConfirmed1, bool isConfirmed2, TelegramIds? confirmationIds = null,
        long? player1ChatId = null, int? player1MessageId = null,
        long? player2ChatId = null, int? player2MessageId = null)
    {
        using var context = GetContext();

        ChatModel? chat = null;
        if (confirmationIds != null)
        {
            chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.Value.ChatId);
            // FindAsync returns tracked players, so the LastGameLocation change is saved. If no
            // player has the hand's PlayerId, the null-forgiving dereference throws
            // NullReferenceException.
            var p1 = await context.Players.FindAsync(hand1.PlayerId);
            p1!.LastGameLocation = chat.Location;
            hand1.Player = p1;
            var p2 = await context.Players.FindAsync(hand2.PlayerId);
            p2!.LastGameLocation = chat.Location;
            hand2.Player = p2;
        }
        var game = new GameModel
        {
            Chat = chat,
            TelegramMessageId = confirmationIds?.MessageId,
            TelegramTopicId = confirmationIds?.TopicId,
            PlayerHand1Id = hand1.Id,
            PlayerHand2Id = hand2.Id,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = _now(),
            IsConfirmed1 = isConfirmed1,
            IsConfirmed2 = isConfirmed2,
            Player1ChatId = player1ChatId,
            Player1MessageId = player1MessageId,
            Player2ChatId = player2ChatId,
            Player2MessageId = player2MessageId
        };

        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();
        // Navigations are set only after saving, so EF does not treat the hands as new entities to
        // insert. The caller still gets a game with both hands filled in.
        game.PlayerHand1 = hand1;
        game.PlayerHand2 = hand2;
        return game;
    }

    /// <summary>
    /// Records a tournament game that is confirmed by both sides at creation. It has equal submit
    /// and confirm times, a required chat context and a tournament id.
    /// </summary>
    public async Task<GameModel> RegisterNewUnconfirmedGameAsync(HandModel hand1, HandModel hand2,
        decimal score1, decimal score2, TelegramIds confirmationIds, int tournamentId)
    {
        using var context = GetContext();

        // A single _now() call gives SubmitDate and ConfirmDate exactly the same value.
        var tournamentDate = _now();
        var chat = await GetChatByTelegramChatIdAsync(context, confirmationIds.ChatId);
        // Attaching before the edits below lets change tracking compare the new LastGameLocation
        // with the attached values and save it. Attaching after the edits would record the edited
        // values as unchanged.
        context.Players.AttachRange(hand1.Player, hand2.Player);

        hand1.Player.LastGameLocation = chat.Location;
        hand2.Player.LastGameLocation = chat.Location;
        var game = new GameModel
        {
            Chat = chat,
            TelegramMessageId = confirmationIds.MessageId,
            TelegramTopicId = confirmationIds.TopicId,
            PlayerHand1Id = hand1.Id,
            PlayerHand2Id = hand2.Id,
            Score1 = score1,
            Score2 = score2,
            SubmitDate = tournamentDate,
            ConfirmDate = tournamentDate,
            IsConfirmed1 = true,
            IsConfirmed2 = true,
            TournamentId = tournamentId
        };
        // The game is confirmed from the start, so the inactivity flags are cleared the same way
        // MarkConfirmation clears them when a game becomes confirmed.
        hand1.IsInactiveNotificationSent = false;
        hand2.IsInactiveNotificationSent = false;

        await context.Games.AddAsync(game);
        await context.SaveChangesAsync();
        game.PlayerHand1 = hand1;
        game.PlayerHand2 = hand2;
        return game;
    }

    /// <summary>
    /// Records one player's confirmation inside a serializable transaction, so the checks and the
    /// flag update cannot interleave with another confirm or discard of the same game. The checks
    /// run in order: missing, discarded, already confirmed, expired. For example, with a 24-hour
    /// ConfirmTimeout, a game submitted 25 hours ago throws GameExpiredException. These exceptions
    /// escape unwrapped, while failures inside the try, including an unknown confirmer, become
    /// GameConfirmationException. Disposing the transaction without a commit rolls it back.
    /// </summary>
    public async Task<GameModel> ConfirmGameAsync(int gameId, int playerId)
    {
        using var context = GetContext();
        using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == gameId);
        if (game == null)
        {
            throw new GameNotFoundException(gameId);
        }
        if (game.IsDiscarded())
        {
            throw new GameDiscardedException(game);
        }
        if (game.IsConfirmed())
        {
            throw new GameAlreadyConfirmedException(game);
        }
        if (_now() - game.SubmitDate > _configuration.ConfirmTimeout)
        {
            throw new GameExpiredException(game);
        }

        try
        {
            MarkConfirmation(playerId, game);
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return game;
        }
        catch (Exception e)
        {
            throw new GameConfirmationException($"Game {game} confirmation failed", e);
        }
    }

    /// <summary>
    /// Hand 2 is checked first, so if both hands belong to the same player, one call sets only
    /// IsConfirmed2. Once both flags are set, ConfirmDate is stamped and both hands' inactivity
    /// flags are cleared.
    /// </summary>
    private static void MarkConfirmation(int playerId, GameModel game)
    {
        if (game.PlayerHand2.PlayerId == playerId)
        {
            game.IsConfirmed2 = true;
        }
        else if (game.PlayerHand1.PlayerId == playerId)
        {
            game.IsConfirmed1 = true;
        }
        else
        {
            throw new Exception($"Unknown confirmer for game {game.Id}: {playerId}.");
        }
        if (game.IsConfirmed())
        {
            game.ConfirmDate = _now();
            game.PlayerHand1.IsInactiveNotificationSent = false;
            game.PlayerHand2.IsInactiveNotificationSent = false;
        }
    }

    /// <summary>
    /// Sets DiscardedById only on games that are not yet fully confirmed; a fully confirmed game
    /// yields null. Any exception also returns null, so callers cannot tell a failed save from a
    /// missing game. A game that is already discarded can be matched again, and its DiscardedById
    /// is overwritten.
    /// </summary>
    public async Task<GameModel?> DiscardGameAsync(int gameId, int playerId)
    {
        using var context = GetContext();
        using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        try
        {
            var game = await context.Games
                .Include(g => g.PlayerHand1)
                .Include(g => g.PlayerHand2)
                .Where(g => !g.IsConfirmed1 || !g.IsConfirmed2)
                .FirstOrDefaultAsync(g => g.Id == gameId);
            if (game == null)
            {
                return null;
            }

            game.DiscardedById = playerId;
            await context.SaveChangesAsync();
            await transaction.CommitAsync();
            return game;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reverts every matched game that is not yet discarded on one shared context and saves once at
    /// the end, so all of them are written together. Reverted games get DiscardedById, so a
    /// repeated call finds nothing.
    /// </summary>
    public async Task<List<GameModel>> RevertGamesAsync(TelegramIds confirmationIds, int playerId)
    {
        using var context = GetContext();

        var games = await context.Games.With(confirmationIds)
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.DiscardedById == null)
            .ToListAsync();
        foreach (var game in games)
        {
            await RevertGameAsync(context, game, playerId);
        }
        await context.SaveChangesAsync();

        return games;
    }

    /// <summary>
    /// Returns null when the game does not exist or is already discarded. Otherwise the game is
    /// reverted and saved.
    /// </summary>
    public async Task<GameModel?> RevertGameAsync(int gameId, int playerId)
    {
        using var context = GetContext();

        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.DiscardedById == null)
            .FirstOrDefaultAsync(g => g.Id == gameId);
        if (game == null)
        {
            return null;
        }

        await RevertGameAsync(context, game, playerId);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>
    /// Only a confirmed game has had deltas and points applied, so only then are rating, game count
    /// and qualification points subtracted. The window queries run before DiscardedById is set and
    /// read the database, not pending changes, so this game is still counted as it was when points
    /// were added. untilDate uses ConfirmDate so the window matches the one used by the increase
    /// path.
    /// </summary>
    private async Task RevertGameAsync(TTRatingDB context, GameModel game, int playerId)
    {
        if (game.IsConfirmed())
        {
            game.PlayerHand1.Rating -= game.RatingDelta1;
            game.PlayerHand2.Rating -= game.RatingDelta2;
            game.PlayerHand1.Games--;
            game.PlayerHand2.Games--;
            var untilDate = game.ConfirmDate ?? _now();
            await DecreaseQualificationPointsAsync(context, game, untilDate);
        }
        // The flags are cleared for unconfirmed games as well, so every reverted game ends up
        // unconfirmed and discarded by playerId.
        game.ConfirmDate = null;
        game.IsConfirmed1 = false;
        game.IsConfirmed2 = false;
        game.DiscardedById = playerId;
    }

    private async Task DecreaseQualificationPointsAsync(TTRatingDB context, GameModel game, DateTime untilDate)
    {
        // The higher score decides the winner. On a tie, hand 2 takes the winner role, which
        // changes only whose wins GetPastNotZeroWinsCountAsync counts.
        if (game.Score1 > game.Score2)
        {
            await DecreaseQualificationPointsAsync(context, game.PlayerHand1, game.PlayerHand2, game.Score1, game.Score2, untilDate);
        }
        else
        {
            await DecreaseQualificationPointsAsync(context, game.PlayerHand2, game.PlayerHand1, game.Score2, game.Score1, untilDate);
        }
    }

    /// <summary>
    /// Mirrors IncreaseQualificationPointsAsync with subtraction. The condition and point functions
    /// must stay identical to that method, or a revert removes a different amount than was granted.
    /// </summary>
    private async Task DecreaseQualificationPointsAsync(TTRatingDB context, HandModel winner, HandModel loser, decimal score1, decimal score2, DateTime untilDate)
    {
        var pastNotZeroWinsCount = await GetPastNotZeroWinsCountAsync(context, winner.Id, loser.Id, untilDate - _configuration.QualificationTimeout, untilDate);
        if (pastNotZeroWinsCount <= (score2 > 0 ? 1 : 0) && (score2 > 0 || HasAnyPastLoss(context, winner.Id, loser.Id, untilDate)))
        {
            if (score1 != score2)
            {
                winner.QualificationPoints -= GetWinnerQualificationPoints(loser, score1, score2);
                loser.QualificationPoints -= GetLoserQualificationPoints(winner, score1, score2);
            }
            else
            {
                winner.QualificationPoints -= GetEqualsQualificationPoints(loser, score1, score2);
                loser.QualificationPoints -= GetEqualsQualificationPoints(winner, score1, score2);
            }
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, there are three alternatives: the group-chat
    /// message (chat, topic and message id), player 1's private message, or player 2's private
    /// message. No order is applied, so the first match is taken as the database returns it.
    /// </summary>
    public async Task<GameModel?> GetGameAsync(TelegramIds confirmationIds)
    {
        using var context = GetContext();
        return await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .FirstOrDefaultAsync(g =>
                g.Chat != null && g.Chat.TelegramChatId == confirmationIds.ChatId && g.TelegramTopicId == confirmationIds.TopicId &&
                    g.TelegramMessageId == confirmationIds.MessageId ||
                g.Player1ChatId == confirmationIds.ChatId && g.Player1MessageId == confirmationIds.MessageId ||
                g.Player2ChatId == confirmationIds.ChatId && g.Player2MessageId == confirmationIds.MessageId);
    }

    public async Task<GameModel?> GetGameAsync(int gameId)
    {
        using var context = GetContext();
        return await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == gameId);
    }

    /// <summary>
    /// Lists a hand's confirmed games, newest ConfirmDate first, with Id as the tie-break so paging
    /// stays stable. The total is counted before paging and written into pageInfo.TotalItems.
    /// </summary>
    public async Task<(List<GameModel> games, ImportModel import)> GetLatestGamesAsync(int handId, PageInfo pageInfo, bool includeImages = true, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        var gamesFilter = context.Games
            .AsNoTracking()
            .Where(g => (g.PlayerHand1Id == handId || g.PlayerHand2Id == handId) && g.IsConfirmed1 && g.IsConfirmed2)
                .OrderByDescending(g => g.ConfirmDate)
                .ThenByDescending(g => g.Id);
        var total = await gamesFilter.CountAsync(cancellationToken);
        IQueryable<GameModel> query = gamesFilter;
        // Without images, only the players are loaded. With images, the longer include path also
        // loads the players on the way.
        if (includeImages)
        {
            query = query
                .Include(g => g.PlayerHand1.Player.Images)
                .Include(g => g.PlayerHand2.Player.Images);
        }
        else
        {
            query = query
                .Include(g => g.PlayerHand1.Player)
                .Include(g => g.PlayerHand2.Player);
        }
        var games = await query.Skip(pageInfo.StartIndex).Take(pageInfo.PageSize).ToListAsync(cancellationToken);
        // The filter without includes is passed on, since the import lookup only needs ConfirmDate
        // values.
        var import = await GetImportAsync(context, gamesFilter, pageInfo, handId, cancellationToken);
        pageInfo.TotalItems = total;

        return (games, import);
    }

    /// <summary>
    /// Finds an import whose Date falls in the time span covered by the page. The span starts after
    /// the last game on the page and ends at the game just before it. For example, with StartIndex
    /// 10 and PageSize 10, start is the ConfirmDate at index 19 and end is the one at index 9. The
    /// first page is open-ended toward the present. A page that runs past the list has start at
    /// MinValue, so it reaches back to the oldest data. Start is exclusive and end inclusive.
    /// </summary>
    private static async Task<ImportModel?> GetImportAsync(TTRatingDB context, IQueryable<GameModel> gamesFilter,
        PageInfo pageInfo, int handId, CancellationToken cancellationToken = default)
    {
        var game = await gamesFilter
            .Skip(pageInfo.StartIndex + pageInfo.PageSize - 1)
            .FirstOrDefaultAsync(cancellationToken);
        var start = game?.ConfirmDate ?? DateTime.MinValue;
        DateTime end;
        if (pageInfo.StartIndex == 0)
        {
            end = DateTime.MaxValue;
        }
        else
        {
            game = await gamesFilter
                .Skip(pageInfo.StartIndex - 1)
                .FirstOrDefaultAsync(cancellationToken);
            end = game?.ConfirmDate ?? DateTime.MaxValue;
        }
        return await context.Imports
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.HandId == handId && start < i.Date && i.Date <= end, cancellationToken);
    }

    /// <summary>
    /// Head-to-head confirmed, not-discarded games up to untilDate, newest first. Take runs on the
    /// ordered query, so at most limit games are returned, 100 by default.
    /// </summary>
    public async Task<List<GameModel>> GetGamesForBothAsync(int hand1Id, int hand2Id, DateTime untilDate, int limit = 100)
    {
        using var context = GetContext();

        return await QueryAllGamesForBoth(context, hand1Id, hand2Id, untilDate: untilDate)
            .Take(limit)
            .Include(g => g.PlayerHand1)
                .ThenInclude(r => r.Player)
            .Include(g => g.PlayerHand2)
                .ThenInclude(r => r.Player)
            .AsNoTracking()
            .ToListAsync();
    }

    /// <summary>
    /// Pages the games selected by QueryGamesForBoth, newest ConfirmDate first, and stores the
    /// unpaged count in pageInfo.TotalItems. Games with equal ConfirmDate have no tie-break.
    /// </summary>
    public async Task<List<GameModel>> GetGamesForBothAsync(int hand1Id, PlayerModel player2, PageInfo pageInfo)
    {
        using var context = GetContext();
        var games = QueryGamesForBoth(context, player2, hand1Id);
        var total = await games.CountAsync();
        var result = await games
            .Include(g => g.PlayerHand1)
                .ThenInclude(h => h.Player)
            .Include(g => g.PlayerHand2)
                .ThenInclude(h => h.Player)
            .AsNoTracking()
            .OrderByDescending(g => g.ConfirmDate)
            .Skip(pageInfo.StartIndex)
            .Take(pageInfo.PageSize)
            .ToListAsync();
        pageInfo.TotalItems = total;

        return result;
    }

    /// <summary>
    /// Matches the pair in either seating. Both date bounds are inclusive and optional, with null
    /// meaning open. The qualification checks share this filter, so changing it changes the points
    /// granted and removed.
    /// </summary>
    private static IQueryable<GameModel> QueryAllGamesForBoth(TTRatingDB context, int hand1Id, int hand2Id,
        DateTime? fromDate = null, DateTime? untilDate = null)
    {
        return context.Games
            .Where(g => (g.PlayerHand1Id == hand1Id && g.PlayerHand2Id == hand2Id || g.PlayerHand1Id == hand2Id && g.PlayerHand2Id == hand1Id) &&
                g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null &&
                (fromDate == null || g.ConfirmDate >= fromDate) &&
                (untilDate == null || g.ConfirmDate <= untilDate))
            .OrderByDescending(g => g.ConfirmDate);
    }

    /// <summary>
    /// All fully confirmed games, oldest confirmation first, including their scores and stored
    /// start ratings.
    /// </summary>
    public async Task<List<GameModel>> GetAllConfirmedGamesAsync()
    {
        using var context = GetContext();
        return await context.Games
            .AsNoTracking()
            .Where(g => g.IsConfirmed1 && g.IsConfirmed2)
            .OrderBy(g => g.ConfirmDate)
            .ToListAsync();
    }

    /// <summary>
    /// Every hand with a confirmed game ends with Games and QualificationPoints at zero. Hands
    /// without confirmed games are not loaded and keep their values. IsRated is not touched.
    /// </summary>
    public async Task ResetConfirmedGamesRatingAsync()
    {
        using var context = GetContext();
        var games = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => g.IsConfirmed1 && g.IsConfirmed2)
            .OrderByDescending(g => g.ConfirmDate)
            .ToListAsync();
        // Latest first, so each hand ends where it stood before its first confirmed game.
        foreach (var game in games)
        {
            // Each game overwrites both hands, so the last write, from the oldest game, decides
            // the restored rating.
            game.IsQualifyingMultiplierApplied = false;
            (game.PlayerHand1.Rating, game.PlayerHand1.Games, game.PlayerHand1.QualificationPoints) = (game.StartRatingPlayer1, 0, 0);
            (game.PlayerHand2.Rating, game.PlayerHand2.Games, game.PlayerHand2.QualificationPoints) = (game.StartRatingPlayer2, 0, 0);
        }
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Pending, not-discarded games submitted at least acceptableTimeSpan ago with ReminderAttempts
    /// at or under the limit. With the defaults, the span is zero and the limit is Int16.MaxValue,
    /// so every pending game qualifies. A one-hour span returns only games submitted an hour or
    /// more ago.
    /// </summary>
    public async Task<List<GameModel>> GetAllUnconfirmedGamesAsync(TimeSpan acceptableTimeSpan = default, short reminderAttempts = Int16.MaxValue)
    {
        using var context = GetContext();
        return await context.Games
            .AsNoTracking()
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .Where(g => (!g.IsConfirmed1 || !g.IsConfirmed2) && g.DiscardedById == null)
            .Where(g => g.SubmitDate <= _now() - acceptableTimeSpan && g.ReminderAttempts <= reminderAttempts)
            .ToListAsync();
    }

    public async Task<List<GameModel>> GetUnconfirmedGamesAsync(int playerId, TimeSpan noOlderThan = default, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // TimeSpan.Zero equals default, so passing zero explicitly also selects ConfirmTimeout. By
        // default, only games that could still be confirmed are returned.
        if (noOlderThan == default)
        {
            noOlderThan = _configuration.ConfirmTimeout;
        }
        return await context.Games.AsNoTracking()
            .Include(g => g.PlayerHand1.Player.Images)
            .Include(g => g.PlayerHand2.Player.Images)
            .Where(g => (!g.IsConfirmed1 || !g.IsConfirmed2) && g.DiscardedById == null)
            .Where(g => g.SubmitDate >= _now() - noOlderThan)
            .Where(g => g.PlayerHand1.PlayerId == playerId || g.PlayerHand2.PlayerId == playerId)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no game matches the message identifiers.
    /// </summary>
    public async Task<GameModel?> UpdateGameRatingAsync(TelegramIds confirmationIds, int rating1, int rating2, int ratingDelta1, int ratingDelta2)
    {
        using var context = GetContext();
        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .SingleOrDefaultAsync(confirmationIds);
        if (game == null)
        {
            return null;
        }

        await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>
    /// Unlike the message-based overload, a missing game throws GameNotFoundException instead of
    /// returning null.
    /// </summary>
    public async Task<GameModel?> UpdateGameRatingAsync(int gameId, int rating1, int rating2, int ratingDelta1, int ratingDelta2)
    {
        using var context = GetContext();
        var game = await context.Games
            .Include(g => g.PlayerHand1)
            .Include(g => g.PlayerHand2)
            .FirstOrDefaultAsync(g => g.Id == gameId)
            ?? throw new GameNotFoundException(gameId);

        await UpdateGameRatingAsync(rating1, rating2, ratingDelta1, ratingDelta2, game, context);
        await context.SaveChangesAsync();

        return game;
    }

    /// <summary>
    /// Adds the delta, the game and the qualification points to the hands' current values, once per
    /// game after confirmation; a recalculation resets the hands first (ResetConfirmedGamesRatingAsync).
    /// </summary>
    private async Task UpdateGameRatingAsync(int rating1, int rating2, int ratingDelta1, int ratingDelta2, GameModel game, TTRatingDB context)
    {
        // The start ratings are kept on the game so ResetConfirmedGamesRatingAsync can restore
        // each hand.
        game.StartRatingPlayer1 = rating1;
        game.StartRatingPlayer2 = rating2;

        // The deltas are kept so RevertGameAsync can subtract exactly what was added.
        game.RatingDelta1 = ratingDelta1;
        game.RatingDelta2 = ratingDelta2;
        game.PlayerHand1.Rating += ratingDelta1;
        game.PlayerHand1.Games++;
        game.PlayerHand2.Rating += ratingDelta2;
        game.PlayerHand2.Games++;

        // This is evaluated before the points below are added, so it shows whether either hand was
        // under the threshold going into this game.
        game.IsQualifying = game.PlayerHand1.QualificationPoints < AldenoConfiguration.EloQualificationPoints || game.PlayerHand2.QualificationPoints < AldenoConfiguration.EloQualificationPoints;
        var untilDate = game.ConfirmDate ?? _now();
        await IncreaseQualificationPointsAsync(context, game, untilDate);
        // IsRated only moves to true here. Reverting a game lowers QualificationPoints but leaves
        // IsRated unchanged.
        if (!game.PlayerHand1.IsRated && game.PlayerHand1.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
        {
            game.PlayerHand1.IsRated = true;
        }
        if (!game.PlayerHand2.IsRated && game.PlayerHand2.QualificationPoints >= AldenoConfiguration.EloQualificationPoints)
        {
            game.PlayerHand2.IsRated = true;
        }
    }

    private async Task IncreaseQualificationPointsAsync(TTRatingDB context, GameModel game, DateTime untilDate)
    {
        if (game.Score1 > game.Score2)
        {
            await IncreaseQualificationPointsAsync(context, game.PlayerHand1, game.PlayerHand2, game.Score1, game.Score2, untilDate);
        }
        else
        {
            await IncreaseQualificationPointsAsync(context, game.PlayerHand2, game.PlayerHand1, game.Score2, game.Score1, untilDate);
        }
    }

    /// <summary>
    /// Grants points only for games that are not repeats within QualificationTimeout. If the loser
    /// scored, for example 3:1, there may be at most one such win in the window, which allows for
    /// this game itself. If the loser scored nothing, for example 3:0, there must be no such win,
    /// and some earlier game must exist in which the loser scored against the winner. A 0:0 draw
    /// takes the second path.
    /// </summary>
    private async Task IncreaseQualificationPointsAsync(TTRatingDB context, HandModel winner, HandModel loser,
        decimal score1, decimal score2, DateTime untilDate)
    {
        var pastNotZeroWinsCount = await GetPastNotZeroWinsCountAsync(context, winner.Id, loser.Id, untilDate - _configuration.QualificationTimeout, untilDate);
        if (pastNotZeroWinsCount <= (score2 > 0 ? 1 : 0) && (score2 > 0 || HasAnyPastLoss(context, winner.Id, loser.Id, untilDate)))
        {

            if (score1 != score2)
            {
                winner.QualificationPoints += GetWinnerQualificationPoints(loser, score1, score2);
                loser.QualificationPoints += GetLoserQualificationPoints(winner, score1, score2);
            }
            else
            {
                winner.QualificationPoints += GetEqualsQualificationPoints(loser, score1, score2);
                loser.QualificationPoints += GetEqualsQualificationPoints(winner, score1, score2);
            }
        }
    }

    /// <summary>
    /// A win over a qualified opponent gives 2 points, or 4 in a long game. A not-qualified
    /// opponent halves this to 1 or 2. GetLoserQualificationPoints and GetEqualsQualificationPoints
    /// use the same scale and differ only in whose status they check.
    /// </summary>
    private static int GetWinnerQualificationPoints(HandModel loser, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);
        if (loser.IsNotQualified())
        {
            return isLongGame ? 2 : 1;
        }
        return isLongGame ? 4 : 2;
    }

    private static int GetLoserQualificationPoints(HandModel winner, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);
        if (winner.IsNotQualified())
        {
            return isLongGame ? 2 : 1;
        }
        return isLongGame ? 4 : 2;
    }

    private static int GetEqualsQualificationPoints(HandModel player, decimal score1, decimal score2)
    {
        var isLongGame = IsLongGame(score1, score2);
        if (player.IsNotQualified())
        {
            return isLongGame ? 2 : 1;
        }
        return isLongGame ? 4 : 2;
    }

    /// <summary>
    /// Long means more than 10 points in total. For example, 6:5 is 11 and counts as long, while
    /// 6:4 is 10 and does not.
    /// </summary>
    private static bool IsLongGame(decimal score1, decimal score2)
    {
        return score1 + score2 > 10;
    }

    /// <summary>
    /// Counts games in the window that hand1 won while hand2 scored above zero, with hand1 in
    /// either seat. Draws and shutouts are not counted.
    /// </summary>
    private static async Task<int> GetPastNotZeroWinsCountAsync(TTRatingDB context, int hand1Id, int hand2Id,
        DateTime fromDate, DateTime untilDate)
    {
        return await QueryAllGamesForBoth(context, hand1Id, hand2Id, fromDate, untilDate)
            .CountAsync(g => g.PlayerHand1Id == hand1Id && g.Score1 > g.Score2 && g.Score2 > 0 ||
                g.PlayerHand2Id == hand1Id && g.Score2 > g.Score1 && g.Score1 > 0);
    }

    /// <summary>
    /// Checks every earlier head-to-head game with no lower date bound. It is true if hand2 scored
    /// above zero in any of them, whether hand1 won or lost. The query runs synchronously through
    /// Any.
    /// </summary>
    private static bool HasAnyPastLoss(TTRatingDB context,
        int hand1Id, int hand2Id, DateTime untilDate)
    {
        return QueryAllGamesForBoth(context, hand1Id, hand2Id, untilDate: untilDate).Any(g =>
            g.PlayerHand1Id == hand1Id && g.Score2 > 0 ||
            g.PlayerHand2Id == hand1Id && g.Score1 > 0);
    }

    /// <summary>
    /// Counts the same games that the paged GetGamesForBothAsync overload returns, without loading
    /// them.
    /// </summary>
    public async Task<int> GetGamesCountForBothAsync(int hand1Id, PlayerModel player2)
    {
        using var context = GetContext();
        var games = QueryGamesForBoth(context, player2, hand1Id);
        return await games.CountAsync();
    }

    /// <summary>
    /// Replaces the group-chat message id and throws KeyNotFoundException when the game is missing.
    /// </summary>
    public async Task UpdateGameMessageIdAsync(int gameId, int messageId)
    {
        using var context = GetContext();
        var game = await context.Games.FindAsync(gameId)
            ?? throw new KeyNotFoundException("Unable to locate specified game.");
        game.TelegramMessageId = messageId;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// A missing game throws ArgumentNullException naming gameId.
    /// </summary>
    public async Task SetQualifyingMultiplierAppliedAsync(int gameId)
    {
        using var context = GetContext();
        using var transaction = await context.Database.BeginTransactionAsync();
        var game = await context.Games.FindAsync(gameId);
        ArgumentNullException.ThrowIfNull(game, nameof(gameId));
        game.IsQualifyingMultiplierApplied = true;
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// True when any confirmed, not-discarded game between the two hands, confirmed within
    /// QualificationTimeout before now, already had the multiplier applied.
    /// </summary>
    public async Task<bool> IsQualifyingMultiplierAppliedAsync(int hand1Id, int hand2Id)
    {
        using var context = GetContext();
        var fromDate = _now() - _configuration.QualificationTimeout;
        return await context.Games
            .AnyAsync(g =>
                (g.PlayerHand1Id == hand1Id && g.PlayerHand2Id == hand2Id || g.PlayerHand1Id == hand2Id && g.PlayerHand2Id == hand1Id) &&
                g.IsConfirmed1 && g.IsConfirmed2 && g.DiscardedById == null && g.ConfirmDate >= fromDate && g.IsQualifyingMultiplierApplied);
    }

    /// <summary>
    /// Compares the most recent valuable game between the pair, which must exist or FirstAsync
    /// throws InvalidOperationException, with the next valuable game in the window where
    /// high400id's delta was nonzero. Returns true when there is no such game or that delta was
    /// negative. For example, a previous +5 for high400id returns false and a previous −5 returns
    /// true.
    /// </summary>
    public async Task<bool> CanIncreaseRating400Async(int high400id, int low400id)
    {
        using var context = GetContext();

        _logger.LogDebug($"Calling CanIncreaseRating400Async({high400id}, {low400id})");

        using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var fromDate = _now() - _configuration.QualificationTimeout;
        var validGame = await context.Games
            .Where(g => (g.PlayerHand1Id == high400id && g.PlayerHand2Id == low400id
                || g.PlayerHand1Id == low400id && g.PlayerHand2Id == high400id) && g.IsValuable)
                .OrderByDescending(g => g.ConfirmDate)
                .ThenByDescending(g => g.Id)
                .FirstAsync();
        // The delta filter always tests high400id's side: RatingDelta1 when it sat in seat 1,
        // RatingDelta2 otherwise. So the game found has a strictly positive or negative delta for
        // that hand.
        var latestGame = await context.Games
            .Where(g => (g.PlayerHand1Id == high400id && g.PlayerHand2Id == low400id && g.RatingDelta1 != 0
                || g.PlayerHand1Id == low400id && g.PlayerHand2Id == high400id && g.RatingDelta2 != 0) && g.IsValuable
                && g.ConfirmDate >= fromDate && g.Id != validGame.Id)
            .OrderByDescending(g => g.ConfirmDate)
            .ThenByDescending(g => g.Id)
            .FirstOrDefaultAsync();

        _logger.LogDebug($"Latest game: {latestGame}");

        if (latestGame == null || (latestGame.PlayerHand1Id == high400id ? latestGame.RatingDelta1 : latestGame.RatingDelta2) < 0)
        {
            _logger.LogDebug("Latest game is null or delta < 0");
            return true;
        }

        _logger.LogDebug("delta > 0");
        return false;
    }

    /// <summary>
    /// Sets SubmitDate and ConfirmDate to the same value, synchronously. Throws
    /// KeyNotFoundException if no game matches.
    /// </summary>
    internal void UpdateDates(TelegramIds confirmationIds, DateTime date)
    {
        using var context = GetContext();
        var game = context.Games
            .FirstOrDefault(confirmationIds)
            ?? throw new KeyNotFoundException("Unable to locate specified game.");
        game.ConfirmDate = game.SubmitDate = date;
        context.SaveChanges();
    }

    /// <summary>
    /// Sums both sides' scores of every game involving the hand that was submitted strictly after
    /// fromDate and not discarded, whether confirmed or not.
    /// </summary>
    public async Task<decimal> GetScoreCountAsync(int handId, DateTime fromDate)
    {
        using var context = GetContext();
        return await GetScoreCountAsync(context, handId, fromDate);
    }

    /// <summary>
    /// Takes the caller's context so ValidateGamesLimitAsync can run both sums on one connection.
    /// </summary>
    internal virtual async Task<decimal> GetScoreCountAsync(TTRatingDB context, int handId, DateTime fromDate)
    {
        return await context.Games.AsNoTracking()
            .Where(g => g.SubmitDate > fromDate && g.DiscardedById == null && (g.PlayerHand1Id == handId || g.PlayerHand2Id == handId))
            .SumAsync(g => g.Score1 + g.Score2);
    }

    /// <summary>
    /// Adds the proposed game's total to each hand's recent total and lists the hands that would go
    /// over DailyScoreLimit. For example, with a limit of 100, a hand with 95 points in the window
    /// and a new 3:4 game reaches 102 and is listed. The window is days×24 hours back from now, not
    /// a calendar day. Returns null when neither hand exceeds the limit.
    /// </summary>
    public async Task<List<int>?> ValidateGamesLimitAsync(int handId1, int handId2, decimal score1, decimal score2, int days = 1)
    {
        using var context = GetContext();
        
        var fromDate = _now().AddDays(-days);
        var scoreCount1 = await GetScoreCountAsync(context, handId1, fromDate) + score1 + score2;
        var scoreCount2 = await GetScoreCountAsync(context, handId2, fromDate) + score1 + score2;
        var result = new List<int>();
        if (scoreCount1 > _configuration.DailyScoreLimit)
        {
            result.Add(handId1);
        }
        if (scoreCount2 > _configuration.DailyScoreLimit)
        {
            result.Add(handId2);
        }
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// Built as an expression so EF can translate it to SQL. A stored id matches directly. When
    /// PlayerId is zero or less, it matches by TelegramUserId if one is given, and otherwise by
    /// username among non-external players only.
    /// </summary>
    internal static Expression<Func<PlayerModel, bool>> MatchesPlayer(PlayerHand player)
    {
        return p => player.PlayerId == p.Id ||
            (player.PlayerId <= 0 && ((player.TelegramUserId != null && p.TelegramUserId == player.TelegramUserId) ||
            (player.TelegramUserId == null && p.TelegramUsername == player.TelegramUsername && p.IsExternal == false)));
    }
}
