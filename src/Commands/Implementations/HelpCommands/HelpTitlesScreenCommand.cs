/*
 * Handles a help request: InitializeAction prepares the injected help action, and its
 * CustomTitlesScreen method then receives the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpTitlesScreenCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpTitlesScreenCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .CustomTitlesScreen(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
