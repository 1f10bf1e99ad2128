/*
 * Ranks chats for a player and loads open tournaments. Chats with valuable games are ordered by
 * distance, then by the player's games, then by total games, and are paged in memory. Tournaments
 * that are not finished can optionally be limited to recent imports.
 */
using Microsoft.EntityFrameworkCore;

namespace ALDENO.DataProviders;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Models;
using Pagination;
using Types.ApiResponses;

public partial class DbService
{
	public async Task<(List<TopChats>, PageInfo)> GetTopChatsAsync(PlayerModel player, PageInfo pageInfo)
	{
		await using var context = this.GetContext();
	
		// If both locations are null, every distance is null, so only the game counts decide the
		// order.
		var playerLocation = player.Location ?? player.LastGameLocation;
	
		var gamesPerChat = context.Games
			.Where(g => g.IsValuable)
			.GroupBy(g => g.ChatId)
			.Select(g => new { ChatId = g.Key, TotalGames = g.Count(), TotalPlayerGames = g.Count(game => game.PlayerHand1.PlayerId == player.Id || game.PlayerHand2.PlayerId == player.Id) });
	
		var topChats = await context.Chats
			.Join(gamesPerChat, ch => ch.Id, g => g.ChatId, (ch, g) => new
			{
				ChatId = ch.Id,
				ChatName = ch.Name,
				ChatLink = ch.ChatLink,
				TotalPlayerGames = g.TotalPlayerGames,
				TotalGames = g.TotalGames,
				Distance = playerLocation != null ? (double?)playerLocation.Distance(ch.Location) : null
			})
			.AsNoTracking()
			.Where(ch => ch.TotalGames > 0)
			.OrderBy(c => c.Distance ?? double.MaxValue)
			.ThenByDescending(c => c.TotalPlayerGames)
			.ThenByDescending(c => c.TotalGames)
			.ToListAsync();
          
		// The whole ranked list is loaded before paging, so TotalItems counts every matching chat.
		var chats = topChats
			.Skip(pageInfo.StartIndex)
			.Take(pageInfo.PageSize)
			.Select(r => new TopChats(r.ChatId, r.ChatName, r.ChatLink, r.TotalPlayerGames, r.TotalGames, r.Distance))
			.ToList();
	
		return (chats, pageInfo with { TotalItems = topChats.Count });
	}

	public async Task<List<TournamentModel>> GetNotFinishedTournaments(bool onlyNotExpired, CancellationToken cancellationToken)
	{
		await using var context = GetContext();

		return await context.Tournaments
			.Where(t => !t.IsFinished)
			.Where(t => !onlyNotExpired || t.ImportDate > _now() - _aldenoConfiguration.TournamentImportTimeout)
			.Include(t => t.ImportedBy)
			.Include(t => t.Chat)
			.ToListAsync(cancellationToken);
	}	
}
