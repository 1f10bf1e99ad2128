using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a dialog with a user.
    /// </summary>
    [Table("Dialogs")]
    public class DialogModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the dialog.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// The current TelegramChatId of this dialog.
        /// </summary>
        /// <remarks> Another integer ID, typically corresponding to a Telegram chat or user ID. </remarks>
        public long TelegramChatId { get; set; }

        /// <summary>
        /// Gets or sets an integer telegram forum topic ID
        /// </summary>
        public int? TelegramTopicId { get; set; }

        /// <summary>
        /// Gets or sets a telegram message ID
        /// </summary>
        public int TelegramMessageId { get; set; }

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        public string CommandType { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the serialized command object.
        /// </summary>
        [Column(TypeName = "blob")]
        public string ICommandClass { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the unique identifier of the player.
        /// </summary>
        public int? PlayerId { get; set; }
        /// <summary>
        /// Navigation for PlayerId. It is also null when the query did not include it, so check
        /// PlayerId to learn whether a player is linked.
        /// </summary>
        public PlayerModel? Player { get; set; }

        /// <summary>
        /// Gets or sets whether finished communication
        /// </summary>
        public bool IsCompleted { get; set; }

        /// <summary>
        /// The date and time when this dialog was updated
        /// </summary>
        public DateTime UpdateDate { get; set; }
    }
}
