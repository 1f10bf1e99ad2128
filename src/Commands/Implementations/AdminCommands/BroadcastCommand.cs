/*
 * Handles a callback query by running the broadcast action through InitializeAction. It then
 * awaits BroadcastAsync with the query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class BroadcastCommand : AbstractCommand
    {
        private readonly BroadcastAction _broadcastSR;

        public BroadcastCommand(BroadcastAction broadcastSR)
        {
            _broadcastSR = broadcastSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_broadcastSR).BroadcastAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
