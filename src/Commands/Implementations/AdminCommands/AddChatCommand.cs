/*
 * Links the bot with the chat the incoming message came from. It fetches that chat from Telegram
 * by the message's chat id, then passes the message, the current player and the fetched chat to
 * the chat settings action's LinkBotWithChatAsync.
 */
using Telegram.Bot;
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;

namespace ALDENO.Commands.Implementations.AdminCommands
{
    public class AddChatCommand : AbstractCommand
    {
        private readonly ChatSettingsAction _settingsSR;

        public AddChatCommand(ChatSettingsAction settingsSR)
        {
            _settingsSR = settingsSR;
        }

        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            var _action = InitializeAction(_settingsSR);

            var _newChat = await BotClient!.GetChat(Message!.Chat.Id, cancellationToken);
            await _action.LinkBotWithChatAsync(Message, Player!, _newChat, cancellationToken);
        }
    }
}
