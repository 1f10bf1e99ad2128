using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

public interface IRevertAction : IAldenoAction
{
    Task AskRevertAsync(Message message, PlayerModel player, CancellationToken cancellationToken);
    Task RevertAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
    /// <summary>
    /// Works from raw internal game and player ids and returns the game, with no message or callback
    /// needed.
    /// </summary>
    Task<GameModel> RevertGameAsync(int gameId, int playerId, CancellationToken cancellationToken);
    Task RevertSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
    Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
}
