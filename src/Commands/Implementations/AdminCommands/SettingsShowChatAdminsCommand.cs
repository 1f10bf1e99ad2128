/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits ShowChatAdminsAsync with the query and the current player; nothing is parsed here.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsShowChatAdminsCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public SettingsShowChatAdminsCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).ShowChatAdminsAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
