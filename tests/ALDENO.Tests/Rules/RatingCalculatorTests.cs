/*
 * Tests how RatingCalculator adds the qualifying bonus on top of an Elo system with divider 5. The
 * repository is a DispatchProxy standing in for IGameRepository. It answers three methods, records
 * each bonus check by its pair of hand ids and each bonus mark by game id, and throws on any other
 * call, so an unexpected repository use fails the test. Game builds two equal hands of rating 1000
 * and 40 games that differ only in qualification points, so any gap between the two deltas comes
 * from qualification and score.
 */
using System.Reflection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.RatingSystems;

namespace ALDENO.Tests.Rules;

public class RatingCalculatorTests
{
    /// <summary>The repository calls the rules make: whether the pair already had its bonus, and marking it.</summary>
    public class Repository : DispatchProxy
    {
        /// <summary>
        /// Sets the answer of every bonus check; set it before calculating.
        /// </summary>
        public bool BonusApplied;
        public List<(int, int)> BonusChecks { get; } = [];
        public List<int> BonusMarks { get; } = [];

        /// <summary>
        /// Dispatches on the interface method's name and casts the ids from the boxed arguments.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IGameRepository.IsQualifyingMultiplierAppliedAsync) => Check((int)args![0]!, (int)args[1]!),
            nameof(IGameRepository.SetQualifyingMultiplierAppliedAsync) => Mark((int)args![0]!),
            nameof(IGameRepository.CanIncreaseRating400Async) => Task.FromResult(true),
            _ => throw new NotSupportedException(method.Name),
        };

        private Task<bool> Check(int hand1, int hand2) { BonusChecks.Add((hand1, hand2)); return Task.FromResult(BonusApplied); }
        private Task Mark(int gameId) { BonusMarks.Add(gameId); return Task.CompletedTask; }
    }

    private static (RatingCalculator, Repository) Calculator(bool bonusApplied)
    {
        // Create returns the interface type, and its runtime object is a Repository, so the cast
        // goes through object.
        var repository = DispatchProxy.Create<IGameRepository, Repository>();
        ((Repository)(object)repository).BonusApplied = bonusApplied;
        return (new RatingCalculator(new EloSystem(5), repository), (Repository)(object)repository);
    }

    /// <summary>
    /// Hand ids 11 and 22 and game id 77 are what the recorded checks and marks are compared
    /// against.
    /// </summary>
    private static GameModel Game(int qualification1, int qualification2, decimal score1, decimal score2) => new()
    {
        Id = 77, Score1 = score1, Score2 = score2, ConfirmDate = DateTime.Now,
        PlayerHand1 = new HandModel { Id = 11, PlayerId = 1, Rating = 1000, Games = 40, QualificationPoints = qualification1 },
        PlayerHand2 = new HandModel { Id = 22, PlayerId = 2, Rating = 1000, Games = 40, QualificationPoints = qualification2 },
    };

    [Fact]
    public async Task UnqualifiedWinnerGetsTheBonusOncePerPair_QualifiedLoserKeepsRating()
    {
        var (calculator, repository) = Calculator(bonusApplied: false);

        var (_, _, delta1, delta2) = await calculator.CalculateNewRatingAsync(Game(0, 10, 3, 0));

        // Plain Elo gives +/-6 (factor 20 * 0.5, one step scaled by 3/5); the bonus recalculates with factor 80.
        Assert.Equal((24, 0), (delta1, delta2));
        // The check is made once, with the hand ids in game order.
        Assert.Equal([(11, 22)], repository.BonusChecks);
        Assert.Equal([77], repository.BonusMarks);
    }

    [Fact]
    public async Task AfterTheBonus_UnqualifiedLoserLosesHalf()
    {
        var (calculator, repository) = Calculator(bonusApplied: true);

        // The bonus has already been applied and the unqualified player loses 0:3. It loses only
        // half of the plain Elo 6, so -3, while the winner keeps +6; nothing is marked.
        var (_, _, delta1, delta2) = await calculator.CalculateNewRatingAsync(Game(0, 10, 0, 3));

        Assert.Equal((-3, 6), (delta1, delta2));
        Assert.Empty(repository.BonusMarks);
    }

    [Fact]
    public async Task TwoQualifiedPlayersGetPlainElo()
    {
        var (calculator, repository) = Calculator(bonusApplied: false);

        var (_, _, delta1, delta2) = await calculator.CalculateNewRatingAsync(Game(10, 10, 3, 0));

        // With both players qualified the result is plain Elo, and the repository is never asked
        // about the bonus.
        Assert.Equal((6, -6), (delta1, delta2));
        Assert.Empty(repository.BonusChecks);
    }
}
