/*
 * Updates two players' Elo ratings for one match by splitting their combined points into chunks of
 * the configured divider. Each full chunk applies one Elo step at the current ratings, and a
 * leftover partial chunk applies a scaled step. CalculateNewRatingPerSingleGame computes both
 * deltas from the same pre-step ratings. It combines CalculateDelta, the per-player factor from
 * GetPlayerFactor and the rules for a player leading by more than 400 points. Ratings stay decimal
 * and are clamped at 1 after each step, then rounded to integers once at the end.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Configuration;

namespace ALDENO.RatingSystems;

/// <summary>
/// Implements the Elo rating system for players.
/// </summary>
public class EloSystem : IRatingSystem
{
    /// <summary>
    /// Ratings never fall below this value. GetNormalizedRating clamps to it.
    /// </summary>
    private const int MIN_RATING = 1;
    /// <summary>
    /// Number of points that make up one Elo step; the loop in CalculateByConvergence advances by
    /// this amount, so it needs to be positive.
    /// </summary>
    private readonly int _divider;

    /// <summary>
    /// Initializes a new instance of the <see cref="EloSystem"/> class with the specified games divider for rating calculations.
    /// </summary>
    /// <param name="gamesDivider">The divisor used to divide the scores obtained in a game
    /// to determine rating adjustments.</param>
    public EloSystem(int gamesDivider)
    {
        _divider = gamesDivider;
    }

    /// <summary>
    /// Calculates the new Elo ratings for two players based on the results of their game.
    /// </summary>
    public void CalculateNewRating(HandModel player1, HandModel player2, decimal score1, decimal score2,
        out int newRating1, out int newRating2, bool isQualified = false, bool canIncreaseRating400 = true)
    {
        CalculateByConvergence(player1, player2, score1, score2, out newRating1, out newRating2, isQualified, canIncreaseRating400);
    }

    internal void CalculateByConvergence(HandModel player1, HandModel player2, decimal score1, decimal score2,
        out int newRating1, out int newRating2, bool isQualified, bool canIncreaseRating400)
    {
        var rating1 = (decimal)player1.Rating;
        var rating2 = (decimal)player2.Rating;
        var canIncreaseRating400DuringCalculations = false;

        // Example: divider 2 and score 3:2 (total 5) runs full steps at 2 and 4, then leaves the
        // loop with calculatedGame 6. Every step uses the whole-match score ratio, only with the
        // ratings already updated.
        int calculatedGame = _divider;
        while (calculatedGame <= score1 + score2)
        {
            CalculateNewRatingPerSingleGame(rating1, rating2, player1.Games, player2.Games, score1, score2, out var delta1, out var delta2,
                isQualified, canIncreaseRating400DuringCalculations,
                canIncreaseRating400: canIncreaseRating400);
            canIncreaseRating400DuringCalculations = false;
            rating1 = GetNormalizedRating(rating1, delta1);
            rating2 = GetNormalizedRating(rating2, delta2);
            calculatedGame += _divider;
        }

        // The fraction of the last chunk actually covered by points. In the 3:2 example it is (2 -
        // (6 - 5)) / 2 = 0.5, a half step. A total of 4 gives (2 - 2) / 2 = 0, so no extra step is
        // taken.
        decimal multiplier = (_divider - (calculatedGame - (score1 + score2))) / _divider;
        if (multiplier > 0 && multiplier < 1)
        {
            CalculateNewRatingPerSingleGame(rating1, rating2, player1.Games, player2.Games, score1, score2, out var delta1, out var delta2,
                isQualified, canIncreaseRating400DuringCalculations,
                canIncreaseRating400: canIncreaseRating400);
            rating1 = GetNormalizedRating(rating1, delta1, multiplier);
            rating2 = GetNormalizedRating(rating2, delta2, multiplier);
        }

        // Ratings are rounded only here, so fractions carry between steps. A value of 1500.5
        // becomes 1501.
        newRating1 = (int)Math.Round(rating1, MidpointRounding.AwayFromZero);
        newRating2 = (int)Math.Round(rating2, MidpointRounding.AwayFromZero);
    }

    private static decimal GetNormalizedRating(decimal rating, decimal delta, decimal multiplier = 1)
    {
        var result = rating + delta * multiplier;
        // Applied after every step, so later steps start from the clamped value rather than from a
        // negative rating.
        if (result < MIN_RATING)
        {
            result = MIN_RATING;
        }
        return result;
    }

    internal static void CalculateNewRatingPerSingleGame(
        decimal rating1, decimal rating2,
        int games1, int games2,
        decimal score1, decimal score2,
        out decimal delta1, out decimal delta2,
        bool isQualified,
        bool firstCalculation,
        bool canIncreaseRating400)
    {
        var player1LeadsBy400 = rating1 - rating2 > 400;
        delta1 = CalculateDelta(rating1, rating2, score1, score2,
            GetPlayerFactor(rating1, games1, isQualified),
            firstCalculation && player1LeadsBy400);

        // A leader by more than 400 who would lose points is recomputed as if the gap were exactly
        // 400. This lowers their expected score and so shrinks the loss.
        if (!firstCalculation && player1LeadsBy400 && delta1 < 0)
        {
            delta1 = CalculateDelta(rating1, rating2, score1, score2,
                GetPlayerFactor(rating1, games1, isQualified),
                calculateAs400Difference: true);
        }

        // When gains are disallowed for this pairing, a leader by more than 400 can still lose
        // points but gains nothing.
        if (player1LeadsBy400 && !canIncreaseRating400 && delta1 > 0)
        {
            delta1 = 0;
        }

        var player2LeadsBy400 = rating2 - rating1 > 400;
        delta2 = CalculateDelta(rating2, rating1, score2, score1,
            GetPlayerFactor(rating2, games2, isQualified),
            firstCalculation && player2LeadsBy400);
        if (!firstCalculation && player2LeadsBy400 && delta2 < 0)
        {
            delta2 = CalculateDelta(rating2, rating1, score2, score1,
                GetPlayerFactor(rating2, games2, isQualified),
                calculateAs400Difference: true);
        }

        if (player2LeadsBy400 && !canIncreaseRating400 && delta2 > 0)
        {
            delta2 = 0;
        }
    }

    private static decimal CalculateDelta(decimal rating1, decimal rating2, decimal score1, decimal score2,
        int k, bool calculateAs400Difference)
    {
        // A 0:0 game yields no change and avoids the division by zero in GetGameResult.
        if (score1 == 0 && score2 == 0)
        {
            return 0;
        }

        // Expected score is 1 / (1 + 10^((r2 - r1) / 400)). Equal ratings give 0.5, so a 3:1
        // result (0.75) with factor 20 gives a delta of 20 × 0.25 = 5.
        var expectedScore = 1 / (1 + (decimal)Math.Pow(10, (double)GetRatingDelta(rating1, rating2, calculateAs400Difference) / 400));
        var gameResult = GetGameResult(score1, score2);
        return k * (gameResult - expectedScore);
    }

    private static decimal GetRatingDelta(decimal rating1, decimal rating2, bool calculateAs400Difference)
    {
        var result = rating2 - rating1;
        if (calculateAs400Difference && Math.Abs(result) > 400)
        {
            result = result > 0 ? 400 : -400;
        }
        return result;
    }

    private static decimal GetGameResult(decimal score1, decimal score2)
    {
        // The result is the share of points won, not just win or loss.
        return score1 / (score1 + score2);
    }

    internal static int GetPlayerFactor(decimal rating, int games, bool isQualified)
    {
        // Checks run in order, so a player with fewer than 30 games gets 40 even above 2400. A
        // rating of exactly 2400 gets 20.
        if (isQualified)
        {
            return AldenoConfiguration.EloQualificationCoefficient;
        }

        // Высокий коэффициент колеблемости рейтинга (40) используется для ускорения процесса определения рейтинга новичка.
        if (games < 30)
        {
            return 40;
        }

        // Низкий коэффициент колеблемости рейтинга (10) устанавливается теперь для всех спортсменов, как только их рейтинг превышает цифру 2400;
        if (rating > 2400)
        {
            return 10;
        }

        // Коэффициент колеблемости рейтинга для всех остальных спортсменов = 20.
        return 20;
    }
}
