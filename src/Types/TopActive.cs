using ALDENO.Pagination;
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

/// <summary>
/// Represents the active members of a top list.
/// </summary>
public record TopActive(Dictionary<int, (HandModel Hand, int TotalPlayedGames)> Top,
                        List<int> PlayerPositions,
                        PageInfo PageInfo)
{
}
