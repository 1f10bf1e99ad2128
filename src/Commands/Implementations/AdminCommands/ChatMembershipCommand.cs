/*
 * Forwards the incoming message to the chat settings action's OnBotMemberChangedAsync. The call
 * takes only the message and the cancellation token; no player is passed and no parameters are
 * parsed here.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class ChatMembershipCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public ChatMembershipCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).OnBotMemberChangedAsync(Message!, cancellationToken);
        }
    }
}
