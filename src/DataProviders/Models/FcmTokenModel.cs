using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a Firebase Cloud Messaging (FCM) token model for mobile devices.
    /// </summary>
    [Table("FcmTokens")]
    public class FcmTokenModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the token.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the FCM token for the player device.
        /// </summary>
        public string? Token { get; set; }

        /// <summary>
        /// Gets or sets the time this token was created.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this token is inactive.
        /// </summary>
        public bool IsInactive { get; set; }

        /// <summary>
        /// No PlayerId property is declared, so EF Core keeps the foreign key as a shadow property.
        /// Reach the owner through this navigation or PlayerModel.FcmTokens.
        /// </summary>
        public PlayerModel? Player { get; set; }
    }
}
