/*
 * Passes the incoming message, a BroadcastCommandData model and the current player to the
 * broadcast action's BroadcastDialogAsync. The model is created fresh in the constructor, and
 * Model is internally settable, so a caller may replace it before execution.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class BroadcastDialogCommand : AbstractCommand
    {
        private readonly BroadcastAction _broadcastSR;

        public BroadcastDialogCommand(BroadcastAction broadcastSR)
        {
            _broadcastSR = broadcastSR;

            Model = new BroadcastCommandData();
        }

        internal BroadcastCommandData Model { get; set; }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_broadcastSR).BroadcastDialogAsync(Message!, Model, Player!, cancellationToken);
        }
    }
}
