using ALDENO.DataProviders.Models;
using ALDENO.Configuration;

namespace ALDENO.RatingSystems;

/// <summary>
/// Represents the RTTF rating system for players.
/// </summary>
public class RTTFSystem : IRatingSystem
{
    private const int MIN_RATING = 1;
    /// <summary>
    /// The sum of positive weights cancels out, but only in the scaled sense: this flag is not read
    /// anywhere in this code.
    /// </summary>
    private const bool _useRatingDifferenceRule = true;

    /// <summary>
    /// Calculates the new ratings for two players based on the results of their match and updates their ratings
    /// accordingly.
    /// </summary>
    /// <remarks>Ratings stay unchanged if the scores are equal. The calculation considers the
    /// players' current ratings and their respective scores to determine how much their ratings should change. This
    /// method is typically used in tournament scenarios where rating adjustments are required after each match.</remarks>
    /// <param name="player1">The first participant, whose score and rating are used in the rating calculation.</param>
    /// <param name="player2">The second participant, whose score and rating are used in the rating calculation.</param>
    /// <param name="score1">The final score achieved by the first player in the game.</param>
    /// <param name="score2">The final score achieved by the second player in the game.</param>
    /// <param name="newRating1">When this method returns, contains the calculated rating for the first player after the game.</param>
    /// <param name="newRating2">When this method returns, contains the calculated rating for the second player after the game.</param>
    public void CalculateNewRating(HandModel player1, HandModel player2, decimal score1, decimal score2,
        out int newRating1, out int newRating2, bool isQualified = false, bool canIncreaseRating400 = true)
    {
        newRating1 = player1.Rating;
        newRating2 = player2.Rating;
        // A draw leaves both ratings unchanged and skips the calculation entirely.
        if (score1 == score2)
            return;

        // Ratings from Database are in external format == multiplied by 100,
        // but calculation formulas are based on a real rating, i.e. they have to be divided by 100
        var rating1 = FromExternalRating(player1.Rating);
        // The hundredths are kept. Example: 45678 becomes 456.78.
        var rating2 = FromExternalRating(player2.Rating);

        var delta = CalculateDelta(rating1, rating2, score1, score2);

        if (score1 > score2)
        {
            newRating1 = ToExternalRating(rating1 + delta);
            // The loser drops half of what the winner gains. The winner is not clamped, but the
            // loser is kept at 1 or above.
            newRating2 = ToExternalRating(NormalizeRating(rating2 - delta/2));
        }
        else
        {
            newRating1 = ToExternalRating(NormalizeRating(rating1 - delta/2));
            newRating2 = ToExternalRating(rating2 + delta);
        }
    }

    /// <summary>
    /// Converts a rating value to its external representation by scaling and truncating; the
    /// decimal keeps 512.05 from becoming 51204.999... on the way.
    /// </summary>
    static int ToExternalRating(double rating) => (int)Math.Truncate((decimal)rating * 100);

    /// <summary>
    /// Converts an external rating value to its internal representation by dividing by 100.
    /// </summary>
    static double FromExternalRating(int rating) => (rating / 100d);

    /// <summary>
    /// Ensures the specified rating is not less than the minimum allowed value.
    /// </summary>
    /// <param name="rating">The rating value to normalize. Any value less than 1 is adjusted to the minimum allowed rating.</param>
    /// <returns>The original rating if it is greater than or equal to 1; otherwise, returns the minimum allowed rating.</returns>
    private static double NormalizeRating(double rating)
    {
        return rating < MIN_RATING ? MIN_RATING : rating;
    }

    /// <summary>
    /// Calculates the rating change for the player with the higher score based on the ratings of both players.
    /// </summary>
    internal virtual double CalculateDelta(double rating1, double rating2, decimal score1, decimal score2)
    {
        var tournamentFactor = GetTournamentFactor(rating1, rating2);
        var scoreFactor = GetScoreFactor(score1, score2);
        if (score1 > score2)
        {
            return CalculateDelta(rating1, rating2, tournamentFactor, scoreFactor);
        }
        else
        {
            return CalculateDelta(rating2, rating1, tournamentFactor, scoreFactor);
        }
    }

    static double CalculateDelta(double winnerRating, double loserRating, double tournamentFactor, double scoreFactor)
    {
        // When the winner is more than the configured difference ahead, neither player's rating
        // changes.
        if (winnerRating - loserRating > AldenoConfiguration.RttfPlayersDifference)
        {
            return 0;
        }
        // Example: winner 500 and loser 450, factor 0.35 and score factor 1.2: (100 - 50) / 10 ×
        // 0.35 × 1.2 = 2.1. If the winner leads by more than 100, the delta is negative.
        return (100 - (winnerRating - loserRating)) / 10 * tournamentFactor * scoreFactor;
    }

    /// <summary>
    /// Determines the scoring multiplier for a game based on the difference between the two final scores.
    /// </summary>
    private static double GetScoreFactor(decimal score1, decimal score2)
    {
        decimal diff = Math.Abs(score1 - score2);

        // Score margins of 1, 2 and 3 or more give 0.8, 1.0 and 1.2. Equal scores never reach this
        // point.
        if (diff <= 1)
        {
            return 0.80;
        }
        else if (diff <= 2)
        {
            return 1.00;
        }
        else
        {
            return 1.20;
        }
    }

    /// <summary>
    /// Determines the tournament rating multiplier based on the average rating of the supplied players.
    /// </summary>
    internal virtual double GetTournamentFactor(double rating1, double rating2)
    {
        // The average is taken from the ratings in points, hundredths included. Each bracket is
        // inclusive of its lower bound.
        var avgRating = (rating1 + rating2) / 2;

        if (avgRating < 250)
        {
            return 0.20;
        }
        if (avgRating < 350)
        {
            return 0.25;
        }
        if (avgRating < 450)
        {
            return 0.30;
        }
        if (avgRating < 550)
        {
            return 0.35;
        }
        // 550+
        return 0.40;
    }
}
