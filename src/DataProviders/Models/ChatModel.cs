using NetTopologySuite.Geometries;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;

namespace ALDENO.DataProviders.Models
{
    /// <summary>
    /// Represents Telegram chat data model.
    /// </summary>
    [Table("Chats")]
    public class ChatModel
    {
        /// <summary>
        /// Gets or sets the unique identifier for the chat.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// ID of the chat
        /// </summary>
        public long TelegramChatId { get; set; }

        /// <summary>
        /// Default topic ID value
        /// </summary>
        public int? DefaultTopicId { get; set; }

        /// <summary>
        /// Chat language code
        /// </summary>
        public string LanguageCode { get; set; } = "en";

        /// <summary>
        /// Chat top limit
        /// </summary>
        public int TopLimit { get; set; } = 20;

        /// <summary>
        /// Chat top interval
        /// </summary>
        [Column(TypeName = "enum('Full','Daily','Weekly','Monthly','Yearly')")]
        public TopInterval TopInterval { get; set; } = TopInterval.Monthly;

        /// <summary>
        /// Chat title, shown by ToString together with the Telegram chat id and link.
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// Chat invite link
        /// </summary>
        public string? ChatLink { get; set; }

        /// <summary>
        /// Last message ID value
        /// </summary>
        public int? LastMessageId { get; set; }

        /// <summary>
        /// Last message player ID value
        /// </summary>
        public int? LastMessagePlayerId { get; set; }

        /// <summary>
        /// Last date the chat was updated (message posted, level up/down, etc)
        /// </summary>
        public DateTime UpdateDate { get; set; }

        /// <summary>
        /// Players who administer this chat; PlayerModel.AdminChats is the player-side list.
        /// </summary>
        public IList<PlayerModel> Admins { get; set; } = new List<PlayerModel>();
        /// <summary>
        /// Navigation for LastMessagePlayerId; null when no id is set or when it was not loaded.
        /// </summary>
        public PlayerModel? LastMessagePlayer { get; set; }
        /// <summary>
        /// Link rows holding each member's last activity date in this chat.
        /// </summary>
        public IList<PlayersChatsModel> PlayersChats { get; set; } = new List<PlayersChatsModel>();

        public bool RemoveJoinMessages { get; set; }
        /// <summary>
        /// NetTopologySuite point; null when the chat has no location.
        /// </summary>
        public Point? Location { get; set; }

        /// <summary>
        /// Null Name or ChatLink appear as empty text, e.g. "-100123: Club ()".
        /// </summary>
        public override string ToString() => $"{TelegramChatId}: {Name} ({ChatLink})";
    }
}
