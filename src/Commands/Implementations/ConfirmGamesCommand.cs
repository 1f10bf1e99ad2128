/*
 * Routes a confirm-all-games callback to the confirm action. After InitializeAction,
 * ConfirmGamesAsync gets only the CallbackQuery and the cancellation token; no Player is passed.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class ConfirmGamesCommand : AbstractCommand
{
    private readonly IConfirmAction _confirmSR;

    public ConfirmGamesCommand(IConfirmAction confirmSR)
    {
        _confirmSR = confirmSR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_confirmSR)
            .ConfirmGamesAsync(CallbackQuery, cancellationToken);
    }
}
