/*
 * Handles a callback query by running the chat settings action through InitializeAction. It then
 * awaits SelectChatLanguageAsync with the query and the current player; nothing is parsed here.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Extensions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class SettingsSelectChatLanguageCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public SettingsSelectChatLanguageCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).SelectChatLanguageAsync(CallbackQuery!, Player!, cancellationToken);
        }
    }
}
