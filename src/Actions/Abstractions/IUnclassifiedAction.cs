/*
 * Groups miscellaneous chat-driven operations: cancelling a dialog, importing or recalculating
 * ratings, refreshing commands, removing join messages and keyboards, a test handler, avatar
 * updates and a system status report.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions.Abstractions;

public interface IUnclassifiedAction : IAldenoAction
{
    Task CancelCurrentDialogAsync(Message message, PlayerModel player, CancellationToken cancellationToken);
    Task ImportRatingAsync(Message message, RatingImportCommandData command, CancellationToken cancellationToken);
    Task RecalculateRatingAsync(Message message, CancellationToken cancellationToken);
    Task RefreshCommandsAsync(Message message, CancellationToken cancellationToken);
    Task RemoveJoinMessageAsync(Message message, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike its siblings, this returns void, so callers cannot await it even though it takes a
    /// cancellation token.
    /// </summary>
    void RemoveKeyboard(Message message, CancellationToken cancellationToken);
    Task TestAsync(Message message, CancellationToken cancellationToken);
    Task UpdateAvatarImageAsync(PlayerModel player, CancellationToken cancellationToken);
    Task SystemStatusAsync(Message message, CancellationToken cancellationToken);
}
