/*
 * Awaits the force-confirm action's AskForceConfirmAsync for the incoming message and current
 * player, then sets LogChatLastMessage to false. If the action throws, that assignment never runs.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class ForceConfirmAskCommand : AbstractCommand
    {
        private readonly ForceConfirmAction _forceSR;

        public ForceConfirmAskCommand(ForceConfirmAction forceSR)
        {
            _forceSR = forceSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_forceSR).AskForceConfirmAsync(Message!, Player!, cancellationToken);

            LogChatLastMessage = false;
        }
    }
}
