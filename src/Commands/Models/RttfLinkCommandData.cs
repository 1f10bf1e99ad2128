/*
 * Holds the initiator's id and an RttfLink string that starts empty. IsFull checks only that
 * Command and the link are non-null.
 */
using System.Diagnostics.CodeAnalysis;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Models;
[Serializable]
public class RttfLinkCommandData : AbstractCommandModel
{
    public long InitiatorId { get; set; }
    public string RttfLink { get; set; } = string.Empty;

    [MemberNotNullWhen(true, nameof(RttfLink))]
    public override bool IsFull()
    {
        return Command != null && RttfLink != null;
    }
}
