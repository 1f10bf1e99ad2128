using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a collection of Telegram images for the player.
    /// </summary>
    [Table("Images")]
    public class ImageModel
    {
        /// <summary>
        /// Gets or sets a unique identifier for the image.
        /// </summary>
        [Key, Required]
        public int Id { get; set; }

        /// <summary>
        /// The column allows only 'Avatar'; new ImageType members need the column definition
        /// changed as well.
        /// </summary>
        [Column(TypeName = "enum('Avatar')")]
        public ImageType Type { get; set; }

        /// <summary>
        /// Owning player; the image appears in that player's Images list.
        /// </summary>
        public int PlayerId { get; set; }
        public PlayerModel? Player { get; set; }

        /// <summary>
        /// Gets or sets a filename on the server.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a Telegram file ID
        /// </summary>
        public string? TelegramFileId { get; set; }
        /// <summary>
        /// The default is the UTC time the object was built, not the time it was saved, so set it
        /// explicitly on update.
        /// </summary>
        public DateTime Updated { get; set; } = DateTime.UtcNow;
    }
}
