/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits AddChatAdminAsync with the query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsAddChatAdminCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public SettingsAddChatAdminCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).AddChatAdminAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
