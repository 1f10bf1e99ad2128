/*
 * Turns a stored chat into TelegramIds aimed at its default topic with no message id; a null chat
 * gives null.
 */
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class ChatModelExtensions
{
    public static TelegramIds? GetTelegramIds(this ChatModel chat)
    {
        if (chat == null)
            return null;

        return new TelegramIds(
            chatId: chat.TelegramChatId,
            messageId: null,
            topicId: chat.DefaultTopicId
        );
    }
}
