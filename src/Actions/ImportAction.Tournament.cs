using Telegram.Bot.Types;
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;

namespace ALDENO.Actions;

public partial class ImportAction
{
    public Task ImportTournamentAsync(Message message, PlayerModel owner, ImportCommandData command, CancellationToken cancellationToken) => throw new NotImplementedException();
}
