using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a game data model.
    /// </summary>
    [Table("Games")]
    public class GameModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the game.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Optional link to a Chats row; null leaves the game without a chat.
        /// </summary>
        public int? ChatId { get; set; }
        public ChatModel? Chat { get; set; }

        /// <remarks> Another integer ID, typically corresponding to a Telegram chat or user ID. </remarks>
        public int? TelegramTopicId { get; set; }
        /// <summary>
        /// Message of the game post; together with ChatId and TelegramTopicId it locates that post.
        /// </summary>
        public int? TelegramMessageId { get; set; }

        /// <summary>
        /// Raw Telegram chat and message ids of player 1's own copy. Unlike ChatId this is a long
        /// with no navigation, so it is not a key into Chats.
        /// </summary>
        public long? Player1ChatId { get; set; }
        public int? Player1MessageId { get; set; }

        /// <summary>
        /// Same pair for player 2; both stay null when no copy was sent.
        /// </summary>
        public long? Player2ChatId { get; set; }
        public int? Player2MessageId { get; set; }

        /// <summary>
        /// Gets or sets the submit date and time of the game.
        /// </summary>
        public DateTime SubmitDate { get; set; } = DateTime.Now;

        /// <summary>
        /// Gets or sets the score for player 1.
        /// </summary>
        [Column(TypeName = "decimal(3, 1)")]
        public decimal Score1 { get; set; }

        /// <summary>
        /// Gets or sets the score for player 2.
        /// </summary>
        [Column(TypeName = "decimal(3, 1)")]
        public decimal Score2 { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the game was confirmed.
        /// </summary>
        public DateTime? ConfirmDate { get; set; }

        /// <summary>
        /// Gets or sets the rating delta for player 1.
        /// </summary>
        public int RatingDelta1 { get; set; }

        /// <summary>
        /// Gets or sets the rating delta for player 2.
        /// </summary>
        public int RatingDelta2 { get; set; }

        /// <summary>
        /// Gets or sets the starting rating for player 1.
        /// </summary>
        public int StartRatingPlayer1 { get; set; }

        /// <summary>
        /// Gets or sets the starting rating for player 2.
        /// </summary>
        public int StartRatingPlayer2 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the game is a qualifying game.
        /// </summary>
        public bool IsQualifying { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the qualifying multiplier is applied.
        /// </summary>
        public bool IsQualifyingMultiplierApplied { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the game is confirmed by player 1.
        /// </summary>
        public bool IsConfirmed1 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the game is confirmed by player 2.
        /// </summary>
        public bool IsConfirmed2 { get; set; }

        /// <summary>
        /// Null for games outside a tournament; Tournament is the matching navigation.
        /// </summary>
        public int? TournamentId { get; set; }

        /// <summary>
        /// Gets or sets the number of reminder attempts.
        /// </summary>
        public short ReminderAttempts { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the player who discarded the game.
        /// </summary>
        public int? DiscardedById { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the player's hand 1.
        /// </summary>
        public int PlayerHand1Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the player's hand 2.
        /// </summary>
        public int PlayerHand2Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the game is valuable.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
        public bool IsValuable { get; set; }

        /// <summary>
        /// Gets or sets the first player's hand.
        /// </summary>
        public HandModel? PlayerHand1 { get; set; }

        /// <summary>
        /// Gets or sets the second player's hand.
        /// </summary>
        public HandModel? PlayerHand2 { get; set; }

        /// <summary>
        /// Navigation for TournamentId; it is not loaded unless the query includes it.
        /// </summary>
        public TournamentModel? Tournament { get; set; }

        /// <summary>
        /// Gets or sets the player who discarded the game.
        /// </summary>
        public PlayerModel? DiscardedBy { get; set; }

        /// <summary>
        /// Gets the first player's card.
        /// </summary>
        [NotMapped]
        public PlayerHand PlayerCard1 => new(PlayerHand1!);

        /// <summary>
        /// Gets the second player's card.
        /// </summary>
        [NotMapped]
        public PlayerHand PlayerCard2 => new(PlayerHand2!);

        /// <summary>
        /// Shows hand ids rather than names, so it works without loaded navigations. For example,
        /// game 42 between hands 7 and 9 scoring 3 and 1 gives "42: 7 vs 9, 3:1".
        /// </summary>
        public override string ToString() => $"{Id}: {PlayerHand1Id} vs {PlayerHand2Id}, {Score1}:{Score2}";
    }
}
