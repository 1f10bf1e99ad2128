/*
 * Handles discarding games through Telegram callback queries, with separate entry points to ask,
 * to select a game, and to discard either the selection or everything. Variants that take no
 * callback accept game models or ids and return the resulting games.
 */
using Telegram.Bot.Types;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

public interface IDiscardAction : IAldenoAction
{
    Task AskDiscardAsync(IEnumerable<GameModel> discardingGames, CallbackQuery callbackQuery, PlayerModel confirmer, string chatLanguage, CancellationToken cancellationToken);
    Task DiscardAllAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
    /// <summary>
    /// This is the only member here with an optional cancellation token.
    /// </summary>
    Task<GameModel> DiscardGameAsync(GameModel game, PlayerModel discarder, bool updateMessages, string chatLanguage, CancellationToken cancellationToken = default);
    /// <summary>
    /// Works from raw game ids plus the chat's Telegram ids, so it can run without a callback
    /// query.
    /// </summary>
    Task<List<GameModel>> DiscardGamesAsync(IEnumerable<int> selectedGames, PlayerModel player, TelegramIds chatIds, string chatLanguage, CancellationToken cancellationToken);
    Task DiscardSelectedAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
    Task SelectGameAsync(CallbackQuery callbackQuery, PlayerModel player, CancellationToken cancellationToken);
}
