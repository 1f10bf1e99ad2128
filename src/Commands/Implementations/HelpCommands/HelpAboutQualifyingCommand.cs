/*
 * Handles a help request by preparing the injected help action once, then awaiting
 * AboutQualifyingAsync with the Message and the translation taken from that same prepared action.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpAboutQualifyingCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpAboutQualifyingCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The prepared instance is kept in a local so the Translation argument comes from the same
        // initialized action.
        var help = InitializeAction<HelpAction>(_helpSR);
        await help.AboutQualifyingAsync(Message, help.Translation(), cancellationToken);
    }
}
