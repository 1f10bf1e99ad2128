/*
 * Registers new games from parsed command data, one at a time or in batches, either against a
 * Telegram message or by returning models directly. It also runs a dialog and exposes the
 * hand-type switch words together with an instruction text for changing the rating type.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

public interface INewGameAction : IAldenoAction
{
    List<string> HandTypeSwitches { get; }

    Task DialogAsync(Message message, NewCommandData command, CancellationToken cancellationToken);

    string GenerateChangeRatingTypeInstruction();

    Task RegisterNewGameAsync(Message message, NewCommandData command, CancellationToken cancellationToken);
    Task<GameModel> RegisterNewGameAsync(NewCommandData command, CancellationToken cancellationToken);

    /// <summary>
    /// The message-based batch call also receives failed command strings, while the ids-based
    /// overload returns GameBatchEntity results.
    /// </summary>
    Task RegisterNewGamesAsync(Message message, List<NewCommandData> commands, List<string> failedCommands, CancellationToken cancellationToken);
    Task<List<GameBatchEntity>> RegisterNewGamesAsync(TelegramIds targetChatIds, List<NewCommandData> commands, CancellationToken cancellationToken);
}
