/*
 * Awaits the prepared top action's AskPlayerLocationAsync with the incoming Message and the
 * current Player, passing the cancellation token through.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class TopAskLocationCommand : AbstractCommand
{
    private readonly TopAction _topSR;

    public TopAskLocationCommand(TopAction _top)
    {
        _topSR = _top;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<TopAction>(_topSR)
            .AskPlayerLocationAsync(Message, Player, cancellationToken);
    }
}
