/*
 * Declares a rating formula that turns two hands and their scores into two new ratings, returned
 * through out parameters.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems
{
    public interface IRatingSystem
    {
        void CalculateNewRating(
            HandModel player1,
            HandModel player2,
            decimal score1,
            decimal score2,
            out int newRating1,
            out int newRating2,
            bool isQualified = false,
            bool canIncreaseRating400 = true);
    }
}
