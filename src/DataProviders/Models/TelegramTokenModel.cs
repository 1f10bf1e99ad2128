/*
 * Maps the TelegramTokens table, where each row ties a Guid token to a player by PlayerId and
 * records its creation time.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ALDENO.DataProviders.Models
{
    [Table("TelegramTokens")]
    public class TelegramTokenModel
    {
        [Key]
        public int Id { get; set; }
        public Guid Token { get; set; }
        public int PlayerId { get; set; }
        public DateTime Created { get; set; }
        public PlayerModel? Player { get; set; }
    }
}
