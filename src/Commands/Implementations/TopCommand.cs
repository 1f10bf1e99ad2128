/*
 * Parses a /top command into a TopCommandData with an interval and a row limit, then passes it to
 * the top action. In group chats each value is taken from the command arguments first, then from
 * the chat's stored settings, then from the in-chat configuration defaults. Private chats skip
 * argument parsing and keep the model's constructed values.
 */
using Telegram.Bot.Types.Enums;
using ALDENO.Actions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations;

public class TopCommand : AbstractCommand
{
    private readonly IDbService _databaseSR;
    private readonly TopAction _topSR;
    private readonly IChatService _chatService;

    private const string COMMAND_NAME = "/top";
    
    public TopCommand(IDbService databaseSR, TopAction topSR, IChatService _chatService, AldenoConfiguration _aldenoConfiguration)
    {
        this._chatService = _chatService;
        _databaseSR = databaseSR;
        _topSR = topSR;
        Model = new(_aldenoConfiguration);
    }

    internal TopCommandData Model { get; set; }

    internal override AbstractCommand ParseMessage()
    {
        Model.Command = Message.GetCommandName(COMMAND_NAME);

        //Is there command text is valid
        if(Model.Command == null || Message.Text == null || Message.Entities == null)
            return null;

        //private chat: arguments are not parsed
        if (Message.Chat.Type == ChatType.Private)
            return this;

        // Splits the text after the first entity on spaces, dropping empty parts, so "/top X 10"
        // gives ["X", "10"].
        string[] tokens = Message.Text[(Message.Entities[0].Offset + Message.Entities[0].Length)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);

        var chatId = Message.Chat.Id;

        // Blocks on the lookup. A null chat sends both values to the configuration defaults.
        var chat = _chatService.GetChatInfoAsync(chatId).Result;

        //if interval is given as argument
        if (tokens.Length >= 1 && Enum.TryParse(tokens[0], true, out TopInterval topInterval) && Enum.IsDefined(topInterval))
        {
            // Case is ignored, and IsDefined rejects numeric text such as "99", which
            // Enum.TryParse would otherwise accept.
            Model.Type = topInterval;
        }
        else if (chat != null)
        {
            Model.Type = chat.TopInterval;
        }
        else //fallback to default configuration
        {
            Model.Type = BotSettings.Configuration.TopIntervalInChat;
        }

        // Only the second token is read as the limit. If it is missing or not an int, the fallback
        // follows the same order as the interval.
        if (tokens.Length >= 2 && int.TryParse(tokens[1], out var topLimit))
        {
            Model.Limit = topLimit;
        }
        else if (chat != null)
        {
            Model.Limit = chat.TopLimit;
        }
        else //fallback to default configuration
        {
            // The group-chat fallback takes the in-chat limit, like the interval above.
            Model.Limit = BotSettings.Configuration.TopLimitInChat;
        }

        return this;
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        await InitializeAction<TopAction>(_topSR)
            .TopListAsync(Message, Player, Model, cancellationToken);
    }
}
