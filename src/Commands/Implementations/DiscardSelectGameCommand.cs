/*
 * Routes a callback that toggles one game in the discard list to the discard action. After
 * InitializeAction, SelectGameAsync gets the CallbackQuery, the Player and the token.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class DiscardSelectGameCommand : AbstractCommand
{
    private readonly IDiscardAction _discardSR;

    public DiscardSelectGameCommand(IDiscardAction discardSR)
    {
        _discardSR = discardSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_discardSR)
            .SelectGameAsync(CallbackQuery, Player, cancellationToken);
    }
}
