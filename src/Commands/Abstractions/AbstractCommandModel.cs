/*
 * Base for parsed command data holding the command text and an optional dialog reply id.
 */
using System.Diagnostics.CodeAnalysis;

namespace ALDENO.Commands.Abstractions;

public abstract class AbstractCommandModel
{
    public string? Command { get; set; }
    public int? DialogRespondId { get; set; }

    /// <summary>
    /// Once IsFull returns true, the compiler treats Command as non-null.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Command))]
    public virtual bool IsFull()
    {
        return Command is not null;
    }
}
