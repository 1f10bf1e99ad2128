using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents a private message between players.
    /// </summary>
    [Table("PrivateMessages")]
    public class PrivateMessagesModel
    {
        [Key]
        public int Id { get; set; }

        public int SenderId { get; set; }
        /// <summary>
        /// Null until loaded or set, so a new message with only SenderId set is saved against that
        /// player.
        /// </summary>
        public PlayerModel Sender { get; set; } = null!;

        public int RecipientId { get; set; }
        public PlayerModel? Recipient { get; set; }

        /// <summary>
        /// Gets or sets the message text
        /// </summary>
        public string Content { get; set; } = string.Empty;

        public DateTime SentAt { get; set; }

        public bool IsRead { get; set; }

        public Point? Location { get; set; }

        /// <summary>
        /// Not stored; false on every loaded row until code in this assembly sets it.
        /// </summary>
        [NotMapped]
        public bool IsLastMessage { get; internal set; }
    }
}
