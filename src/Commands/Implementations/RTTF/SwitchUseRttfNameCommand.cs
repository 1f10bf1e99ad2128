/*
 * Handles a callback query by preparing the injected profile settings action and awaiting its
 * SwitchUseRttfNameAsync with the CallbackQuery and the current Player, passing cancellation
 * through.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.RTTF;

public class SwitchUseRttfNameCommand : AbstractCommand
{
    private readonly ProfileSettingsAction _profileSettingsSR;

    public SwitchUseRttfNameCommand(ProfileSettingsAction profileSettingsSR)
    {
        _profileSettingsSR = profileSettingsSR;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<ProfileSettingsAction>(_profileSettingsSR)
            .SwitchUseRttfNameAsync(CallbackQuery, Player, cancellationToken);
    }
}
