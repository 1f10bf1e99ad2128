/*
 * Finds dialogs whose chat, topic and message ids all equal those in a TelegramIds value.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class DialogModelExtensions
{
    public static async Task<DialogModel?> FirstOrDefaultAsync(this IQueryable<DialogModel> dialogs,
        TelegramIds confirmationIds)
    {
        // No dialog can match without a message id, so null is returned without querying the
        // database.
        if (!confirmationIds.MessageId.HasValue)
        {
            return null;
        }

        return await dialogs.FirstOrDefaultAsync(d =>
            d.TelegramChatId == confirmationIds.ChatId &&
            d.TelegramTopicId == confirmationIds.TopicId &&
            d.TelegramMessageId == confirmationIds.MessageId);
    }

    public static IQueryable<DialogModel> With(this IQueryable<DialogModel> dialogs, TelegramIds confirmationIds)
    {
        // This filter has no such guard and compares all three ids exactly as given.
        return dialogs.Where(d =>
            d.TelegramChatId == confirmationIds.ChatId &&
            d.TelegramTopicId == confirmationIds.TopicId &&
            d.TelegramMessageId == confirmationIds.MessageId);
    }
}
