/*
 * Confirms games either from a Telegram callback query or directly from a game model, the second
 * form returning a GameModel; a third method handles several games from one callback.
 */
using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

public interface IConfirmAction : IAldenoAction
{
    Task ConfirmGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
    Task<GameModel> ConfirmGameAsync(GameModel game, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken);
    Task ConfirmGamesAsync(CallbackQuery callbackQuery, CancellationToken cancellationToken);
}
