/*
 * Checks the three rating systems on hand pairs built by Hand, which sets only rating and games
 * played. Elo works on plain ratings. RTTF and TTW keep ratings as hundredths, so a stored 50000
 * means 500, and the comments in the tests work in those units. Each test calls CalculateNewRating
 * and reads the two new ratings back from its out parameters.
 */
using ALDENO.DataProviders.Models;
using ALDENO.RatingSystems;

namespace ALDENO.Tests.Rules;

public class RatingSystemsTests
{
    /// <summary>
    /// Games defaults to 0, so hands count as newcomers for the Elo factor.
    /// </summary>
    private static HandModel Hand(int rating, int games = 0) => new() { Rating = rating, Games = games };

    [Fact]
    public void Elo_EqualPlayersMoveByTheShareOfSetsWon()
    {
        // Divider 5: a 3:1 match is one step scaled by 4/5; factor 40 for a newcomer; 40 * (0.75 - 0.5) * 0.8 = 8.
        new EloSystem(5).CalculateNewRating(Hand(1000), Hand(1000), 3, 1, out var rating1, out var rating2);

        Assert.Equal((1008, 992), (rating1, rating2));
    }

    [Fact]
    public void Elo_FactorFollowsGamesRatingAndQualification()
    {
        // Ten games give 40 even at 2500; with 30 games the factor is 10 at 2500 and 20 at 1500,
        // and a qualified player gets the configured coefficient instead.
        Assert.Equal(40, EloSystem.GetPlayerFactor(2500, 10, isQualified: false));
        Assert.Equal(10, EloSystem.GetPlayerFactor(2500, 30, isQualified: false));
        Assert.Equal(20, EloSystem.GetPlayerFactor(1500, 30, isQualified: false));
        Assert.Equal(Configuration.AldenoConfiguration.EloQualificationCoefficient, EloSystem.GetPlayerFactor(1500, 30, isQualified: true));
    }

    [Fact]
    public void Elo_RatingNeverFallsBelowOne()
    {
        // A 0:5 loss between two players rated 5 would push the rating under 1, so it stops at 1.
        new EloSystem(5).CalculateNewRating(Hand(5), Hand(5), 0, 5, out var rating1, out _);

        Assert.Equal(1, rating1);
    }

    [Fact]
    public void Rttf_WinnerGainsAndLoserLosesHalf()
    {
        // Ratings are stored times 100: 500 and 450, factor 0.35, margin 2 gives 1.0: (100 - 50) / 10 * 0.35 = 1.75.
        new RTTFSystem().CalculateNewRating(Hand(50000), Hand(45000), 3, 1, out var rating1, out var rating2);

        // Scaled back, the gain of 1.75 is 175 hundredths, and the loser's 0.875 takes 45000 down
        // to 44912.
        Assert.Equal((50175, 44912), (rating1, rating2));
    }

    [Fact]
    public void Rttf_DrawAndFarAheadWinnerLeaveRatings()
    {
        // A 2:2 draw moves neither rating.
        new RTTFSystem().CalculateNewRating(Hand(50000), Hand(45000), 2, 2, out var drawn1, out var drawn2);
        Assert.Equal((50000, 45000), (drawn1, drawn2));

        // At 700 against 450 the winner is far enough ahead that neither rating moves.
        new RTTFSystem().CalculateNewRating(Hand(70000), Hand(45000), 3, 0, out var far1, out var far2);
        Assert.Equal((70000, 45000), (far1, far2));
    }

    [Fact]
    public void Rttf_KeepsTheHundredthsOfStoredRatings()
    {
        // 500.50 and 450: (100 - 50.5) / 10 * 0.35 = 1.7325, the loser drops half of it.
        new RTTFSystem().CalculateNewRating(Hand(50050), Hand(45000), 3, 1, out var rating1, out var rating2);
        // 173.25 hundredths gives 50223, and 86.625 off 45000 gives 44913.
        Assert.Equal((50223, 44913), (rating1, rating2));

        // The far-ahead rule also holds when the loser's stored rating has hundredths, here
        // 512.05.
        new RTTFSystem().CalculateNewRating(Hand(70000), Hand(51205), 3, 0, out var far1, out var far2);
        Assert.Equal((70000, 51205), (far1, far2));
    }

    [Fact]
    public void Ttw_FactorIsTheAverageOver2000()
    {
        // Average 500 gives 0.25, rounded to 0.3; the score margin does not count: 100 / 10 * 0.3 = 3.
        new TTWSystem().CalculateNewRating(Hand(50000), Hand(50000), 3, 0, out var rating1, out var rating2);

        // Gain 3 is 300 hundredths; the loser drops half, 150.
        Assert.Equal((50300, 49850), (rating1, rating2));
    }
}
