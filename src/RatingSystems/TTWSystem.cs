using ALDENO.DataProviders.Models;

namespace ALDENO.RatingSystems;

/// <summary>
/// Represents the TTW rating system for players.
/// </summary>
public class TTWSystem : RTTFSystem, IRatingSystem
{
    /// <summary>
    /// Calculates the rating change for the player with the higher score based on the ratings of both players.
    /// </summary>
    internal override double CalculateDelta(double rating1, double rating2, decimal score1, decimal score2)
    {
        var tournamentFactor = GetTournamentFactor(rating1, rating2);
        if (score1 > score2)
        {
            return (100 - (rating1 - rating2)) / 10 * tournamentFactor;
        }
        else
        {
            return (100 - (rating2 - rating1)) / 10 * tournamentFactor;
        }
    }

    /// <summary>
    /// Determines the tournament rating multiplier based on the average rating of two players.
    /// </summary>
    internal override double GetTournamentFactor(double rating1, double rating2)
    {
        // The factor is the average rating divided by 2000, rounded to one decimal. Example: an
        // average of 500 gives 0.25, which rounds to 0.3. An average below 100 gives 0, so no
        // change.
        return Math.Round(((rating1 + rating2) / 2) / 2000, 1, MidpointRounding.AwayFromZero);
    }
}
