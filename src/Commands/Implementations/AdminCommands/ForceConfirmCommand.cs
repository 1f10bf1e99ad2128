/*
 * Awaits the force-confirm action's ForceConfirmAsync for the callback query and current player,
 * then sets LogChatLastMessage to false. If the action throws, that assignment never runs.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class ForceConfirmCommand : AbstractCommand
    {
        private readonly ForceConfirmAction _forceSR;

        public ForceConfirmCommand(ForceConfirmAction forceSR)
        {
            _forceSR = forceSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_forceSR).ForceConfirmAsync(CallbackQuery!, Player!, cancellationToken);

            LogChatLastMessage = false;
        }
    }
}
