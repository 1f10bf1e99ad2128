/*
 * Declares game confirmation with a rating update, and recalculation of one game's rating, which
 * may return null.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

public interface IRatingCalculator
{
    Task<GameModel> ConfirmGameAndUpdateRatingAsync(int gameId, int playerId);
    
    Task<GameModel?> RecalculateGameRatingAsync(GameModel game);
}
