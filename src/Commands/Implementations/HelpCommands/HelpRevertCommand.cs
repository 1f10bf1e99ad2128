/*
 * Handles a help request: InitializeAction prepares the injected help action, and its Revert
 * method then gets the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpRevertCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpRevertCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .Revert(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
