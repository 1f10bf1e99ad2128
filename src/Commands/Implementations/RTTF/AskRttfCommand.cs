/*
 * Handles a callback query by preparing the injected profile settings action and awaiting its
 * AskLinkWithRTTFAsync with the CallbackQuery and the current Player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.RTTF;

public class AskRttfCommand : AbstractCommand
{
    private readonly ProfileSettingsAction _profileSettingsSR;

    public AskRttfCommand(ProfileSettingsAction profileSettingsSR)
    {
        _profileSettingsSR = profileSettingsSR;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<ProfileSettingsAction>(_profileSettingsSR).AskLinkWithRTTFAsync(CallbackQuery, Player, cancellationToken);
    }
}
