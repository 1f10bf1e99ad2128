/*
 * Top-list request. The constructor seeds Type and Limit from the in-chat top settings of
 * AldenoConfiguration, TargetChatId starts null, and IsFull defers entirely to the base check.
 */
using ALDENO.Commands.Abstractions;
using ALDENO.Configuration;
using ALDENO.Types;

namespace ALDENO.Commands.Models;

[Serializable]
public class TopCommandData : AbstractCommandModel
{
    public TopCommandData(AldenoConfiguration _aldenoConfiguration)
    {
        Type = _aldenoConfiguration.TopIntervalInChat;
        Limit = _aldenoConfiguration.TopLimitInChat;
    }

    public TopInterval Type { get; set; }

    public int Limit { get; set; }

    public int? TargetChatId { get; set; }

    public override bool IsFull()
    {
        return base.IsFull();
    }
}
