using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.DataProviders.Abstractions
{
    /// <summary>
    /// Storage contract for games between hands: registration, confirmation, discard, revert,
    /// rating updates and limit checks.
    /// </summary>
    public interface IGameRepository
    {
        /// <summary>
        /// Overload keyed by PlayerHand pairs. The chat and message ids are optional and all
        /// default to null.
        /// </summary>
        Task<GameModel> RegisterNewUnconfirmedGameAsync(
            PlayerHand player1,
            PlayerHand player2,
            decimal score1,
            decimal score2,
            bool isConfirmed1,
            bool isConfirmed2,
            TelegramIds? confirmationIds,
            long? player1ChatId = null,
            int? player1MessageId = null,
            long? player2ChatId = null,
            int? player2MessageId = null);

        /// <summary>
        /// Tournament overload. Confirmation ids are required here, and no per-player confirmation
        /// flags are passed.
        /// </summary>
        Task<GameModel> RegisterNewUnconfirmedGameAsync(
            HandModel hand1,
            HandModel hand2,
            decimal score1,
            decimal score2,
            TelegramIds confirmationIds,
            int tournamentId);

        /// <summary>
        /// Same shape as the PlayerHand overload but takes HandModel. Confirmation ids are optional
        /// here too.
        /// </summary>
        Task<GameModel> RegisterNewUnconfirmedGameAsync(
            HandModel hand1,
            HandModel hand2,
            decimal score1,
            decimal score2,
            bool isConfirmed1,
            bool isConfirmed2,
            TelegramIds? confirmationIds = null,
            long? player1ChatId = null,
            int? player1MessageId = null,
            long? player2ChatId = null,
            int? player2MessageId = null);

        Task<GameModel> ConfirmGameAsync(int gameId, int playerId);

        Task<GameModel> DiscardGameAsync(int gameId, int playerId);

        /// <summary>
        /// Returns a list because one TelegramIds value can cover several games, as
        /// GetAllGamesAsync also shows.
        /// </summary>
        Task<List<GameModel>> RevertGamesAsync(
            TelegramIds confirmationIds, 
            int playerId);

        Task<GameModel> RevertGameAsync(int gameId, int playerId);

        Task<GameModel> GetGameAsync(TelegramIds confirmationIds);
        Task<GameModel> GetGameAsync(int gameId);

        /// <summary>
        /// Returns the page of games and an ImportModel together in one tuple. Images are loaded
        /// unless includeImages is false.
        /// </summary>
        Task<(List<GameModel> games, ImportModel import)> GetLatestGamesAsync(int handId, PageInfo pageInfo, bool includeImages = true, CancellationToken cancellationToken = default);

        Task<List<GameModel>> GetAllGamesAsync(TelegramIds confirmationIds);

        /// <summary>
        /// At most limit games are returned, 100 unless the caller passes another value.
        /// </summary>
        Task<List<GameModel>> GetGamesForBothAsync(
            int hand1Id,
            int hand2Id,
            DateTime untilDate,
            int limit = 100);

        Task<List<GameModel>> GetGamesForBothAsync(
            int hand1Id,
            PlayerModel player2,
            PageInfo pageInfo);

        Task<List<GameModel>> GetAllConfirmedGamesAsync();
        /// <summary>
        /// Puts the hands of the confirmed games back to their ratings before their first confirmed
        /// game, with no games or qualification points, and clears the games' qualification bonus marks.
        /// </summary>
        Task ResetConfirmedGamesRatingAsync();
        /// <summary>
        /// The defaults are a zero TimeSpan and short.MaxValue for reminderAttempts.
        /// </summary>
        Task<List<GameModel>> GetAllUnconfirmedGamesAsync(
            TimeSpan acceptableTimeSpan = default, 
            short reminderAttempts = short.MaxValue);

        Task<List<GameModel>> GetUnconfirmedGamesAsync(
            int playerId, 
            TimeSpan noOlderThan = default,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes ratings and deltas for the game found by its confirmation ids. The overload below
        /// finds the game by id.
        /// </summary>
        Task<GameModel> UpdateGameRatingAsync(
            TelegramIds confirmationIds,
            int rating1,
            int rating2,
            int ratingDelta1,
            int ratingDelta2);

        Task<GameModel> UpdateGameRatingAsync(
            int gameId,
            int rating1,
            int rating2,
            int ratingDelta1,
            int ratingDelta2);

        Task<int> GetGamesCountForBothAsync(
            int hand1Id,
            PlayerModel player2);

        Task UpdateGameMessageIdAsync(int gameId, int messageId);

        /// <summary>
        /// Checks if the qualifying multiplier was applied to any game between these two hands
        /// </summary>
        Task<bool> IsQualifyingMultiplierAppliedAsync(int hand1Id, int hand2Id);

        /// <summary>
        /// Checks whether any hand in opponent pair has played a Hand400
        /// </summary>
        Task<bool> CanIncreaseRating400Async(int high400id, int low400id);

        /// <summary>
        /// Sets the QualifyingMultiplierApplied flag to true for a game
        /// </summary>
        Task SetQualifyingMultiplierAppliedAsync(int gameId);

        /// <summary>
        /// Gets the sum of all unconfirmed game scores for a specific hand since the given date.
        /// </summary>
        Task<decimal> GetScoreCountAsync(int handId, DateTime fromDate);

        /// <summary>
        /// Validates if a new game can be registered without exceeding the daily limit.
        /// Returns a list of hand IDs that would exceed the limit, or empty list if valid.
        /// </summary>
        Task<List<int>> ValidateGamesLimitAsync(int handId1, int handId2, decimal score1, decimal score2, int days = 1);
    }
}
