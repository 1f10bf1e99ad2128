using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents the link between a player and a chat.
    /// </summary>
    [Table("PlayersChats")]
    public class PlayersChatsModel
    {
        /// <summary>
        /// There is no Id or [Key], so EF Core finds no key by convention; this row's key comes
        /// from model configuration.
        /// </summary>
        public int PlayersId { get; set; }
        public PlayerModel? Player { get; set; }

        public int ChatsId { get; set; }
        public ChatModel? Chat { get; set; }

        /// <summary>
        /// Gets or sets the date of the player's last activity in the chat
        /// </summary>
        [Column(TypeName = "date")]
        public DateTime LastActivity { get; set; }
    }
}
