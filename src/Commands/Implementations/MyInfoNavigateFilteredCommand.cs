/*
 * Routes a paging callback for the filtered history view to the history action. After
 * InitializeAction, NavigateThroughFilteredHistoryAsync gets the CallbackQuery and the Player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class MyInfoNavigateFilteredCommand : AbstractCommand
{
    private readonly HistoryAction _historySR;

    public MyInfoNavigateFilteredCommand(HistoryAction historySR)
    {
        _historySR = historySR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_historySR)
            .NavigateThroughFilteredHistoryAsync(CallbackQuery!, Player!, cancellationToken);
    }
}
