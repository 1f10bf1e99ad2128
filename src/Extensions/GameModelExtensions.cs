/*
 * Looks up games by the chat, topic and message ids of their confirmation message. Also answers
 * status questions about a game: discarded, confirmed by both sides, or past the confirmation
 * timeout.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.Configuration;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class GameModelExtensions
{
    /// <summary>
    /// Returns null at once for ids without a message id; games with no linked chat never match.
    /// </summary>
    public static GameModel? FirstOrDefault(this IQueryable<GameModel> games, TelegramIds confirmationIds)
    {
        if (!confirmationIds.MessageId.HasValue)
        {
            return null;
        }

        return games.FirstOrDefault(g =>
            g.Chat != null && g.Chat.TelegramChatId == confirmationIds.ChatId &&
            g.TelegramTopicId == confirmationIds.TopicId && g.TelegramMessageId == confirmationIds.MessageId);
    }

    /// <summary>
    /// Same match as FirstOrDefault, but SingleOrDefaultAsync throws if more than one game shares
    /// these ids.
    /// </summary>
    public static async Task<GameModel?> SingleOrDefaultAsync(this IQueryable<GameModel> games, TelegramIds confirmationIds)
    {
        if (!confirmationIds.MessageId.HasValue)
        {
            return null;
        }

        return await games.SingleOrDefaultAsync(g =>
            g.Chat != null && g.Chat.TelegramChatId == confirmationIds.ChatId &&
            g.TelegramTopicId == confirmationIds.TopicId && g.TelegramMessageId == confirmationIds.MessageId);
    }

    public static IQueryable<GameModel> With(this IQueryable<GameModel> games, TelegramIds confirmationIds)
    {
        return games.Where(g => g.Chat != null && g.Chat.TelegramChatId == confirmationIds.ChatId &&
                                g.TelegramTopicId == confirmationIds.TopicId &&
                                g.TelegramMessageId == confirmationIds.MessageId);
    }

    public static bool IsDiscarded(this GameModel game) => game.DiscardedById != null;

    public static bool IsConfirmed(this GameModel game) => game is { IsConfirmed1: true, IsConfirmed2: true };

    /// <summary>
    /// Uses local time, and the game expires only when strictly more than ConfirmTimeout has passed
    /// since SubmitDate. Example: with a 24-hour timeout, a game submitted 25 hours ago is expired,
    /// while one submitted exactly 24 hours ago is not.
    /// </summary>
    public static bool IsExpired(this GameModel game, AldenoConfiguration aldenoConfiguration) =>
        DateTime.Now - game.SubmitDate > aldenoConfiguration.ConfirmTimeout;
}
