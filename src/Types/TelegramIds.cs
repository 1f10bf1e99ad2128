/*
 * Locates a Telegram message by chat, optional forum topic and optional message id, built either
 * directly or from a game's stored ids, and prints them as one colon-separated key.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.Types;

public struct TelegramIds
{
    public long ChatId { get; set; }

    public int? TopicId { get; set; }

    public int? MessageId { get; set; }

    public TelegramIds(long chatId, int? messageId = null, int? topicId = null)
    {
        ChatId = chatId;
        TopicId = topicId;
        MessageId = messageId;
    }

    public TelegramIds(GameModel game)
    {
        ArgumentNullException.ThrowIfNull(game.Chat);

        ChatId = game.Chat.TelegramChatId;
        TopicId = game.TelegramTopicId;
        MessageId = game.TelegramMessageId;
    }

    public readonly override string ToString()
    {
        // For example, chat 12345 with no topic and message 42 gives "12345:-:42".
        return $"{ChatId}:{(TopicId.HasValue ? TopicId.ToString() : "-")}:{(MessageId.HasValue ? MessageId.ToString() : "-")}";
    }
}
