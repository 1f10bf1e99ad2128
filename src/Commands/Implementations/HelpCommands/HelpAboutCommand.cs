/*
 * Handles one help request: InitializeAction prepares the injected help action, and its AboutElo
 * method then gets the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpAboutCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpAboutCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .AboutElo(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
