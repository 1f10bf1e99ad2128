/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits ShowLanguagesAsync with the query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsShowLanguagesCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public SettingsShowLanguagesCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).ShowLanguagesAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
