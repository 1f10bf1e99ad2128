/*
 * Awaits the prepared top action's UpdatePlayerLocationAsync with the Message, the Player and this
 * command's own LocationCommandData, which each instance creates fresh.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations;

public class TopUpdateLocationCommand : AbstractCommand
{
    private readonly TopAction _topSR;

    public TopUpdateLocationCommand(TopAction _top)
    {
        this._topSR = _top;
        Model = new LocationCommandData();
    }

    internal LocationCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction(_topSR)
            .UpdatePlayerLocationAsync(Message, Player, Model, cancellationToken);
    }
}
