/*
 * Handles a callback query by running the revert action through InitializeAction. It then awaits
 * RevertSelectedAsync with the query and the current player.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RevertGamesCommand : AbstractCommand
    {
        private readonly IRevertAction _revertSR;
        public RevertGamesCommand(IRevertAction revertSR)
        {
            _revertSR = revertSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_revertSR).RevertSelectedAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
