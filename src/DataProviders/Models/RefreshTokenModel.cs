using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a refresh token model.
    /// </summary>
    [Table("RefreshTokens")]
    public class RefreshTokenModel
    {
        /// <summary>
        /// IsExpired and IsActive are not mapped, so they cannot be translated in database queries.
        /// IsExpired compares against DateTime.UtcNow, so Expires must hold UTC, and a token whose
        /// Expires equals now already counts as expired.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the player.
        /// </summary>
        [ForeignKey("Player")] public int PlayerId { get; set; }
        /// <summary>
        /// Navigation named by the ForeignKey attribute on PlayerId; null unless loaded.
        /// </summary>
        public PlayerModel? Player { get; set; }

        /// <summary>
        /// Gets or sets the token value.
        /// </summary>
        public string? Token { get; set; }

        /// <summary>
        /// Gets or sets the expiration date and time of the token.
        /// </summary>
        public DateTime Expires { get; set; }

        /// <summary>
        /// Gets a value indicating whether the token is expired.
        /// </summary>
        [NotMapped] public bool IsExpired => DateTime.UtcNow >= Expires;

        /// <summary>
        /// Gets or sets the creation date and time of the token.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Gets or sets the revocation date and time of the token.
        /// </summary>
        public DateTime? Revoked { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the token that replaced this token.
        /// </summary>
        public int? ReplacedByTokenId { get; set; }

        /// <summary>
        /// Gets a value indicating whether the token is active.
        /// </summary>
        [NotMapped] public bool IsActive => !Revoked.HasValue && !IsExpired;

        /// <summary>
        /// Gets or sets the navigation property to the token that replaced this token.
        /// </summary>
        [ForeignKey("ReplacedByTokenId")] public RefreshTokenModel? ReplacedByToken { get; set; }
    }
}
