/*
 * Every minute (the default Interval), fetches expired dialogs from IDbService and tries to delete
 * each dialog's Telegram message. It logs the outcome and completes the dialog in the database
 * whether or not the deletion worked.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.Extensions;
using ALDENO.Timers.Core;
using ALDENO.Types;

namespace ALDENO.Timers;

/// <summary>
/// Remove pending dialogs if they are timed out (user has not responded to bot).
/// Note: relevant only for bot dialogs (not for Chat notifications).
/// </summary>
public sealed class DialogsTimer(IServiceScopeFactory serviceScopeFactory) : TimersBase(serviceScopeFactory)
{
    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<DialogsTimer>>();
        var database  = serviceProvider.GetRequiredService<DataProviders.Abstractions.IDbService>();
        var botClient = serviceProvider.GetRequiredService<Telegram.Bot.ITelegramBotClient>();

        // An exception from any step ends the run, leaving the remaining dialogs unprocessed in
        // this run.
        foreach (var dialog in await database.GetExpiredDialogsAsync())
        {
            // The same ids identify both the message to delete and the dialog record to complete.
            var ids = new TelegramIds(dialog.TelegramChatId, dialog.TelegramMessageId, dialog.TelegramTopicId);

            if (await botClient.TryRemoveMessage(logger, ids, cancellationToken))
                logger.LogInformation($"Removing old dialog {ids} for player id {dialog.PlayerId}.");
            else
                logger.LogWarning($"unable to remove old dialog {ids} for player id {dialog.PlayerId}.");

            // Runs regardless of the removal result, so a failed deletion still completes the
            // dialog.
            await database.CompleteDialogAsync(ids, dialog.PlayerId);
        }
    }
}
