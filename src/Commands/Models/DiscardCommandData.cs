using ALDENO.Commands.Abstractions;
using ALDENO.Types;

namespace ALDENO.Commands.Models
{
    /// <summary>
    /// Discard request. Games are keyed by their id, each holding the button text and whether the
    /// game is selected.
    /// </summary>
    [Serializable]
    public class DiscardCommandData : AbstractCommandModel
    {
        public long InitiatorId { get; set; }
        public TelegramIds OriginalIds { get; set; }
        public Dictionary<int, (string Score, bool IsSelected)> Games { get; set; } = [];
    }
}
