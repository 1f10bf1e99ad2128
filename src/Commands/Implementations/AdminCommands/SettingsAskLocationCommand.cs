/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits AskChatLocationAsync with the query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsAskLocationCommand : AbstractCommand
    {
        private ChatSettingsAction _settingsSR;

        public SettingsAskLocationCommand(ChatSettingsAction _settingsSR)
        {
            this._settingsSR = _settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).AskChatLocationAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
