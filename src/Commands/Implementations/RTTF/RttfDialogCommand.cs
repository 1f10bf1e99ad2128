/*
 * Handles one dialog message by awaiting the prepared profile settings action's LinkWithRTTFAsync
 * with the Message, the Player and this command's model.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations.RTTF;

public class RttfDialogCommand : AbstractCommand
{
    private readonly ProfileSettingsAction _profileSettingsSR;

    public RttfDialogCommand(ProfileSettingsAction profileSettingsSR)
    {
        _profileSettingsSR = profileSettingsSR;
        // Each instance owns a fresh RttfLinkCommandData, and that object is what the link call
        // receives.
        Model = new RttfLinkCommandData();
    }

    internal RttfLinkCommandData Model { get; set; }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<ProfileSettingsAction>(_profileSettingsSR).LinkWithRTTFAsync(Message, Player, Model, cancellationToken);
    }
}
