/*
 * Runs the my-info command. The history action passes through InitializeAction, then
 * MyInfoCommandAsync gets the triggering Message, the Player and the cancellation token.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class MyInfoCommand : AbstractCommand
{
    private readonly HistoryAction _historySR;

    public MyInfoCommand(HistoryAction historySR)
    {
        _historySR = historySR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_historySR)
            .MyInfoCommandAsync(Message!, Player!, cancellationToken);
    }
}
