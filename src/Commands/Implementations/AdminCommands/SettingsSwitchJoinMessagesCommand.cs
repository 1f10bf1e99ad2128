/*
 * Admin callback handler that gives the settings action this command's culture and switches join
 * messages; CallbackQuery and Player must be set, or it throws.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands;

public class SettingsSwitchJoinMessagesCommand(ChatSettingsAction settingsSR) : AbstractCommand
{
    private readonly ChatSettingsAction _settingsSR = settingsSR;

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction(_settingsSR)
            .SwitchJoinMessagesAsync(CallbackQuery, Player, cancellationToken);
    }
}
