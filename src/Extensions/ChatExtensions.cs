/*
 * Builds chat links through Helper.CreateChatLink, passing a null URL for chats without a public
 * username.
 */
using Telegram.Bot.Types;
using ALDENO.Helpers;

namespace ALDENO.Extensions;

public static class ChatExtensions
{
    public static string CreateChatLink(this Chat chat)
    {
        return Helper.CreateChatLink(chat.GetChatUrl(), chat.Title);
    }

    public static string? GetChatUrl(this Chat chat)
    {
        return chat.Username == null ? null : "https://t.me/" + chat.Username;
    }
}
