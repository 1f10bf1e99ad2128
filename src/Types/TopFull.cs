/*
 * One page of a top list with its hands and player positions.
 */
using ALDENO.Pagination;
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

public record TopFull(Dictionary<int, HandModel> Top,
                      List<int> PlayerPositions,
                      PageInfo PageInfo);
