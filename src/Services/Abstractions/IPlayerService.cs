using Microsoft.AspNetCore.Http;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services.Abstractions;

/// <summary>
/// Service-level player contract. It mirrors IPlayerRepository and adds MergePlayersAsync.
/// </summary>
public interface IPlayerService
{
    Task AddTelegramTokenAsync(int playerId, Guid token);

    Task<PlayerModel?> GetPlayerAsync(int playerId, bool includeHands = false, bool includeChats = false,
        bool includeImages = false, CancellationToken cancellationToken = default);

    Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default);

    Task<List<string>> GetFcmTokensAsync(PlayerModel player, CancellationToken cancellationToken = default);
    
    Task SetInactiveFcmTokenAsync(string token, CancellationToken cancellationToken = default);

    Task SetAvatarImageAsync(PlayerModel player, Guid imageName, string? telegramFileId = null,
        CancellationToken cancellationToken = default);

    Task SetAvatarImageAsync(int playerId, Guid imageName, string? telegramFileId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if the player's avatar should be updated based on the Telegram file ID
    /// </summary>
    /// <param name="playerId">The player ID</param>
    /// <param name="telegramFileId">The current Telegram file ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if the avatar should be updated</returns>
    Task<bool> ShouldUpdateAvatarAsync(int playerId, string telegramFileId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates the last avatar check timestamp
    /// </summary>
    /// <param name="playerId">The player ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task UpdateLastAvatarCheckAsync(int playerId, CancellationToken cancellationToken = default);

    Task<PlayerModel> UpdatePlayerLocationAsync(int playerId, Point location,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Merges mergingPlayer into the player with playerId and returns the resulting model.
    /// </summary>
    Task<PlayerModel> MergePlayersAsync(int playerId, PlayerModel mergingPlayer, CancellationToken cancellationToken);

    Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType,
        CancellationToken cancellationToken);

    Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);

    Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);
}
