using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a player data model.
    /// </summary>
    [Table("Players")]
    public class PlayerModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the player.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique Telegram user identifier for the player.
        /// </summary>
        public long? TelegramUserId { get; set; }

        /// <summary>
        /// Gets or sets the Telegram username of the player.
        /// </summary>
        public string? TelegramUsername { get; set; }

        /// <summary>
        /// Gets or sets the name of the player.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Gets or sets the RTTF username of the player.
        /// </summary>
        public string? RttfUsername { get; set; }

        /// <summary>
        /// Gets or sets the custom name of the player.
        /// </summary>
        public string? CustomName { get; set; }

        /// <summary>
        /// Gets or sets the email of the player.
        /// </summary>
        public string? Email { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the email of the player is verified.
        /// </summary>
        public bool IsEmailVerified { get; set; }

        /// <summary>
        /// Gets or sets the password of the player.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Gets or sets the language code of the player.
        /// </summary>
        [MaxLength(10)]
        public string? LanguageCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to copy PM to account
        /// </summary>
        public bool ShouldCopyPmToTelegram { get; set; } = true;

        /// <summary>
        /// Gets or sets a value indicating whether private messages (PM) are allowed for the player.
        /// </summary>
        public bool IsPMAllowed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the player name is RttfUsername
        /// </summary>
        public bool UseRttfName { get; set; } = true;

        /// <summary>
        /// Gets or sets the unique identifier for the RTTF user.
        /// </summary>
        public int? RttfUserId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the RTTF profile is confirmed.
        /// </summary>
        public bool IsRttfProfileConfirmed { get; set; }

        /// <summary>
        /// Gets a value indicating whether the player is external.
        /// </summary>
        [MemberNotNullWhen(true, nameof(RttfUserId))]
        public bool IsExternal { get; set; }

        /// <summary>
        /// Gets or sets the location of the player at the time of request
        /// </summary>
        public Point? Location { get; set; }

        /// <summary>
        /// Gets or sets the location of the last game
        /// </summary>
        public Point? LastGameLocation { get; set; }

        /// <summary>
        /// Gets or sets the date when FCM token was updated
        /// </summary>
        public DateTime? LastTokenDate { get; set; }

        /// <summary>
        /// Gets or sets the date when the avatar was last updated
        /// </summary>
        public DateTime? LastAvatarCheck { get; set; }

        /// <summary>
        /// Gets or sets the user version
        /// </summary>
        [MaxLength(20)]
        public string? Version { get; set; }

        /// <summary>
        /// Gets a list of all player hands
        /// </summary>
        public IList<HandModel> Hands { get; set; } = new List<HandModel>();

        /// <summary>
        /// Gets a list of chats where the player is the admin
        /// </summary>
        public IList<ChatModel> AdminChats { get; set; } = new List<ChatModel>();

        /// <summary>
        /// Gets a collection of player's chats
        /// </summary>
        public IList<PlayersChatsModel> PlayersChats { get; set; } = new List<PlayersChatsModel>();

        /// <summary>
        /// Maintains a list of refresh tokens.
        /// </summary>
        public IList<RefreshTokenModel> RefreshTokens { get; set; } = new List<RefreshTokenModel>();

        /// <summary>
        /// Gets or sets the collection of Firebase Cloud Messaging (FCM) tokens for the player.
        /// </summary>
        public IList<FcmTokenModel> FcmTokens { get; set; } = new List<FcmTokenModel>();

        /// <summary>
        /// Gets or sets a collection of telegram images for the player.
        /// </summary>
        public IList<ImageModel> Images { get; set; } = new List<ImageModel>();

        /// <summary>
        /// Declaring the internal constructor removes the implicit parameterless one. This one
        /// keeps new PlayerModel(), object initializers and EF Core materialization working.
        /// </summary>
        public PlayerModel() { }

        /// <summary>
        /// Includes the Telegram user id; use ToString(true) for text shown to users.
        /// </summary>
        public override string ToString() => ToString(false);

        /// <summary>
        /// String representing a custom name, or of RttfUsername/Name, 
        /// followed by the Telegram user ID in parentheses if hideTelegramUserId is not true. 
        /// Or '@abc (1)' if no RttfUsername/Name are present.
        /// </summary>
        /// <param name="hideTelegramUserId">TUserId is not included if true</param>
        public string ToString(bool hideTelegramUserId)
        {
            // Precedence: CustomName, then RttfUsername or Name depending on UseRttfName, then "@"
            // + TelegramUsername. With UseRttfName true and RttfUsername null, Name is skipped:
            // Name "Ann" and TelegramUsername "ann" give "@ann". + binds before ??, and "@" + null
            // is "@", so the result is never null and the final "" is never reached.
            string name = CustomName ?? (UseRttfName ? RttfUsername : Name) ??
                "@" + TelegramUsername ?? "";

            // E.g. "@ann (12345)"; a null TelegramUserId gives "@ann ()".
            return hideTelegramUserId ? name : $"{name} ({TelegramUserId})";
        }

        /// <summary>
        /// Builds a player with exactly one hand. A playerId of 0 marks a new row whose key the
        /// database assigns. qualificationPoints is a byte, so only 0 to 255 can be passed.
        /// </summary>
        internal PlayerModel(long? telegramUserId, string? telegramUsername, string? name, HandType handType, int rating, byte qualificationPoints, int games,
            string? languageCode, int playerId = 0)
        {
            Id = playerId;
            TelegramUserId = telegramUserId;
            TelegramUsername = telegramUsername;
            Name = name;
            LanguageCode = languageCode;

            // The hand points back at this instance, so EF Core inserts both together and fixes
            // the hand's PlayerId once the player's key is known.
            Hands.Add(new HandModel
            {
                Player = this,
                PlayerId = playerId,
                HandType = handType,
                Rating = rating,
                Games = games,
                QualificationPoints = qualificationPoints,
            });
        }
    }
}
