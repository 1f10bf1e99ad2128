/*
 * Handles a help request: InitializeAction prepares the injected help action, and its WhoIs method
 * then gets the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpWhoisCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpWhoisCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .WhoIs(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
