/*
 * Serializable request data holding the initiator's id and a TelegramIds value kept as
 * OriginalIds.
 */
using ALDENO.Commands.Abstractions;
using ALDENO.Types;

namespace ALDENO.Commands.Models
{
    [Serializable]
    public class ForceConfirmCommandData : AbstractCommandModel
    {
        public long InitiatorId { get; set; }
        public TelegramIds OriginalIds { get; set; }
    }
}
