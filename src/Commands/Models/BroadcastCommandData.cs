/*
 * Holds a broadcast request: the message to send, an optional language, the initiator and a
 * confirmation flag. IsFull needs only Command and Message set; LanguageCode and IsConfirmed
 * aren't checked.
 */
using System.Diagnostics.CodeAnalysis;
using Telegram.Bot.Types;
using ALDENO.Commands.Abstractions;
using ALDENO.Translations;

namespace ALDENO.Commands.Models;

[Serializable]
public class BroadcastCommandData : AbstractCommandModel
{
    public Message? Message { get; set; }
    public LanguageCode? LanguageCode { get; set; }
    public long InitiatorId { get; set; }
    public bool IsConfirmed { get; set; }

    [MemberNotNullWhen(true, nameof(Message))]
    public override bool IsFull()
    {
        return Command != null && Message != null;
    }
}
