/*
 * Handles a callback query by running the revert action through InitializeAction. It then awaits
 * RevertAllAsync with the query and the current player.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RevertAllCommand : AbstractCommand
    {
        private readonly IRevertAction _revertSR;
        public RevertAllCommand(IRevertAction revertSR)
        {
            _revertSR = revertSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_revertSR).RevertAllAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
