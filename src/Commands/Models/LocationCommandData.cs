/*
 * Location request data. IsFull adds a ChatId requirement on top of the base check; InitiatorId
 * and PlayerId are not part of it.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Models;

[Serializable]
public class LocationCommandData : AbstractCommandModel
{
    public long InitiatorId { get; set; }
    public int? ChatId { get; set; }
    public int? PlayerId { get; set; }

    [MemberNotNullWhen(true, nameof(ChatId))]
    public override bool IsFull()
    {
        return base.IsFull() && ChatId != null;
    }
}
