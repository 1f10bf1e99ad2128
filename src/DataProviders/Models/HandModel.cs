using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a hand data model.
    /// </summary>
    [Table("Hands")]
    public class HandModel
    {
        /// <summary>
        /// Gets or sets a unique identifier for the hand.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the player.
        /// </summary>
        public int PlayerId { get; set; }

        /// <summary>
        /// The column accepts only 'Main' and 'Weak'. A new HandType member needs this list and the
        /// database column extended too.
        /// </summary>
        [Column(TypeName = "enum('Main','Weak')")]
        public HandType HandType { get; set; }

        /// <summary>
        /// Gets or sets the current rating points
        /// </summary>
        public int Rating { get; set; } = 1000;

        /// <summary>
        /// Gets or sets the games count value
        /// </summary>
        public int Games { get; set; }

        /// <summary>
        /// Gets or sets the qualification points
        /// </summary>
        public int QualificationPoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the inactive player was warned
        /// </summary>
        public bool IsInactiveNotificationSent { get; set; }

        /// <summary>
        /// Gets or sets the hand comment
        /// </summary>
        public string? Comment { get; set; }

        /// <summary>
        /// Reads Player, which has no default: queries of hands load it, and a hand made in code
        /// must set it before this is read.
        /// </summary>
        [NotMapped]
        public IList<ImageModel> Images => Player.Images;

        /// <summary>
        /// Gets associated <see cref="PlayerModel"/>. Null until loaded or set, so a new hand with
        /// only PlayerId set is saved against that player.
        /// </summary>
        public PlayerModel Player { get; set; } = null!;

        /// <summary>
        /// Gets or sets the associated <see cref="ImportModel"/> object
        /// </summary>
        public ImportModel? Import { get; set; }

        /// <summary>
        /// Gets a display name of the player hand
        /// </summary>
        [NotMapped]
        public string Name => Player.GetDisplayName();

        /// <summary>
        /// These pass-through properties read Player, so it must be loaded or set, as for Images.
        /// </summary>
        [NotMapped]
        public long? TelegramUserId => Player.TelegramUserId;

        [NotMapped]
        public string? TelegramUsername => Player.TelegramUsername;

        [NotMapped]
        public string? LanguageCode => Player.LanguageCode;

        [NotMapped]
        public bool IsPMAllowed => Player.IsPMAllowed;

        [NotMapped]
        public bool IsExternal => Player.IsExternal;

        /// <summary>
        /// Gets or sets the number of external tournaments for this hand.
        /// </summary>
        public int? ExternalTournamentsCount { get; set; }

        /// <summary>
        /// Gets or sets whether the hand is rated
        /// </summary>
        public bool IsRated { get; set; }

        /// <summary>
        /// E.g. "Ann (id: 5, Main, rating: 1000)"; Name needs Player loaded to show a real name.
        /// </summary>
        public override string ToString() => $"{Name} (id: {Id}, {HandType}, rating: {Rating})";
    }
}
