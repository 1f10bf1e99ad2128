/*
 * Builds a paged leaderboard of hands that played confirmed games in a recent window, ranked by
 * rating and then game count, with each shown hand's rating change since its earliest game in that
 * window. One query collects starting ratings from both seats of each game, another picks the
 * qualifying hands, and the sorted list is numbered from 1. The target player's positions are
 * found over the whole list, while rating changes are computed only for the requested page.
 */
using ALDENO.Pagination;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.DataProviders;

public partial class DbService
{
    public async Task<TopActive> GetTopActiveHandsAsync(
        int? chatId,
        int days = 365,
        PageInfo? pageInfo = null,
        bool includeImages = false,
        PlayerModel? targetPlayer = null,
        bool includeNewbies = false,
        CancellationToken cancellationToken = default)
    {
        using var context = GetContext();
        pageInfo ??= new PageInfo();
        // With the default of 365 days, only games confirmed within the past year count.
        DateTime fromDate = _now() - TimeSpan.FromDays(days);

        // Each game gives two rows, one per seat, with that seat's starting rating. They are
        // sorted by confirm date so that First below picks a hand's earliest game in the window.
        var confirmedGames = 
            context.Games
                .Where(g => g.ConfirmDate > fromDate && (chatId==default || g.ChatId == chatId))
                .Select(g => new { HandId = g.PlayerHand1.Id, Rating = g.StartRatingPlayer1, g.ConfirmDate })
            .Concat(context.Games
                .Where(g => g.ConfirmDate > fromDate && (chatId==default || g.ChatId == chatId))
                .Select(g => new { HandId = g.PlayerHand2.Id, Rating = g.StartRatingPlayer2, g.ConfirmDate }))
            .OrderBy(g => g.ConfirmDate);

        var confirmedGamesList = await confirmedGames.ToListAsync(cancellationToken);
        
        var activeHands = context.Hands
            .Join(context.Games,
                h => h.Id,
                g => g.PlayerHand1Id,
                (h, g) => new { h, g })
            .Where(x => x.g.ConfirmDate > fromDate && (chatId==default || x.g.ChatId == chatId) && x.h.Games != 0 && (includeNewbies || x.h.Games > 30))
            .Select(x => x.h)
            .Concat(context.Hands
                .Join(context.Games,
                    h => h.Id,
                    g => g.PlayerHand2Id,
                    (h, g) => new { h, g })
                .Where(x => x.g.ConfirmDate > fromDate && (chatId==default || x.g.ChatId == chatId) && x.h.Games != 0 && (includeNewbies || x.h.Games > 30))
                .Select(x => x.h)).Where(h => h.Player.IsExternal==false);
        
        // A hand appears once per matching game after the join, so Distinct reduces it to one
        // entry.
        var activeHandIdsQuery = activeHands.Select(h => h.Id).Distinct();
        
        IQueryable<HandModel> handsQuery = context.Hands
            .Where(h => activeHandIdsQuery.Contains(h.Id));

        if (includeImages)
            handsQuery = handsQuery
                .Include(h => h.Player.Images);
        
        var handsList = await handsQuery
            .OrderByDescending(h => h.Rating)
            .ThenByDescending(h => h.Games)
            .ToListAsync(cancellationToken);
        
        // Positions are 1-based, so the top-rated hand gets index 1.
        var indexItem = handsList.Select(((hand, index) => new { index = index+1, hand })).ToList();

        List<int> targetPlayerPositions;
        if (targetPlayer is not null)
        {
            var targetIds = targetPlayer.Hands
                .Select(p => p.Id)
                .ToHashSet();

            // These positions cover the full ranking, not just the page, and a player with several
            // hands can get several positions.
            targetPlayerPositions = indexItem
                .Where(h => targetIds.Contains(h.hand.Id))
                .Select(h => h.index)
                .ToList();
        }
        else
        {
            targetPlayerPositions = [];
        }
        
        Dictionary<int, (HandModel Owner, int Change)> result = new(pageInfo.PageSize);

        // StartIndex counts from zero, so StartIndex 0 with PageSize 10 yields positions 1 to 10.
        foreach (var item in indexItem.Skip(pageInfo.StartIndex).Take(pageInfo.PageSize))
        {
            // Each listed hand passed the same window and chat filters, so it has a matching row.
            // For example, a current rating of 1250 and a start of 1200 give a change of 50.
            var startRating = confirmedGamesList.First(g => g.HandId == item.hand.Id).Rating;

            result.Add(item.index, (item.hand, item.hand.Rating - startRating));
        }

        // TotalItems is the size of the whole ranking, not of this page.
        return new TopActive(result, targetPlayerPositions, pageInfo with { TotalItems = indexItem.Count()});
    }
}
