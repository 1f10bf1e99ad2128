using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a player hand import to the external rating system data.
    /// </summary>
    [Table("Imports")]
    public class ImportModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the import.
        /// </summary>
        [Key, Required]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the hand.
        /// </summary>
        public int HandId { get; set; }

        /// <summary>
        /// Gets or sets the import date and time
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the rating before import
        /// </summary>
        public int OldRating { get; set; }

        /// <summary>
        /// Gets or sets the rating after the import
        /// </summary>
        public int NewRating { get; set; }

        /// <summary>
        /// Gets or sets the previous games count value
        /// </summary>
        public int OldGames { get; set; }

        /// <summary>
        /// Gets or sets the games count after the import
        /// </summary>
        public int NewGames { get; set; }

        /// <summary>
        /// Gets or sets the imported rating
        /// </summary>
        public int ExternalRating { get; set; }

        /// <summary>
        /// Gets or sets the name of the external rating system
        /// </summary>
        [MaxLength(10)]
        public string RatingSystem { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a profile URL
        /// </summary>
        public string ProfileLink { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the import admin ID
        /// </summary>
        public int? ImportedById { get; set; }

        /// <summary>
        /// Navigation for HandId; HandModel.Import refers back to a single row only.
        /// </summary>
        public HandModel? Hand { get; set; }
        /// <summary>
        /// Navigation for ImportedById; null when no admin is recorded.
        /// </summary>
        public PlayerModel? ImportedBy { get; set; }
    }
}
