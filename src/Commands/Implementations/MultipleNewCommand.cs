/*
 * Splits one message holding several new-game commands into one sub-message per bot command. Each
 * piece is built through the command factory, and the valid models plus the failed texts go to
 * RegisterNewGamesAsync. A piece runs from one bot command up to the next, with entity offsets
 * rebased to its start. For '/new @a @b 3:1 /new @c @d 2:0', the first piece is '/new @a @b 3:1 '
 * and the second runs to the end.
 */
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.Commands.Models;

namespace ALDENO.Commands.Implementations;

public class MultipleNewCommand : AbstractCommand
{
    private INewGameAction _newGameSR;

    private ICommandBuilder _commandsFactory;

    public MultipleNewCommand(
        INewGameAction _newGameSR,
        ICommandBuilder _commandsFactory)
    {
        this._newGameSR = _newGameSR;
        this._commandsFactory = _commandsFactory;
    }

    /// <summary>
    /// Entities before the first bot command are dropped. A message without text or entities gives
    /// two empty lists.
    /// </summary>
    internal List<NewCommandData> ParseCommands(out List<string> failedCommands)
    {
        failedCommands = [];
        List<NewCommandData> result = [];

        if (Message!.Entities == null || Message.Text == null || Message.Entities.Length == 0)
        { 
            return result;
        }

        Message newMessage = new() { From = Message.From, Chat = Message.Chat };
        MessageEntity? prevNewEntity = null;

        var lastPosition = 0;
        foreach (var entity in Message.Entities)
        {
            lastPosition++;
            // lastPosition is the 1-based index of entity. A piece is closed at each later bot
            // command, and also at the last entity so the final piece isn't lost.
            if (entity.Type == MessageEntityType.BotCommand || lastPosition == Message.Entities.Length)
            {
                if (prevNewEntity != null)
                {
                    // A trailing non-command entity belongs to the final piece, so it is added and
                    // the text runs to the end. Otherwise the text stops where this command
                    // begins.
                    if (lastPosition == Message.Entities.Length && entity.Type != MessageEntityType.BotCommand)
                    {
                        AddEntity(newMessage, prevNewEntity, entity);
                        newMessage.Text = Message.Text[prevNewEntity.Offset..];
                    }
                    else
                    {
                        newMessage.Text = Message.Text[prevNewEntity.Offset..entity.Offset];
                    }

                    // The factory is awaited synchronously. A result that isn't a NewCommand,
                    // lacks hands or scores, or pits SimilarTo hands against each other is
                    // recorded by its text as failed.
                    var command = _commandsFactory.CreateCommandAsync(newMessage, Player, BotSettings).GetAwaiter().GetResult() as NewCommand;
                    if (command != null && command.Model.IsFull() && !command.Model.Hand1!.SimilarTo(command.Model.Hand2!))
                    {
                        result.Add(command.Model);
                    }
                    else
                    {
                        failedCommands.Add(newMessage.Text);
                    }

                    // last command was invalid
                    if (entity.Type == MessageEntityType.BotCommand && lastPosition == Message.Entities.Length)
                    {
                        // A bot command as the very last entity opens a piece that is never
                        // parsed, so its text to the end goes straight to the failed list.
                        failedCommands.Add(Message.Text[entity.Offset..]);
                    } 
                }

                newMessage = new Message { From = Message.From, Chat = Message.Chat };
                prevNewEntity = entity;
            }

            // Every entity, including the command that opens the piece, is copied into the current
            // piece with its offset relative to prevNewEntity.
            AddEntity(newMessage, prevNewEntity, entity);
        }

        return result;
    }

    public override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var commands = ParseCommands(out var failedCommands);
        await this.InitializeAction(_newGameSR)
            .RegisterNewGamesAsync(Message!, commands, failedCommands, cancellationToken);
    }

    /// <summary>
    /// Copies one entity into newMessage, shifting Offset by prevNewEntity's so it indexes the
    /// piece's own Text. For example, a mention at 20 in a piece starting at 15 lands at 5. The
    /// entity array is rebuilt with the copy appended.
    /// </summary>
    internal static void AddEntity(Message newMessage, MessageEntity? prevNewEntity, MessageEntity entity)
    {
        MessageEntity newEntity = new MessageEntity
        {
            Type = entity.Type,
            User = entity.User,
            Language = entity.Language,
            Url = entity.Url,
            Length = entity.Length,
            Offset = entity.Offset - (prevNewEntity == null ? 0 : prevNewEntity.Offset),
        };
        var newEntityList = newMessage.Entities == null ? new List<MessageEntity>() : new List<MessageEntity>(newMessage.Entities);
        newEntityList.Add(newEntity);
        newMessage.Entities = [.. newEntityList];
    }
}
