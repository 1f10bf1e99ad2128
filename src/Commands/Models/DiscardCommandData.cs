using ALDENO.Commands.Abstractions;
using ALDENO.Types;

namespace ALDENO.Commands.Models
{
    /// <summary>
    /// Discard request. Games are keyed by an integer, each holding the score text and whether the
    /// game was a win.
    /// </summary>
    [Serializable]
    public class DiscardCommandData : AbstractCommandModel
    {
        public long InitiatorId { get; set; }
        public TelegramIds OriginalIds { get; set; }
        public Dictionary<int, (string Score, bool IsVictory)> Games { get; set; } = [];
    }
}
