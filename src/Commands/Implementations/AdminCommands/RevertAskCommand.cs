/*
 * Awaits the revert action's AskRevertAsync for the incoming message and current player. It then
 * sets LogChatLastMessage to the negation of ActionsBase.IsRemoveCommandAllowed(), so the flag is
 * true only when that check returns false.
 */
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RevertAskCommand : AbstractCommand
    {
        private readonly IRevertAction _revertSR;

        public RevertAskCommand(IRevertAction revertSR)
        {
            _revertSR = revertSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_revertSR).AskRevertAsync(Message!, Player!, cancellationToken);

            LogChatLastMessage = !ActionsBase.IsRemoveCommandAllowed();
        }
    }
}
