/*
 * Awaits the force-confirm action's DiscardConfirmationAsync for the callback query and current
 * player, then sets LogChatLastMessage to false. If the action throws, the flag keeps its previous
 * value.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class ForceConfirmDiscardedCommand : AbstractCommand
    {
        private readonly ForceConfirmAction _forceSR;

        public ForceConfirmDiscardedCommand(ForceConfirmAction forceSR)
        {
            _forceSR = forceSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_forceSR).DiscardConfirmationAsync(CallbackQuery!, Player!, cancellationToken);

            LogChatLastMessage = false;
        }
    }
}
