/*
 * Handles a help request: InitializeAction prepares the injected help action, and its
 * WhyWinDecreasesRating method then receives the incoming Message and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.HelpCommands;

public class HelpWinDecreasesRatingCommand : AbstractCommand
{
    private readonly HelpAction _helpSR;

    public HelpWinDecreasesRatingCommand(HelpAction helpSR)
    {
        _helpSR = helpSR;
    }

    public override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        InitializeAction<HelpAction>(_helpSR)
            .WhyWinDecreasesRating(Message, cancellationToken);
        return Task.CompletedTask;
    }
}
