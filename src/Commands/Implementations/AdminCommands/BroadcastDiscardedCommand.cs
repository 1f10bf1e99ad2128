/*
 * Handles a discard callback by running the broadcast action through InitializeAction. It then
 * awaits DiscardConfirmationAsync with the callback query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class BroadcastDiscardedCommand : AbstractCommand
    {
        private readonly BroadcastAction _broadcastSR;

        public BroadcastDiscardedCommand(BroadcastAction broadcastSR)
        {
            _broadcastSR = broadcastSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_broadcastSR).DiscardConfirmationAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
