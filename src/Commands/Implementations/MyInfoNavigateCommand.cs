/*
 * Routes a history paging callback to the history action. After InitializeAction,
 * NavigateThroughHistoryAsync gets the CallbackQuery, the Player and the cancellation token.
 */
using Telegram.Bot.Types;
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class MyInfoNavigateCommand : AbstractCommand
{
    private readonly HistoryAction _historySR;

    public MyInfoNavigateCommand(HistoryAction historySR)
    {
        _historySR = historySR;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await this.InitializeAction(_historySR)
            .NavigateThroughHistoryAsync(CallbackQuery!, Player!, cancellationToken);
    }
}
