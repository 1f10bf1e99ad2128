/*
 * Daily job that makes two passes over inactive players. First, players found for
 * InactiveQualificationDays get their qualification points updated with
 * InactiveQualificationPoints, and every notification service is called with the flag true. Then
 * players found for InactiveQualificationWarningDays who lack notifications get the same calls
 * with the flag false.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Notifications;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class InactivePlayersTimer(IServiceScopeFactory serviceScopeFactory) : TimersBase(serviceScopeFactory)
{
    public override int Interval => 60 * 24; // [min] Every day

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<InactivePlayersTimer>>();
        var database = serviceProvider.GetRequiredService<IDbService>();
        var notificationServices = serviceProvider.GetRequiredService<IEnumerable<INotificationService>>();
        var botSettings = serviceProvider.GetRequiredService<BotSettings>();

        // The two passes run in sequence, so an exception in the first skips the warnings for this
        // run.
        await DeactivateInactivePlayersAsync(logger, database, notificationServices, botSettings, cancellationToken);
        await SendInactiveWarningsAsync(database, notificationServices, botSettings, cancellationToken);
    }


    internal static async Task DeactivateInactivePlayersAsync(ILogger<InactivePlayersTimer> logger, IDbService database, IEnumerable<INotificationService> notificationServices, BotSettings botSettings, CancellationToken cancellationToken)
    {
        var inactivePlayers = await database
            .GetInactivePlayersAsync(botSettings.Configuration.InactiveQualificationDays, cancellationToken);

        // Players are handled one at a time, and points are updated before notifying. A
        // notification failure therefore leaves that player's points changed and stops the
        // remaining players.
        foreach (var hand in inactivePlayers)
        {
            logger.LogInformation($"Inactive player detected: {hand}.");

            await database.UpdateQualificationPointsAsync(hand.Id, botSettings.Configuration.InactiveQualificationPoints);

            // Group notifications per channel
            await Task.WhenAll(notificationServices.Select(async service =>
                await service.NotifyInactivePlayerAsync(hand, true, cancellationToken)));
        }
    }


    /// <summary>
    /// Static and internal, with all dependencies passed in, so it can be called without a scope or
    /// a timer instance.
    /// </summary>
    internal static async Task SendInactiveWarningsAsync(IDbService database,
        IEnumerable<INotificationService> notificationServices, BotSettings botSettings,
        CancellationToken cancellationToken)
    {
        var inactivePlayers = await database
            .GetInactivePlayersWithoutNotificationsAsync(
                botSettings.Configuration.InactiveQualificationWarningDays,
                cancellationToken);

        // All services are notified in parallel for one player before the next player starts; if
        // any of them fails, WhenAll rethrows and the loop stops.
        foreach (var hand in inactivePlayers)
        {
            // Group notifications per channel
            await Task.WhenAll(notificationServices.Select(async service =>
                await service.NotifyInactivePlayerAsync(hand, false, cancellationToken)));
        }
    }
}
