/*
 * Awaits the prepared history action's WhoisCommandAsync for the Message and Player, then logs the
 * chat's last message only when removing commands is not allowed.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class WhoIsCommand : AbstractCommand
{
    private readonly HistoryAction _historySR;

    public WhoIsCommand(HistoryAction historySR)
    {
        _historySR = historySR;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<HistoryAction>(_historySR).WhoisCommandAsync(Message, Player, cancellationToken);

        LogChatLastMessage = !ActionsBase.IsRemoveCommandAllowed();
    }
}
