using NetTopologySuite.Geometries;
using ALDENO.API.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders.Abstractions;

/// <summary>
/// Storage contract for player profiles, push tokens, avatars, location and account removal.
/// </summary>
public interface IPlayerRepository
{
    Task AddTelegramTokenAsync(int playerId, Guid token);

    /// <summary>
    /// Related hands, chats and images load only when their flags are set. The result is null-able.
    /// </summary>
    Task<PlayerModel?> GetPlayerAsync(int playerId, bool includeHands = false, bool includeChats = false,
        bool includeImages = false, CancellationToken cancellationToken = default);

    Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default);

    /// <summary>
    /// The token list is read for a given player model. SetInactiveFcmTokenAsync works on the token
    /// string alone.
    /// </summary>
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

    Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a bool rather than throwing, so callers can tell whether the token was added.
    /// </summary>
    Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);

    Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken);

    Task<PlayerModel> UpdateVersionInformationAsync(int userId, Version version,
        CancellationToken cancellationToken);

    /// <summary>
    /// Removal is looked up by e-mail, not player id, and reports its outcome as an
    /// AccountRemovalStatus.
    /// </summary>
    Task<AccountRemovalStatus> RequestRemoval(string email, string reason, CancellationToken cancellationToken);
}
