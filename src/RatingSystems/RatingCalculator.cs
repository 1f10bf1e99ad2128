using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Configuration;
using ALDENO.Types;

namespace ALDENO.RatingSystems;

/// <summary>
/// Provides methods for calculating and updating player ratings based on game results using a rating system
/// abstraction.
/// </summary>
/// <remarks>RatingCalculator coordinates the registration of games, confirmation of results, and recalculation
/// of ratings for participating players. It relies on an implementation of IRatingSystem to determine rating changes
/// according to the configured algorithm, such as Elo or RTTF. Methods in this class handle rating updates for game
/// models, manage score registration, and expose the specific rating changes for each player. This class is intended
/// for use in scenarios where automated rating calculations are required, such as league management or competitive
/// play systems.</remarks>
public class RatingCalculator : IRatingCalculator
{
    /// <summary>
    /// An IRatingSystem is injected, so the same calculator works with Elo or with the RTTF-style
    /// systems.
    /// </summary>
    private IRatingSystem _ratingSystem;
    internal readonly IGameRepository _gameRepository;

    public RatingCalculator(IRatingSystem _ratingSystem, IGameRepository _gameRepository)
    {
        this._ratingSystem = _ratingSystem;
        this._gameRepository = _gameRepository;
    }

    internal async Task<GameModel> RegisterGameAsync(PlayerHand player1, PlayerHand player2, string score, TelegramIds confirmationIds, bool isConfirmed1 = true, bool isConfirmed2 = false)
    {
        // Register games
        if (!TryParseScoreValue(score, out int score1, out int score2))
        {
            // An unparsable score stops registration before anything is written.
            throw new ArgumentException($"Unable to parse input score value: {score}.");
        }

        return await _gameRepository.RegisterNewUnconfirmedGameAsync(
            player1, player2, score1, score2, isConfirmed1, isConfirmed2, confirmationIds);
    }

    /// <summary>
    /// Confirms a game result and updates the associated players' ratings based on the specified game and player.
    /// </summary>
    /// <remarks>This method should be called after a game has concluded to ensure that player ratings
    /// reflect the latest results. The operation is asynchronous and may involve database updates. Ratings are
    /// recalculated only if the game is confirmed after this call.</remarks>
    /// <param name="gameId">The unique identifier of the game to confirm.</param>
    /// <param name="playerId">The unique identifier of the player confirming the game result; must be a participant in the specified
    /// game.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the confirmed game model with updated
    /// ratings for both players.</returns>
    public async Task<GameModel> ConfirmGameAndUpdateRatingAsync(int gameId, int playerId)
    {
        var confirmedGame = await _gameRepository.ConfirmGameAsync(gameId, playerId);

        return await CalculateAndUpdateRatingAsync(confirmedGame);
    }

    async Task<GameModel> CalculateAndUpdateRatingAsync(GameModel game)
    {
        // Unconfirmed games are returned unchanged. Ratings are only calculated once both sides
        // have confirmed.
        if (game.IsConfirmed())
        {
            var (oldRating1, oldRating2, ratingDelta1, ratingDelta2) = await CalculateNewRatingAsync(game);
            return await _gameRepository.UpdateGameRatingAsync(game.Id, oldRating1, oldRating2, ratingDelta1, ratingDelta2);
        }

        return game;
    }

    /// <summary>
    /// Recalculates and updates the rating for the specified game asynchronously.
    /// </summary>
    /// <param name="game">The game for which to recalculate and update the rating. Cannot be null.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the updated game with the
    /// recalculated rating.</returns>
    public virtual async Task<GameModel> RecalculateGameRatingAsync(GameModel game)
    {
        return await CalculateAndUpdateRatingAsync(game);
    }

    internal async Task<(int oldRating1, int oldRating2, int ratingDelta1, int ratingDelta2)> CalculateNewRatingAsync(GameModel game)
    {
        ArgumentNullException.ThrowIfNull(game);

        if (!game.ConfirmDate.HasValue)
        {
            throw new ArgumentException("ConfirmDate should contain a value for confirmed games.");
        }

        if (game.PlayerHand1 == null)
        {
            throw new ArgumentNullException(nameof(game.PlayerHand1), "Unable to get player information from a database.");
        }
        if (game.PlayerHand2 == null)
        {
            throw new ArgumentNullException(nameof(game.PlayerHand2), "Unable to get player information from a database.");
        }

        var player1 = game.PlayerHand1;
        var player2 = game.PlayerHand2;

        // The pre-game ratings are kept so the stored deltas are measured from them. This matters
        // after the qualification rules change the new ratings.
        var oldRating1 = player1.Rating;
        var oldRating2 = player2.Rating;

        var canIncreaseRating400 = true;
        // The repository is only consulted when the gap exceeds 400. For closer players a gain is
        // always allowed.
        if (Math.Abs(player1.Rating - player2.Rating) > 400)
        {
            var higherRatingId = player1.Rating > player2.Rating ? player1.Id : player2.Id;
            var lowerRatingId = player1.Rating < player2.Rating ? player1.Id : player2.Id;
            canIncreaseRating400 = await _gameRepository.CanIncreaseRating400Async(higherRatingId, lowerRatingId);
        }

        _ratingSystem.CalculateNewRating(player1, player2, game.Score1, game.Score2, out int newRating1, out int newRating2, canIncreaseRating400: canIncreaseRating400);

        (newRating1, newRating2) = await ApplyQualificationRulesAsync(game, oldRating1, oldRating2, player1, player2, newRating1, newRating2, canIncreaseRating400);

        int ratingDelta1 = newRating1 - oldRating1;
        int ratingDelta2 = newRating2 - oldRating2;

        return (oldRating1, oldRating2, ratingDelta1, ratingDelta2);
    }

    /// <summary>
    /// Applies qualification rules to calculate new Elo ratings for two players based on their qualification
    /// statuses and previous ratings.
    /// </summary>
    /// <remarks>If one player has qualified and the other has not, this method ensures that only the
    /// non-qualified player receives a new Elo rating calculation according to the applicable rules.</remarks>
    /// <param name="game">The game instance containing match details used for rating calculations. Cannot be null.</param>
    /// <param name="oldRating1">The original Elo rating of the first player prior to the game.</param>
    /// <param name="oldRating2">The original Elo rating of the second player prior to the game.</param>
    /// <param name="player1">The first participant in the game. Cannot be null.</param>
    /// <param name="player2">The second participant in the game. Cannot be null.</param>
    /// <param name="newRating1">The new Elo rating for the first player, used as input and potentially updated by the qualification rules.</param>
    /// <param name="newRating2">The new Elo rating for the second player, used as input and potentially updated by the qualification rules.</param>
    /// <param name="canIncreaseRating400">Indicates whether the player whose rating exceeds the opponent's by more than 400 points
    /// may still gain rating from this game.</param>
    /// <returns>A tuple containing the adjusted Elo ratings for the first and second players after applying qualification rules.</returns>
    internal async Task<(int newRating1, int newRating2)> ApplyQualificationRulesAsync(GameModel game, int oldRating1, int oldRating2, HandModel player1, HandModel player2, int newRating1, int newRating2, bool canIncreaseRating400)
    {
        // If one player has been qualified and another one is not, recalculate rating only for a not qualified player
        if (player1.QualificationPoints < AldenoConfiguration.EloQualificationPoints ^ player2.QualificationPoints < AldenoConfiguration.EloQualificationPoints)
        {
            var ratingDelta1 = newRating1 - oldRating1;
            var ratingDelta2 = newRating2 - oldRating2;

            // Not qualified player receives a new rating with a "Qualification Bonus"
            var newQualifiedRating1 = newRating1;
            var newQualifiedRating2 = newRating2;
            // The bonus calculation happens at most once per pair of players. The marker is saved
            // before the calculation.
            if (!await _gameRepository.IsQualifyingMultiplierAppliedAsync(player1.Id, player2.Id))
            {
                await _gameRepository.SetQualifyingMultiplierAppliedAsync(game.Id); // mark that the "Qualification Bonus" has been applied
                _ratingSystem.CalculateNewRating(player1, player2, game.Score1, game.Score2, out newQualifiedRating1, out newQualifiedRating2, isQualified: true, canIncreaseRating400);
            }

            if (player1.QualificationPoints < AldenoConfiguration.EloQualificationPoints)
            {
                // The unqualified player keeps a bonus gain in full, but a loss is halved.
                // Example: old 1000 and new 960 give 980. Integer division truncates toward zero.
                newRating1 = newQualifiedRating1 > oldRating1 ? newQualifiedRating1 : oldRating1 + (newQualifiedRating1 - oldRating1) / 2;
                // The qualified player keeps a gain from the plain calculation but never loses
                // rating to an unqualified opponent.
                newRating2 = newRating2 - oldRating2 > 0 ? oldRating2 + ratingDelta2 : oldRating2;
            }
            else
            {
                newRating2 = newQualifiedRating2 > oldRating2 ? newQualifiedRating2 : oldRating2 + (newQualifiedRating2 - oldRating2) / 2;
                newRating1 = newRating1 - oldRating1 > 0 ? oldRating1 + ratingDelta1 : oldRating1;
            }
        }

        return (newRating1, newRating2);
    }

    internal static bool TryParseScoreValue(string score, out int score1, out int score2)
    {
        try
        {
            string[] points = score.Split(':');
            // "3:1" and "3 1" are both accepted. Repeated spaces are dropped so that "3  1" also
            // parses.
            if (points.Length < 2)
            {
                points = [.. score.Split(' ').Where(p => !string.IsNullOrEmpty(p))];
            }

            // Extra parts after the second are ignored. Fewer than two parts throw inside the try
            // and return false.
            score1 = int.Parse(points[0]);
            score2 = int.Parse(points[1]);
            // Negative scores are rejected, but zero is allowed. 0:0 parses successfully.
            if (score1 < 0 || score2 < 0)
            {
                return false;
            }
            return true;
        }
        catch
        {
            // The out values are zeroed on any parse failure, so callers must check the return
            // value.
            score1 = 0;
            score2 = 0;
            return false;
        }
    }
}
