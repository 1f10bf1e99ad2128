/*
 * Handles the general help request: InitializeAction prepares the injected help action, and its
 * Usage method then gets the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .Usage(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
