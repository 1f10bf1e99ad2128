/*
 * Reads and writes player-related rows through an Entity Framework Core context: players,
 * short-lived Telegram login tokens, FCM push tokens, avatar images, per-hand rating history and
 * account-removal requests. Each public method gets its own context from GetContext and disposes
 * it before returning, so any entity it returns is no longer attached to a context. The two public
 * avatar setters share a private static helper that takes an open context, so the lookup and the
 * save run in the same context. FCM tokens are marked inactive instead of being deleted, and
 * adding a token again turns it back on.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.API.Models;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders;

/// <summary>
/// The connection string given to the constructor goes to SqlServicesBase, which supplies
/// GetContext and _utcNow.
/// </summary>
internal class PlayerRepository : SqlServicesBase, IPlayerRepository
{
    private readonly ILogger<PlayerRepository> _logger;

    public PlayerRepository(ILoggerFactory loggerFactory, string connectionString) : base(loggerFactory, connectionString)
    {
        _logger = loggerFactory.CreateLogger<PlayerRepository>();
    }

    /// <summary>
    /// Stores the token with its creation time. GetPlayerByTelegramTokenAsync accepts the token
    /// only within five minutes of that time.
    /// </summary>
    public async Task AddTelegramTokenAsync(int playerId, Guid token)
    {
        using var context = GetContext();
        var tokenModel = new TelegramTokenModel { PlayerId = playerId, Token = token, Created = _utcNow() };
        await context.TelegramTokens.AddAsync(tokenModel);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Each flag adds the matching navigation loads, and the chats flag loads both PlayersChats and
    /// AdminChats. Returns null when no player has the id.
    /// </summary>
    public async Task<PlayerModel?> GetPlayerAsync(int playerId, bool includeHands = false, bool includeChats = false,
        bool includeImages = false, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var playerQueryable = context.Players.AsQueryable();

        if (includeHands)
            playerQueryable = playerQueryable.Include(p => p.Hands);

        if (includeChats)
            playerQueryable = playerQueryable.Include(p => p.PlayersChats).Include(p => p.AdminChats);

        if (includeImages)
            playerQueryable = playerQueryable.Include(p => p.Images);

        // The player is not tracked, but an entity reached through several includes is still built
        // only once.
        return await playerQueryable.AsNoTrackingWithIdentityResolution()
            .FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);
    }

    public async Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // A token is accepted only while Created is strictly later than now minus five minutes.
        // For example, a token created at 12:00:00 is rejected from 12:05:00 on. An unknown or
        // expired token gives null. This load includes PlayersChats but not AdminChats.
        var expiration = _utcNow().AddMinutes(-5);
        return (await context.TelegramTokens.Include(t => t.Player)
            .ThenInclude(p => p.PlayersChats)
            .Include(t => t.Player)
            .ThenInclude(p => p.Hands)
            .Include(t => t.Player)
            .ThenInclude(p => p.Images)
            .FirstOrDefaultAsync(t => t.Token == token && t.Created > expiration, cancellationToken))?.Player;
    }

    public async Task<List<string>> GetFcmTokensAsync(PlayerModel player, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Only tokens that are not marked inactive are returned. EF translates the comparison on
        // the player entity into a key comparison.
        return await context.FcmTokens.Where(t => t.Player == player && !t.IsInactive).Select(t => t.Token)
            .ToListAsync(cancellationToken);
    }

    public async Task SetInactiveFcmTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // An unknown token is ignored without error, and only the first matching row is marked.
        var model = await context.FcmTokens.FirstOrDefaultAsync(t => t.Token == token, cancellationToken);

        if (model == null)
            return;

        model.IsInactive = true;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task SetAvatarImageAsync(int playerId, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var player = await context.Players.FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken)
            ?? throw new PlayerNotFoundException(playerId);

        await SetAvatarImageAsync(context, player, imageName, telegramFileId, cancellationToken);
    }

    public async Task SetAvatarImageAsync(PlayerModel player, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        await SetAvatarImageAsync(context, player, imageName, telegramFileId, cancellationToken);
    }

    /// <summary>
    /// Keeps the player's avatar as a single Avatar row. The first existing row is overwritten, and
    /// a null telegramFileId clears the stored id. When no row exists, a new one is inserted. Only
    /// player.Id is read, so a detached player works.
    /// </summary>
    private static async Task SetAvatarImageAsync(TTRatingDB context, PlayerModel player, Guid imageName, string? telegramFileId, CancellationToken cancellationToken)
    {
        var imageModel = await context.Images.FirstOrDefaultAsync(i => i.PlayerId == player.Id && i.Type == ImageType.Avatar, cancellationToken);
        
        if (imageModel != null)
        {
            imageModel.Name = imageName.ToString();
            imageModel.Updated = _utcNow();
            imageModel.TelegramFileId = telegramFileId;
        }
        else
        {
            imageModel = new ImageModel
            {
                Name = imageName.ToString(),
                PlayerId = player.Id,
                Type = ImageType.Avatar,
                Updated = _utcNow(),
                TelegramFileId = telegramFileId
            };
            await context.AddAsync(imageModel, cancellationToken);
        }
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> ShouldUpdateAvatarAsync(int playerId, string? telegramFileId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        var existingImage = await context.Images
            .AsNoTracking()
            .FirstOrDefaultAsync(i => i.PlayerId == playerId && i.Type == ImageType.Avatar, cancellationToken);

        // Returns true when no avatar exists or the stored file id differs. Two nulls count as
        // equal: with no file id stored and none passed, the result is false.
        return existingImage == null || existingImage.TelegramFileId != telegramFileId;
    }

    public async Task UpdateLastAvatarCheckAsync(int playerId, CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // A missing player is ignored here, whereas UpdatePlayerLocationAsync throws.
        var player = await context.Players.FindAsync(new object[] { playerId }, cancellationToken);
        if (player != null)
        {
            player.LastAvatarCheck = _utcNow();
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<PlayerModel> UpdatePlayerLocationAsync(int playerId, Point location,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        // Throws PlayerNotFoundException for an unknown id. The returned entity is detached once
        // the context is disposed.
        var player = await context.Players.FindAsync(new object[] { playerId }, cancellationToken) ??
                     throw new PlayerNotFoundException(playerId);

        player.Location = location;
        await context.SaveChangesAsync(cancellationToken);
        return player;
    }

    public async Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();

        // Pairs each of the player's hands of the given type with every game, then keeps only the
        // games that are valuable and not qualifying where that hand played on either side. The
        // whole query runs in SQL. Each point is the rating after the game: the side's start
        // rating plus its delta. For example, when the hand is PlayerHand2Id, StartRatingPlayer2
        // is 1500 and RatingDelta2 is -12, the point is 1488 at SubmitDate.
        var ratingPoints = context.Hands
            .Where(hand => hand.PlayerId == playerId && hand.HandType == handType)
            .SelectMany(hand => context.Games, (hand, game) => new { hand, game })
            .Where(h => h.game.IsValuable && !h.game.IsQualifying &&
                        (h.game.PlayerHand1Id == h.hand.Id || h.game.PlayerHand2Id == h.hand.Id))
            .OrderBy(h => h.game.SubmitDate)
            .Select(h => h.game.PlayerHand1Id == h.hand.Id
                ? new RatingPoint(h.game.SubmitDate, h.game.StartRatingPlayer1 + h.game.RatingDelta1)
                : new RatingPoint(h.game.SubmitDate, h.game.StartRatingPlayer2 + h.game.RatingDelta2));

        return await ratingPoints.ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns false only when the player does not exist. A reactivated token, an already active
    /// token and a newly added token all return true.
    /// </summary>
    public async Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken)
    {
        using var context = GetContext();
        var player = await context.Players.Include(p => p.FcmTokens)
            .FirstOrDefaultAsync(p => p.Id == playerId, cancellationToken);

        if (player == null)
            return false;

        // The search covers only this player's loaded tokens, so the same token string on another
        // player still gets a new row here.
        var existingToken = player.FcmTokens.FirstOrDefault(t => t.Token == token);
        if (existingToken != null)
        {
            if (existingToken.IsInactive)
            {
                existingToken.IsInactive = false;
                await context.SaveChangesAsync(cancellationToken);
                _logger.LogDebug("FCM token for player {playerId} was set to active.", playerId);
            }
            else
            {
                _logger.LogDebug("Player {playerId} already has this FCM token specified and active.", playerId);
            }

            return true;
        }

        var fcmToken = new FcmTokenModel { Player = player, Token = token, Created = DateTime.UtcNow };

        player.FcmTokens.Add(fcmToken);
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken)
    {
        using var context = GetContext();
        // Matching rows are marked inactive rather than removed. When nothing matches, nothing is
        // saved and no error is raised.
        await context.FcmTokens.Where(t => t.Player.Id == playerId && t.Token == token)
            .ForEachAsync(t => t.IsInactive = true, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<PlayerModel> UpdateVersionInformationAsync(int userId, Version version,
        CancellationToken cancellationToken)
    {
        using var context = GetContext();
        // Throws PlayerNotFoundException for an unknown id. The version is stored as text, so
        // Version(1, 2, 3) becomes "1.2.3".
        var user = await context.Players.FindAsync([userId], cancellationToken) ??
                   throw new PlayerNotFoundException(userId);
        user.Version = version.ToString();
        await context.SaveChangesAsync(cancellationToken);
        return user;
    }

    public async Task<AccountRemovalStatus> RequestRemoval(string email, string? reason,
        CancellationToken cancellationToken)
    {
        using var context = GetContext();
        // Both checks and the insert run inside one transaction. An early return disposes the
        // transaction without committing, and nothing has been written by then.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        // An existing request for the email is reported first, even if the player account no
        // longer exists.
        if (await context.AccountRemovals.AnyAsync(r => r.Email == email, cancellationToken))
            return AccountRemovalStatus.AlreadyRegistered;

        if (!await context.Players.AnyAsync(p => p.Email == email, cancellationToken))
            return AccountRemovalStatus.AccountNotFound;

        var accountRemoval = new AccountRemovalModel { Email = email, Reason = reason, Created = DateTime.UtcNow };
        await context.AccountRemovals.AddAsync(accountRemoval, cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        // Without this commit, disposing the transaction would roll back the inserted request.
        await transaction.CommitAsync(cancellationToken);

        return AccountRemovalStatus.Registered;
    }
}
