/*
 * Awaits the prepared top action's AskChatAsync with the Player and the telegram ids read from the
 * Message, then switches off logging of the chat's last message.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Parsers;
using ALDENO.Extensions;

namespace ALDENO.Commands.Implementations;

public class TopPersonalCommand : AbstractCommand
{
    private readonly TopAction _topSR;

    public TopPersonalCommand(TopAction _top)
    {
        this._topSR = _top;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<TopAction>(_topSR)
            .AskChatAsync(Player, Message.GetTelegramIds(), cancellationToken);
        // This command never logs the chat's last message.
        LogChatLastMessage = false;
    }
}
