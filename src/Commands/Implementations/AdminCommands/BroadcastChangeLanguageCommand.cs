/*
 * Handles a callback query by running the broadcast action through InitializeAction. It then
 * awaits ChangeLanguageAsync with the query and the current player. The model created in the
 * constructor is not passed to that call.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class BroadcastChangeLanguageCommand : AbstractCommand
    {
        private BroadcastAction _broadcast;

        public BroadcastChangeLanguageCommand(BroadcastAction _broadcast)
        {
            this._broadcast = _broadcast;
            Model = new BroadcastCommandData();
        }

        internal BroadcastCommandData Model { get; set; }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_broadcast).ChangeLanguageAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
