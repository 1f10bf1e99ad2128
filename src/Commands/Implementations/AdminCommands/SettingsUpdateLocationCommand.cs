/*
 * Admin handler that gives the settings action this command's culture and updates the chat
 * location. It passes Message, Player and Model, which starts as a new LocationCommandData and is
 * passed as it stands.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.AdminCommands;

public class SettingsUpdateLocationCommand : AbstractCommand
{
    private readonly ChatSettingsAction _settingsSR;

    public SettingsUpdateLocationCommand(ChatSettingsAction _settingsSR)
    {
        this._settingsSR = _settingsSR;
        Model = new LocationCommandData();
    }

    internal LocationCommandData Model { get; set; }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction(_settingsSR)
            .UpdateChatLocationAsync(Message, Player, Model, cancellationToken);
    }
}
