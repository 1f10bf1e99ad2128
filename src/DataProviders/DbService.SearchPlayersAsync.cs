using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders
{
    public partial class DbService
    {
        /// <summary>
        /// Searches for players based on location and optional filters
        /// </summary>
        /// <param name="excludedPlayerIds">IDs of players to exclude from search</param>
        /// <param name="pattern">Text pattern to match against player names and social profiles</param>
        /// <param name="searchFrom">Point to search from (if null, results are not ordered by distance)</param>
        /// <param name="includeChats">Whether to include player chat information</param>
        /// <param name="includeImages">Whether to include player avatar information</param>
        /// <param name="includeEmptyPlayers">Whether to include players with no games</param>
        /// <param name="pageInfo">Pagination information for results</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Tuple containing matching players and updated pagination information</returns>
        public async Task<(List<SearchPlayerResults> Players, PageInfo PageInfo)> SearchPlayersAsync(
            IEnumerable<int>? excludedPlayerIds,
            string? pattern,
            NetTopologySuite.Geometries.Point? searchFrom,
            bool includeChats,
            bool includeImages,
            bool includeEmptyPlayers,
            PageInfo pageInfo,
            CancellationToken cancellationToken)
        {
            // A null list becomes empty so the Contains filter below always has a collection to
            // check against.
            excludedPlayerIds = excludedPlayerIds ?? Array.Empty<int>();

            using var context = GetContext();
            // Distance values are divided by this and multiplied back, so it must be positive.
            // With 500, a player 1234 units away lands in band 2 and is reported as 1000. Players
            // with no location, or any search with no point, get int.MaxValue / 500 and come back
            // with a null distance.
            int precision = this._aldenoConfiguration.GeoSearchPrecisionInMeters;
            // Whitespace-only patterns count as no pattern, so no full-text filter is applied and
            // every match score is 0.
            bool includePattern = !string.IsNullOrWhiteSpace(pattern);

            // 1. Create the base query with initial filters
            var query = context.Players
                .Where(p => p.Name != null) // Filter out players with null names
                .Include(p => p.Hands)
                .AsNoTrackingWithIdentityResolution()
                .Where(p => !p.IsExternal
                    && !excludedPlayerIds.Contains(p.Id));

            if (includePattern)
            {
                // Only rows with a positive full-text score in Boolean mode are kept. The same
                // fields and pattern are scored again in the projection, so the two lists must
                // stay in step.
                query = query.Where(p =>
                    EF.Functions.Match(
                            new[] { p.CustomName, p.Name, p.TelegramUsername, p.RttfUsername }, // List of fields to search
                            pattern, // user provided search query
                            MySqlMatchSearchMode.Boolean // search mode Boolean
                        ) > 0); // get all results with non-zero score
            }

            if (includeChats)
            {
                // Chats are loaded in the same single query as the other includes.
                query = query.Include(p => p.PlayersChats).AsSingleQuery();
            }

            if (includeImages)
            {
                query = query.Include(p => p.Images);
            }

            if (!includeEmptyPlayers)
            {
                // This keeps only players who have at least one entry in Hands.
                query = query.Where(p => p.Hands.Count > 0);
            }

            // 2. Execute the query to get total count
            var totalItems = await query.CountAsync(cancellationToken);

            // 3. Calculate the search match score in a projection
            var queryWithDistance = query.Select(p => new
            {
                Player = p,
                SearchMatch = includePattern
                    ? EF.Functions.Match(
                        new[] { p.CustomName, p.Name, p.TelegramUsername, p.RttfUsername },
                        pattern,
                        MySqlMatchSearchMode.Boolean)
                    : 0d,
            });

            // 4. Compute distances rounded to the search precision,
            // ordering by distance and tie-breakers
            var queryWithTieBreakers = queryWithDistance.Select(x => new
            {
                x.Player,
                x.SearchMatch,
                Distance = (int)Math.Floor((searchFrom == null
                    ? int.MaxValue
                    : ((x.Player.Location ?? x.Player.LastGameLocation) != null
                        ? searchFrom.Distance(
                            x.Player.Location ?? x.Player.LastGameLocation)
                        : int.MaxValue)) / precision),
            })
            .OrderBy(x => x.Distance)
            .ThenByDescending(x => x.SearchMatch)
            .ThenBy(x => x.Player.Id);

            // 5. Apply pagination and convert to domain objects
            var players = await queryWithTieBreakers
                .Select(x => new SearchPlayerResults(
                    x.Player,
                    x.Distance >= (int.MaxValue / precision)
                        ? null
                        : (int?)(x.Distance * precision)))
                .Skip(pageInfo.StartIndex)
                .Take(pageInfo.PageSize)
                .ToListAsync(cancellationToken);

            // The total is counted before projection and paging, so it covers every match and not
            // just this page.
            pageInfo.TotalItems = totalItems;

            // The same PageInfo instance the caller passed in is returned, now with its total set.
            return (players, pageInfo);
        }
    }
}
