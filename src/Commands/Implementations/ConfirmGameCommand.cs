/*
 * Routes a single-game confirm callback to the confirm action. InitializeAction prepares it, then
 * ConfirmGameAsync gets the CallbackQuery, the Player and the cancellation token.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class ConfirmGameCommand : AbstractCommand
{
    private readonly IConfirmAction _confirmSR;

    public ConfirmGameCommand(IConfirmAction confirmSR)
    {
        _confirmSR = confirmSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_confirmSR)
            .ConfirmGameAsync(CallbackQuery, Player, cancellationToken);
    }
}
