/*
 * Runs each Telegram update inside a DI scope of its own. For a message or a callback, the sender
 * is found or created as a player, and the command builder turns the update into a command that
 * then runs. After a message, the chat's last message and the sender's avatar are also updated.
 * Any error is logged and reported to the admin from the same scope, except cancellation while the
 * token is cancelled, which propagates.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions.Abstractions;
using ALDENO.Commands.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Services.Abstractions;

namespace ALDENO.Core;

/// <summary>
/// Turns each update into a command and runs it, in a scope of its own: the actions finish their
/// deferred replies when the scope is disposed, before the next update is taken.
/// </summary>
public class UpdateHandler(ILogger<UpdateHandler> logger, IServiceScopeFactory scopeFactory) : IUpdateHandler
{
    public async Task HandleUpdateAsync(ITelegramBotClient botClient, Update update, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var services = scope.ServiceProvider;
        try
        {
            var database = services.GetRequiredService<IDbService>();
            var commandBuilder = services.GetRequiredService<ICommandBuilder>();
            var botSettings = services.GetRequiredService<BotSettings>();

            switch (update.Type)
            {
                // Message updates with no sender match no case and are ignored.
                case UpdateType.Message when update.Message!.From is not null:
                    var message = update.Message;
                    var player = await message.From!.GetOrCreatePlayerAsync(database, message.Chat.Id, cancellationToken);
                    var command = await commandBuilder.CreateCommandAsync(message, player, botSettings);
                    if (command is not null)
                        await command.ExecuteAsync(cancellationToken);
                    // Messages the bot removes are not remembered as the chat's last message.
                    if (command?.LogChatLastMessage ?? true)
                        await services.GetRequiredService<IChatService>().UpdateChatLastMessageAsync(message.GetTelegramIds(), player.Id);
                    // Runs for every message with a sender, whether or not a command was built; an
                    // exception in a command skips it.
                    await services.GetRequiredService<IUnclassifiedAction>().UpdateAvatarImageAsync(player, cancellationToken);
                    break;
                case UpdateType.CallbackQuery:
                    var callbackQuery = update.CallbackQuery!;
                    // The chat id is null when the callback carries no message.
                    var callbackPlayer = await callbackQuery.From.GetOrCreatePlayerAsync(database, callbackQuery.Message?.Chat.Id, cancellationToken);
                    var callbackCommand = commandBuilder.CreateCommand(callbackQuery, callbackPlayer, botSettings);
                    if (callbackCommand is not null)
                        await callbackCommand.ExecuteAsync(cancellationToken);
                    break;
                case UpdateType.InlineQuery:
                    // Unlike the other cases, no player is loaded, and the built command runs
                    // without a null check.
                    await commandBuilder.CreateCommand(update.InlineQuery!, botSettings).ExecuteAsync(cancellationToken);
                    break;
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogError(exception, "Update {updateId} failed.", update.Id);
            // Reporting uses the scope's services, so it finishes before the scope is disposed.
            await services.GetRequiredService<IErrorReporting>().ReportErrorToAdminAsync($"Update {update.Id} failed: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Failures of receiving itself reach only the log, not the admin report.
    /// </summary>
    public Task HandleErrorAsync(ITelegramBotClient botClient, Exception exception, HandleErrorSource source, CancellationToken cancellationToken)
    {
        logger.LogError(exception, "Receiving updates failed ({source}).", source);
        return Task.CompletedTask;
    }
}
