/*
 * Builds a ranked leaderboard of hands from the database, optionally limited to players near a
 * point or to games in one chat, then returns one page of it. Filters are built up as a query, the
 * whole filtered set is loaded and numbered in memory, and the page is returned with the total
 * count and the positions of a target player's hands.
 */
using NetTopologySuite;
using NetTopologySuite.Geometries;
using Microsoft.EntityFrameworkCore;
using ALDENO.Types;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using Telegram.Bot.Types;
using ALDENO.Pagination;
using ALDENO.Types.ApiResponses;

namespace ALDENO.DataProviders
{
	public partial class DbService : SqlServicesBase, IDbService
	{
		public async Task<TopFull> GetTopFullAsync(
			Point location, double? distance, int? chatId, TTRatingDB context, bool includeNewbies,
			bool includeImages, CancellationToken cancellationToken,
			PlayerModel? targetPlayer, PageInfo pageInfo)
		{
			IQueryable<HandModel> hands = context.Hands;

			// A player's own location wins; the last game location is used only when the player's
			// own location is null.
			if (location is not null && distance.HasValue)
			{
				hands = hands
						  .Where(h =>
							(h.Player.Location != null && h.Player.Location.IsWithinDistance(location, distance.Value)) ||
							(h.Player.Location == null && h.Player.LastGameLocation != null && h.Player.LastGameLocation.IsWithinDistance(location, distance.Value))
						  );
			}
			else if (location is not null || distance.HasValue)
			{
				throw new ArgumentException("Both location and distance should either specified or not specified.");
			}

			// With no chat, any game counts; with a chat, only valuable games in that chat count.
			hands = hands
				.Where(h =>
					(chatId == null && context.Games.Any(g => (g.PlayerHand1Id == h.Id || g.PlayerHand2Id == h.Id))) ||
					(
						chatId != null &&
						context.Games.Any(g => g.Chat != null && g.ChatId == chatId && g.IsValuable && (g.PlayerHand1Id == h.Id || g.PlayerHand2Id == h.Id))
					)
				)
				.Where(h =>
						(h.Games != 0) &&
						(includeNewbies == true || h.IsRated) &&
						!h.Player.IsExternal
				);

			if (includeImages)
			{
				hands = hands
						  .Include(h => h.Player.Images);
			}

			// Positions are 1-based and assigned after loading every matching hand, so they
			// reflect the full ranking. Ties in rating are broken by games played.
			var ranked =
				(await hands
					.OrderByDescending(h => h.Rating)
					.ThenByDescending(h => h.Games)
					.ToListAsync(cancellationToken))
				.Select((hand, index) => new { Position = index + 1, Hand = hand })
				.ToList();
			// These positions span the whole ranking, not only the returned page.
			var chosenPositions = targetPlayer is not null
				? ranked
					.Where(h => targetPlayer.Hands.Select(p => p.Id).Contains(h.Hand.Id))
					.Select(h => h.Position)
					.ToList()
				: new List<int>();

			// Keys keep their global positions, so a page with a start index of 20 has keys
			// beginning at 21.
			return new TopFull(
				ranked
					.Skip(pageInfo.StartIndex)
					.Take(pageInfo.PageSize)
					.ToDictionary(k => k.Position, v => v.Hand),
				chosenPositions,
				pageInfo with
				{
					TotalItems = ranked.Count
				});
		}
	}
}
