/*
 * At start-up and then every 4 hours, loads unfinished tournaments from the database and fetches
 * each from the external provider by its link. Once the provider reports a tournament completed,
 * its games are imported through IImportAction. A load failure is logged and skips only that
 * tournament. A completed tournament without Telegram ids is logged as critical and skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Actions.Abstractions;
using ALDENO.DataProviders.Abstractions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

/// <summary>
/// Register new games from ongoing tournaments registered in the system.
/// </summary>
public class TournamentsTimer(IServiceScopeFactory serviceScopeFactory) : TimersBase(serviceScopeFactory)
{
    public override int Interval => 60 * 4; // [min] Every 4 hours.
    public override bool RunOnStart => true;

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<TournamentsTimer>>();
        var database = serviceProvider.GetRequiredService<IDbService>();
        var rttfTournaments = serviceProvider.GetRequiredService<IExternalTournamentProvider>();
        var import = serviceProvider.GetRequiredService<IImportAction>();

        // Load participating tournaments:
        var dbTournaments = await database.GetUnfinishedTournamentsAsync(true, cancellationToken);

        foreach (var dbTournament in dbTournaments)
        {
            // new Uri throws on a malformed link outside the try, which ends the run for all
            // remaining tournaments.
            var uri = new Uri(dbTournament.Link);

            ExternalTournament? externalTournament;
            try
            {
                externalTournament = await rttfTournaments.LoadAsync(uri, cancellationToken);
            }
            catch(Exception exc)
            {
                logger.LogError("Failed to load tournament {tournament}: {error}", dbTournament, exc.Message);
                continue;
            }

            // The database id is copied onto the loaded tournament because the import receives
            // only the external object.
            externalTournament.DbId = dbTournament.Id;

            // Only completed tournaments are imported; running ones are checked again on the next
            // tick.
            if (externalTournament.Status == TournamentStatus.Completed)
            {
                if (dbTournament.TelegramIds == null)
                {
                    logger.LogCritical("Tournament {tournament} has not specified Telegram ids!", dbTournament);
                    continue;
                }

                // Import errors are not caught here, so one failing import stops the remaining
                // tournaments in this run.
                await import.RegisterTournamentGamesAsync(externalTournament, dbTournament.TelegramIds.Value, dbTournament.ImportedBy, cancellationToken);
            }
        }
    }
}
