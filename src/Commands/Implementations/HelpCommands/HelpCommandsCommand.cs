/*
 * Handles a help request for the command list: the injected help action is prepared with
 * InitializeAction, then Commands gets the Message and cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpCommandsCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpCommandsCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .Commands(Message,  cancellationToken);
        return Task.CompletedTask;
    }
}
