/*
 * Player operations, mostly passed straight to the player repository. The one with its own logic
 * is merging two player records. The logged-in player is loaded with hands,
 * DetermineMergeSourceAndDestination decides which record is merged away, and the database service
 * performs the merge. The surviving player is then reloaded with hands, chats and images.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Pagination;
using ALDENO.Services.Abstractions;
using ALDENO.Types;
using ALDENO.Types.ApiResponses;

namespace ALDENO.Services;

public class PlayerService(ILogger<PlayerService> _logger, IPlayerRepository _playerRepository, IGameRepository _gameRepository, IDbService _database) : IPlayerService
{
	public Task AddTelegramTokenAsync(int playerId, Guid token) => _playerRepository.AddTelegramTokenAsync(playerId, token);

	public Task<PlayerModel?> GetPlayerAsync(int playerId, bool includeHands = false, bool includeChats = false, bool includeImages = false, CancellationToken cancellationToken = default) =>
		_playerRepository.GetPlayerAsync(playerId, includeHands, includeChats, includeImages, cancellationToken);

	public Task<PlayerModel?> GetPlayerByTelegramTokenAsync(Guid token, CancellationToken cancellationToken = default) =>
		_playerRepository.GetPlayerByTelegramTokenAsync(token, cancellationToken);

	public Task<List<string>> GetFcmTokensAsync(PlayerModel player, CancellationToken cancellationToken = default) =>
		_playerRepository.GetFcmTokensAsync(player, cancellationToken);

	public Task SetInactiveFcmTokenAsync(string token, CancellationToken cancellationToken = default) =>
		_playerRepository.SetInactiveFcmTokenAsync(token, cancellationToken);

	public Task SetAvatarImageAsync(int playerId, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default) =>
		_playerRepository.SetAvatarImageAsync(playerId, imageName, telegramFileId, cancellationToken);

	public Task SetAvatarImageAsync(PlayerModel player, Guid imageName, string? telegramFileId = null, CancellationToken cancellationToken = default) =>
		_playerRepository.SetAvatarImageAsync(player, imageName, telegramFileId, cancellationToken);

	public Task UpdateLastAvatarCheckAsync(int playerId, CancellationToken cancellationToken = default) =>
		_playerRepository.UpdateLastAvatarCheckAsync(playerId, cancellationToken);

	public Task<PlayerModel?> UpdatePlayerLocationAsync(int playerId, Point location, CancellationToken cancellationToken = default) => _playerRepository.UpdatePlayerLocationAsync(playerId, location, cancellationToken);

	public async Task<PlayerModel> MergePlayersAsync(int playerId, PlayerModel mergingPlayer, CancellationToken cancellationToken)
	{
		// Fetch player using playerRepository and Check if player exists
		var player = await _playerRepository.GetPlayerAsync(playerId, true, cancellationToken: cancellationToken);
		// A missing record here means the authenticated id has no player, so it is logged as
		// critical before throwing.
		if (player == null)
		{
			_logger.LogCritical("Authorized user {userId} not found!", playerId);
			throw new PlayerNotFoundException(playerId);
		}

		// Determine which player is the source and which is the destination
		(var playerFrom, var playerTo) = await DetermineMergeSourceAndDestination(mergingPlayer, player, cancellationToken);

		// Perform the merge
		await _database.MergePlayersAsync(playerFrom.Id, playerTo.Id, true, cancellationToken);
		// Reloaded after the merge so the returned model reflects the merged data, with hands,
		// chats and images included.
		playerTo = await _playerRepository.GetPlayerAsync(playerTo.Id, true, true, true, cancellationToken);
		return playerTo;
	}

	/// <summary>
	/// Returns (source, destination), where the source is merged into the destination. Rules are
	/// tried in order, and the first one that separates the two players wins. A player whose hands
	/// hold no games is the source; this also holds for a player with no hands. Next comes an
	/// external player against a non-external one, then a player without a main hand, then one
	/// whose main hand is not qualified. Last, the player whose recent games are older on average
	/// is the source. Where a rule matches both players, or none separates them, player1 is the
	/// source.
	/// </summary>
	internal async Task<(PlayerModel PlayerFrom, PlayerModel PlayerTo)> DetermineMergeSourceAndDestination(PlayerModel player1, PlayerModel player2, CancellationToken cancellationToken)
	{
		if (player1.Hands.All(h => h.Games == 0))
			return (player1, player2);
		if (player2.Hands.All(h => h.Games == 0))
			return (player2, player1);

		if (player1.IsExternal && !player2.IsExternal)
			return (player1, player2);
		if (player2.IsExternal && !player1.IsExternal)
			return (player2, player1);

		var hand1 = player1.Hands.FirstOrDefault(h => h.HandType == HandType.Main);
		var hand2 = player2.Hands.FirstOrDefault(h => h.HandType == HandType.Main);

		if (hand1 == null)
			return (player1, player2);
		if (hand2 == null)
			return (player2, player1);

		if (hand1.IsNotQualified() && !hand2.IsNotQualified())
			return (player1, player2);
		if (!hand1.IsNotQualified() && hand2.IsNotQualified())
			return (player2, player1);

		// Asks GetLatestGamesAsync for a page of size 10 for each main hand; only Item1, the
		// games, is used.
		var lastGames1Result = await _gameRepository.GetLatestGamesAsync(hand1.Id, new() { PageSize = 10 }, cancellationToken: cancellationToken);
		var lastGames2Result = await _gameRepository.GetLatestGamesAsync(hand2.Id, new() { PageSize = 10 }, cancellationToken: cancellationToken);
		var lastGames1 = lastGames1Result.Item1;
		var lastGames2 = lastGames2Result.Item1;

		// A main hand without games counts as the oldest, so its player is the one merged away.
		var lastGames1Avg = (long)(lastGames1.Average(g => (long?)g.SubmitDate.Ticks) ?? 0);
		var lastGames2Avg = (long)(lastGames2.Average(g => (long?)g.SubmitDate.Ticks) ?? 0);
		// Compares the average SubmitDate in ticks, and the player whose games average later is
		// kept as the destination. Example: if player1's games average a later date than
		// player2's, player2 is merged into player1. Equal averages leave player1 as the source.
		if (lastGames1Avg > lastGames2Avg)
			return (player2, player1);

		return (player1, player2);
	}

	public async Task<IList<RatingPoint>> GetRatingHistoryAsync(int playerId, HandType handType, CancellationToken cancellationToken) =>
		await _playerRepository.GetRatingHistoryAsync(playerId, handType, cancellationToken);

	public async Task<bool> AddFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken) =>
		await _playerRepository.AddFcmTokenAsync(playerId, token, cancellationToken);

	public async Task RemoveFcmTokenAsync(int playerId, string token, CancellationToken cancellationToken) =>
		await _playerRepository.RemoveFcmTokenAsync(playerId, token, cancellationToken);

	public Task<bool> ShouldUpdateAvatarAsync(int playerId, string telegramFileId, CancellationToken cancellationToken = default) =>
		_playerRepository.ShouldUpdateAvatarAsync(playerId, telegramFileId, cancellationToken);
}
