/*
 * Forwards the incoming message to the chat settings action's MigrateChatAsync. It passes only the
 * message and the cancellation token, not the current player.
 */
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class ChatMigrationCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public ChatMigrationCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            await InitializeAction(_settingsSR).MigrateChatAsync(Message!, cancellationToken);
        }
    }
}
