/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits SelectTopLimitAsync with the query and the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsSelectTopLimitCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public SettingsSelectTopLimitCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).SelectTopLimitAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
