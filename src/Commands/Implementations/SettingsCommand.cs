/*
 * Shows settings by preparing both injected actions, then awaiting the personal profile settings
 * for the Message and Player before showing the chat list for that Player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations;

public class SettingsCommand : AbstractCommand
{
    private readonly ChatSettingsAction _chatSettingsSR;
    private readonly ProfileSettingsAction _profileSettingsSR;

    public SettingsCommand(ChatSettingsAction chatSettingsSR, ProfileSettingsAction profileSettingsSR)
    {
        _chatSettingsSR = chatSettingsSR;
        _profileSettingsSR = profileSettingsSR;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var profileSettings = InitializeAction<ProfileSettingsAction>(_profileSettingsSR);
        var chatSettings = InitializeAction(_chatSettingsSR);
        
        // The calls are awaited in order, so the chat list is shown only after the personal
        // settings call has completed.
        await profileSettings.ShowPersonalSettingsAsync(Message, Player, cancellationToken);
        await chatSettings.ShowChatListAsync(Player, cancellationToken);
    }
}
