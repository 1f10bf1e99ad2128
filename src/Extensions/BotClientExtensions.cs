/*
 * Wraps the Telegram Bot API calls the bot uses to send, edit and delete messages, reply inside
 * forum topics and split long texts into several messages. The RespondInChat overloads reduce
 * their inputs to a chat id, an optional topic id and an optional reply target. Those inputs come
 * from a Message, a TelegramIds value or raw ids. They then funnel into the overload that takes
 * all three, which sends HTML and keeps the reply even if its target is gone. The Safe and Try
 * methods catch some or all API failures, log them and return null or false. The other methods let
 * exceptions reach the caller.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Helpers;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class BotClientExtensions
{
    /// <summary>
    /// Sends an HTML private message to a user id and returns it. Returns null when sending fails
    /// with an AggregateException or an ApiRequestException; any other exception still propagates.
    /// </summary>
    public static async Task<Message?> SafeRespondPersonalMessage(this ITelegramBotClient botClient, ILogger logger, IDbService database,
        long tUserId, string text, CancellationToken cancellationToken, ReplyMarkup? replyMarkup = null, int? replyToMessageId = null)
    {
        // Stays null on both catch paths, which is how the caller learns the message was not sent.
        Message message = null;
        try
        {
            // The reply target is optional, and AllowSendingWithoutReply keeps the message going
            // out even if the replied-to message no longer exists.
            message = await botClient.SendMessage(tUserId, text, ParseMode.Html,
                replyToMessageId.HasValue
                    ? new ReplyParameters { MessageId = replyToMessageId.Value, AllowSendingWithoutReply = true }
                    : null,
                replyMarkup: replyMarkup,
                linkPreviewOptions: true,
                cancellationToken: cancellationToken);
        }
        catch (AggregateException exception)
        {
            foreach (var exceptionInnerException in exception.InnerExceptions)
            {
                logger.LogWarning("Unable to send personal message to {TUserId}: {Text}",
                    tUserId, exceptionInnerException.Message);
            }
        }
        catch (ApiRequestException httpRequestException)
        {
            logger.LogWarning("Unable to send personal message to {TUserId}: {Code}: {Text}",
                tUserId, httpRequestException.ErrorCode, httpRequestException.Message);
            // Either code, whatever reason the API gives, records in the database that personal
            // messages to this user are not allowed.
            if (httpRequestException.ErrorCode is 400 or 403)
            {
                // Awaited inside the catch, so a failing database update escapes this method as an
                // exception.
                await database.UpdatePMAllowedStatusAsync(tUserId, false);
            }
        }

        return message;
    }

    /// <summary>
    /// Edits a message's text, keyboard and preview options. Any exception, cancellation included,
    /// is logged and turned into a null result, so callers must read null as "not edited".
    /// </summary>
    public static async Task<Message?> SafeEditMessageText(
        this ITelegramBotClient botClient,
        ILogger logger,
        ChatId chatId,
        int messageId,
        string text,
        ParseMode parseMode = ParseMode.None,
        IEnumerable<MessageEntity>? entities = null,
        LinkPreviewOptions? linkPreviewOptions = null,
        InlineKeyboardMarkup? replyMarkup = null,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await botClient.EditMessageText(
                chatId: chatId,
                messageId: messageId,
                text: text,
                parseMode: parseMode,
                replyMarkup: replyMarkup,
                entities: entities,
                linkPreviewOptions: linkPreviewOptions,
                cancellationToken: cancellationToken);
        }
        catch (Exception exception)
        {
            // The caller-info attributes fill in memberName, sourceFilePath and sourceLineNumber
            // at each call site. The warning therefore points at the code that asked for the edit,
            // not at this helper.
            logger.LogWarning("Exception on edit {ChatId}:{MessageId} at {MemberName} in {SourceFilePath}:line {SourceLine}:\n{Text}",
                chatId, messageId, memberName, sourceFilePath, sourceLineNumber, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Replies in the message's own chat and, for topic messages, in the same topic. GetTopicId
    /// yields null outside topics, so the reply goes to the main thread.
    /// </summary>
    public static async Task<Message> RespondInChat(
        this ITelegramBotClient botClient,
        Message message,
        string text,
        string? forceReplyTemplate = null,
        CancellationToken cancellationToken = default)
    {
        return await botClient.RespondInChat(
            chatId: message.Chat.Id,
            topicId: message.GetTopicId(),
            messageId: message.Id,
            text: text,
            forceReplyTemplate: forceReplyTemplate,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Same as the Message overload, but takes ids already stored in a TelegramIds value; a null
    /// MessageId sends without a reply.
    /// </summary>
    public static async Task<Message> RespondInChat(
        this ITelegramBotClient botClient,
        TelegramIds confirmationIds,
        string text,
        string? forceReplyTemplate = null,
        CancellationToken cancellationToken = default)
    {
        return await botClient.RespondInChat(
            chatId: confirmationIds.ChatId,
            topicId: confirmationIds.TopicId,
            messageId: confirmationIds.MessageId,
            text: text,
            forceReplyTemplate: forceReplyTemplate,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The overload every other RespondInChat variant and RespondInChatDivided end in. A
    /// forceReplyTemplate attaches a selective force-reply with the template as placeholder and
    /// sends silently. Without a template, no markup is attached and notification stays on.
    /// Example: template "Enter score" and messageId 42 give a silent reply to message 42 that
    /// prompts for input.
    /// </summary>
    public static async Task<Message> RespondInChat(this ITelegramBotClient botClient,
        long chatId, int? topicId, int? messageId, string text,
        string? forceReplyTemplate = null,
        CancellationToken cancellationToken = default)
    {
        return await botClient.SendMessage(
            chatId: chatId,
            text: text,
            parseMode: ParseMode.Html,
            replyParameters: messageId.HasValue
                ? new ReplyParameters
                {
                    MessageId = messageId.Value,
                    AllowSendingWithoutReply = true
                }
                : null,
            replyMarkup: forceReplyTemplate == null
                ? null
                : new ForceReplyMarkup
                {
                    InputFieldPlaceholder = forceReplyTemplate,
                    Selective = true
                },
            linkPreviewOptions: true,
            messageThreadId: topicId,
            disableNotification: forceReplyTemplate != null,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Like the Message overload, but attaches any given keyboard instead of a force-reply prompt
    /// and keeps notification on.
    /// </summary>
    public static async Task<Message> RespondInChat(
        this ITelegramBotClient botClient,
        Message message,
        string text,
        ReplyMarkup keyboard,
        CancellationToken cancellationToken = default)
    {
        return await botClient.SendMessage(
            chatId: message.Chat.Id,
            text: text,
            parseMode: ParseMode.Html,
            replyParameters: new ReplyParameters { MessageId = message.Id, AllowSendingWithoutReply = true },
            replyMarkup: keyboard,
            linkPreviewOptions: true,
            messageThreadId: message.GetTopicId(),
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Posts into the chat or topic without replying to anything, by passing a null reply target to
    /// the core overload.
    /// </summary>
    public static async Task<Message> RespondInChat(
        this ITelegramBotClient botClient,
        long chatId,
        int? topicId,
        string text,
        string? forceReplyTemplate = null,
        CancellationToken cancellationToken = default)
    {
        return await botClient.RespondInChat(
            chatId: chatId,
            topicId: topicId,
            messageId: null,
            text: text,
            forceReplyTemplate: forceReplyTemplate,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Splits the text with Helper.SplitLongMessage and sends every chunk without a reply target;
    /// each chunk gets the same force-reply prompt when a template is given.
    /// </summary>
    public static async Task RespondInChatDivided(
        this ITelegramBotClient botClient,
        long chatId,
        int? topicId,
        string responseText,
        string? forceReplyTemplate = null,
        CancellationToken cancellationToken = default)
    {
        var chunks = Helper.SplitLongMessage(responseText);
        // Each send is awaited before the next, so chunks arrive in order; if one send throws, the
        // remaining chunks are not sent.
        foreach (var textChunk in chunks)
        {
            await botClient.RespondInChat(
                chatId: chatId,
                topicId: topicId,
                messageId: null,
                text: textChunk,
                forceReplyTemplate: forceReplyTemplate,
                cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// Chunked sending with caller-chosen parse mode, entities, protection, reply and markup, all
    /// applied the same way to every chunk.
    /// </summary>
    public static async Task SendTextMessageDivided(
        this ITelegramBotClient botClient,
        ChatId chatId,
        string responseText,
        int? messageThreadId = null,
        ParseMode parseMode = ParseMode.None,
        IEnumerable<MessageEntity>? entities = null,
        bool? linkPreviewOptions = null,
        bool protectContent = false,
        int? replyToMessageId = null,
        bool allowSendingWithoutReply = false,
        ReplyMarkup? replyMarkup = null,
        CancellationToken cancellationToken = default)
    {
        var chunks = Helper.SplitLongMessage(responseText);
        foreach (var textChunk in chunks)
        {
            // Unlike RespondInChat, a missing reply target is tolerated here only when
            // allowSendingWithoutReply is true, and the parse mode defaults to none rather than
            // HTML.
            await botClient.SendMessage(
                chatId: chatId,
                text: textChunk,
                messageThreadId: messageThreadId,
                parseMode: parseMode,
                entities: entities,
                linkPreviewOptions: linkPreviewOptions.HasValue ? (LinkPreviewOptions)linkPreviewOptions.Value : null,
                replyParameters: replyToMessageId.HasValue
                    ? new ReplyParameters
                    {
                        MessageId = replyToMessageId.Value,
                        AllowSendingWithoutReply = allowSendingWithoutReply
                    }
                    : null,
                replyMarkup: replyMarkup,
                protectContent: protectContent,
                cancellationToken: cancellationToken);
        }
    }

    public static async Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger, Message message,
        CancellationToken cancellationToken)
    {
        return await TryRemoveMessage(botClient, logger, message.Chat.Id, message.Id, cancellationToken);
    }

    public static async Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger, TelegramIds confirmationIds,
        CancellationToken cancellationToken)
    {
        // A TelegramIds value without a message id names no message to delete, so this throws
        // ArgumentNullException instead of returning false.
        ArgumentNullException.ThrowIfNull(confirmationIds.MessageId, nameof(confirmationIds.MessageId));

        return await TryRemoveMessage(botClient, logger, confirmationIds.ChatId, confirmationIds.MessageId.Value, cancellationToken);
    }

    /// <summary>
    /// Returns true after a successful delete and false on any ApiRequestException; other
    /// exceptions, cancellation included, propagate.
    /// </summary>
    public static async Task<bool> TryRemoveMessage(this ITelegramBotClient botClient, ILogger logger,
        long chatId, int messageId,
        CancellationToken cancellationToken)
    {
        try
        {
            await botClient.DeleteMessage(chatId, messageId, cancellationToken);

            return true;
        }
        catch (ApiRequestException exception)
        {
            // The same permissions wording is logged for every API error; exception.Message
            // carries the actual reason.
            logger.LogError("Not enough permissions to remove message {MessageId} from chat {ChatId}: {Text}",
                messageId, chatId, exception.Message);
            return false;
        }
    }
}
