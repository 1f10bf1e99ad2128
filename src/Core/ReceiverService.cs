using Microsoft.Extensions.Logging;
using Telegram.Bot;
using Telegram.Bot.Polling;
using Telegram.Bot.Types.Enums;

namespace ALDENO.Core;

/// <summary>
/// Long polling: takes the updates the bot handles and hands each one to <see cref="UpdateHandler"/>.
/// </summary>
public class ReceiverService(ILogger<ReceiverService> logger, ITelegramBotClient botClient, UpdateHandler updateHandler) : IReceiverService
{
    public async Task ReceiveAsync(CancellationToken cancellationToken)
    {
        var me = await botClient.GetMe(cancellationToken);
        logger.LogInformation("Start receiving updates for {BotName}.", me.Username);

        var receiverOptions = new ReceiverOptions
        {
            AllowedUpdates = [UpdateType.Message, UpdateType.CallbackQuery, UpdateType.InlineQuery],
        };
        await botClient.ReceiveAsync(updateHandler, receiverOptions, cancellationToken);
    }
}
