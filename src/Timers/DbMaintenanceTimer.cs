/*
 * Recalculates chat default topics through IChatService at start-up and then on every tick of its
 * long period.
 */
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class DbMaintenanceTimer(IServiceScopeFactory serviceScopeFactory)
    : TimersBase(serviceScopeFactory)
{
    /// <summary>
    /// 60 * 23 = 1380 minutes, so each run falls one hour earlier in the day than the one before.
    /// </summary>
    public override int Interval => 60 * 23; // [min] Every 23 hours - defer execution time each day few minutes.
    public override bool RunOnStart => true;

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var chatService = serviceProvider.GetRequiredService<IChatService>();

        await chatService.RecalculateChatDefaultTopicsAsync(cancellationToken);
    }
}
