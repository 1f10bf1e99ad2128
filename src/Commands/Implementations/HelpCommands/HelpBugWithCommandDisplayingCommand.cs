/*
 * Handles a help request: InitializeAction prepares the injected help action, then
 * BugWithCommandDisplaying receives the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpBugWithCommandDisplayingCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpBugWithCommandDisplayingCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .BugWithCommandDisplaying(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
