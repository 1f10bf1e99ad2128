using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class MessageExtensions
{
    /// <summary>
    /// Set noMessageId when the ids should point at the chat and topic and not at this message.
    /// </summary>
    public static TelegramIds GetTelegramIds(this Message message, bool noMessageId = false)
    {
        return new TelegramIds(
            chatId: message.Chat.Id,
            messageId: noMessageId ? null : message.Id,
            topicId: message.GetTopicId()
        );
    }

    /// <summary>
    /// MessageThreadId is also set on replies outside forum topics, so it is used only when the
    /// message is a topic message.
    /// </summary>
    public static int? GetTopicId(this Message message)
    {
        return message.IsTopicMessage ? message.MessageThreadId : null;
    }

    /// <summary>
    /// Returns the message Id to reply to if the original message was replying,
    /// or the current message id in the current group.
    /// This should be used to handle reply more deeply.
    /// </summary>
    /// <returns>The message Id to reply to</returns>
    public static int GetReplyOrCurrentMessageId(this Message message)
    {
        return message.GetReplyToMessage()?.MessageId ?? message.Id;
    }

    public static Message? GetReplyToMessage(this Message message)
    {
        // In a forum topic, a message with no explicit reply has ReplyToMessage set to the topic's
        // root message, whose id equals the thread id. That implicit reply is treated as no reply.
        return message.IsTopicMessage
            ? message.ReplyToMessage?.MessageId == message.GetTopicId()
                ? null
                : message.ReplyToMessage
            : message.ReplyToMessage;
    }

    /// <summary>
    /// Extracts a command from a message
    /// </summary>
    /// <param name="message">The message containing the command</param>
    /// <param name="expectedCommand">(optional) This method returns the command if it's equal to the expected command</param>
    /// <param name="botName">(optional) Use the botName to control only commands addressed to me</param>
    public static string? GetCommandName(this Message message, string? expectedCommand = null, string? botName = null)
    {
        // Only a message whose first entity is a bot command is considered.
        if (message.Entities is not [{ Type: MessageEntityType.BotCommand }, ..])
            return null;

        // Takes the first entity's Length from the trimmed text, which assumes the command starts
        // the text. "/Top@MyBot x" gives ["/top", "mybot"].
        var commandWithPossibleBotName = (message.Text?.TrimStart() ?? string.Empty)
            .Substring(0, message.Entities[0].Length).ToLower().Split('@');

        // A command addressed to a different bot is ignored. A command without an @ suffix is
        // accepted for any botName.
        if (botName != null && commandWithPossibleBotName.Length > 1 &&
            !botName.Equals(commandWithPossibleBotName[1], StringComparison.CurrentCultureIgnoreCase))
        {
            return null;
        }

        var command = commandWithPossibleBotName[0];

        // Returns the lowercased command, for example "/top". It returns null when the text does
        // not start with '/' or differs from expectedCommand.
        return command[0] != '/' || expectedCommand != null &&
            !expectedCommand.Equals(command, StringComparison.InvariantCultureIgnoreCase) ? null : command;
    }

    public static bool IsCommand(this Message message)
    {
        // The command entity must start within the first three characters, so leading spaces are
        // tolerated.
        return message is { Entities: not null, Entities.Length: > 0 }
               && message.Entities[0].Type == MessageEntityType.BotCommand
               && message.Entities[0].Offset < 3;
    }
}
