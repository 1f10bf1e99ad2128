/*
 * Handles a help request: InitializeAction prepares the injected help action, and its
 * NoPmRegistrations method then receives the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpNoPmRegistrationsCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpNoPmRegistrationsCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .NoPmRegistrations(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
