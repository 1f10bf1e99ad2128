using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ALDENO.Types;
using ALDENO.Helpers;

namespace ALDENO.DataProviders.Models
{
    [Table("Tournaments")]
    public class TournamentModel
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the original date the tournament was held
        /// </summary>
        public DateTime OriginalDate { get; set; }

        /// <summary>
        /// Gets or sets the date and time the import was initiated
        /// </summary>
        public DateTime ImportDate { get; set; }

        /// <summary>
        /// Gets or sets the link to the tournament website
        /// </summary>
        public string Link { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the tournament name
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Null whenever Chat is not loaded, even if ChatId is set, so include Chat before reading
        /// this. The message and topic ids may be null and are passed through as they are.
        /// </summary>
        [NotMapped]
        public TelegramIds? TelegramIds => Chat is null ? null : new TelegramIds(Chat.TelegramChatId, TelegramMessageId, TelegramTopicId);

        /// <summary>
        /// Same condition as TelegramIds: without a loaded Chat no link is built.
        /// </summary>
        [NotMapped]
        public string? TelegramPostLink => Chat is null ? null : Helper.CreatePostLink(new TelegramIds(Chat.TelegramChatId, TelegramMessageId, TelegramTopicId));

        /// <summary>
        /// Optional chat where the tournament was posted; null means no post.
        /// </summary>
        public int? ChatId { get; set; }
        public ChatModel? Chat { get; set; }

        public int? TelegramTopicId { get; set; }
        public int? TelegramMessageId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the administrator who imported the tournament
        /// </summary>
        public int ImportedById { get; set; }
        /// <summary>
        /// ImportedById is not nullable, so every tournament must name an importing player; this
        /// navigation is null unless loaded.
        /// </summary>
        public PlayerModel? ImportedBy { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the import is completed
        /// </summary>
        /// <example>
        /// false - queued for processing the players' ratings
        /// </example>
        public bool IsFinished { get; set; } = true;
    }
}
