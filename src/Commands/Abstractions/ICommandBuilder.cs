/*
 * Turns incoming Telegram messages, callback queries and inline queries into AbstractCommand
 * objects; only the message path is asynchronous, and inline queries are built without a player.
 */
using Telegram.Bot.Types;
using ALDENO.Core;
using ALDENO.DataProviders.Models;

namespace ALDENO.Commands.Abstractions;

public interface ICommandBuilder
{
    Task<AbstractCommand> CreateCommandAsync(Message message, PlayerModel player, BotSettings botSettings);
    AbstractCommand CreateCommand(CallbackQuery callbackQuery, PlayerModel player, BotSettings botSettings);
    AbstractCommand CreateCommand(InlineQuery inlineQuery, BotSettings botSettings);
}
