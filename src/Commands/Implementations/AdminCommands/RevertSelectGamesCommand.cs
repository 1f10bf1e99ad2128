/*
 * Handles a callback query by running the revert action through InitializeAction. It then awaits
 * SelectGameAsync with the query and the current player; no model or parsed data is involved.
 */
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class RevertSelectGamesCommand : AbstractCommand
    {
        private readonly IRevertAction _revertSR;

        public RevertSelectGamesCommand(IRevertAction revertSR)
        {
            _revertSR = revertSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_revertSR).SelectGameAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
