using ALDENO.Actions;
using Telegram.Bot.Types;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;
using ALDENO.Commands.Parsers;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Implementations;

/// <summary>
/// Parses "/new" into a NewCommandData model: an optional first player, a second player and a
/// score, then hands the model to the new game action.
/// </summary>
public class NewCommand : AbstractCommand
{
    //Add service that should be dependency injected in constructor and assigned in constructor:
    private readonly IDbService _databaseSR;
    private readonly INewGameAction _newGameSR;
    private readonly IPlayerEntityParser _playerEntityParserSR;

    //Connection between command and service, specific action
    private const string COMMAND_NAME = "/new";

    public NewCommand(IDbService _databaseSR, INewGameAction _newGameSR, IPlayerEntityParser _playerEntityParserSR)
    {
        this._databaseSR = _databaseSR;
        this._newGameSR = _newGameSR;
        this._playerEntityParserSR = _playerEntityParserSR;
        Model = new();
    }

    internal NewCommandData Model { get; set; }

    internal override AbstractCommand ParseMessage()
    {
        // The raw text is stored before the command check, so Model.Command is set even when
        // parsing returns null.
        Model.Command = Message.Text;

        //Check if incoming message can be associated with our command
        if(Message.GetCommandName(COMMAND_NAME) == null)
            return null;

        //validating and parsing input
        if (Message.Entities == null || Message.Text == null)
            return null;

        Model.ChatId = Message.Chat.Id;
        Model.TopicId = Message.GetTopicId();

        /*      /new username1 username2 7:6
        *           ^*^
        *           and this shit
        */
        bool textMentioned = Message.Entities.Count(e => e.Type == Telegram.Bot.Types.Enums.MessageEntityType.TextMention || e.Type == Telegram.Bot.Types.Enums.MessageEntityType.Mention) > 1;
        
        ///new [^you^, opponent] 7:6
        if (!textMentioned && Message.From != null) 
        {
            // The parse result is ignored, so handType keeps whatever default the parser leaves
            // when no hand is given.
            _playerEntityParserSR.TryParseHandType(Message, out var handType);
            
            // Blocks on the async player lookup; the player is created if missing and tied to this
            // chat.
            Model.Hand1 = new(Message.From.GetOrCreatePlayerHandAsync(_databaseSR, handType, Model.ChatId.Value).Result);
            // The sender registering their own game counts as confirmation for player one.
            Model.IsConfirmed1 = true;
        }
        else if (textMentioned)
        {
            /*          /new username1 username2 7:6
            *               ^your opponent^
            */
            var opponent = _playerEntityParserSR.ParsePlayerAsync(Message, 1).Result;
            // A null result leaves Hand1 unset and parsing goes on.
            if (opponent != null)
            {
                Model.Hand1 = opponent;
            }
        }

        // Entity index of the second player: entity 0 is the command, so with two mentions the
        // second player is entity 2, otherwise entity 1.
        int nextPlayerSerialNumber = textMentioned ? 2 : 1;

        //trying to parse optional elements
        if(Message.Entities.Length >= 2)
        {
            /*          /new username1 username2 7:6
             *                        ^*^
             */
            var secondPlayer = _playerEntityParserSR.ParsePlayerAsync(Message, nextPlayerSerialNumber).Result;
            if(secondPlayer != null)
            {
                Model.Hand2 = secondPlayer;
            }
        }

        // The score is read from the text after the second player's entity. Example: in "/new @a
        // @b 7:6" it reads " 7:6".
        if (Message.Entities.Length >= 2) //if we have two names, it means third argument is score
        {
            /*          /new username1 username2 7:6
             *                               ^*^
             */
            string commandTail = Message.Text[(Message.Entities[nextPlayerSerialNumber].Offset + Message.Entities[nextPlayerSerialNumber].Length)..];
            // On a failed parse Score1 and Score2 keep their defaults; whether integers only are
            // allowed comes from BotSettings.
            if (ScoreParser.TryParseScoreValue(commandTail, BotSettings.OnlyIntScoreAllowed, out decimal score1, out decimal score2))
            {
                Model.Score1 = score1;
                Model.Score2 = score2;
            }
        }

        return this; //Parser returns this command back
    }

    public async override Task ExecuteAsync(CancellationToken cancellationToken)
    {
        //executing result about action
        await InitializeAction<INewGameAction>(_newGameSR).RegisterNewGameAsync(Message, Model, cancellationToken);

        // The last message is logged only when commands may not be removed.
        LogChatLastMessage = !ActionsBase.IsRemoveCommandAllowed();
    }
}
