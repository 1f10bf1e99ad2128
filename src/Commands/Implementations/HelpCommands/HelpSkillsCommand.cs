/*
 * Handles a help request: InitializeAction prepares the injected help action, and its Skills
 * method then gets the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpSkillsCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpSkillsCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .Skills(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
