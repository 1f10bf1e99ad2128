/*
 * Handles a help request: InitializeAction prepares the injected help action, and its
 * PermissionsScreen method then receives the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpPermissionsScreenCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpPermissionsScreenCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR).PermissionsScreen(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
