/*
 * Imports tournaments from an external source: a link check and an import, both driven by a chat
 * message and parsed command data. A third method registers the games of a supplied
 * ExternalTournament under Telegram ids that carry no message id.
 */
using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.Actions.Abstractions;

public interface IImportAction : IAldenoAction
{
    Task CheckTournamentLinkAsync(Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken);
    Task ImportTournamentAsync(Message message, PlayerModel owner, ImportCommandData model, CancellationToken cancellationToken);
    Task RegisterTournamentGamesAsync(ExternalTournament tournament, TelegramIds idsWithoutMessageId, PlayerModel owner, CancellationToken cancellationToken);
}
