using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ALDENO.Timers.Abstractions;

namespace ALDENO.Timers.Core;

/// <summary>
/// ALDENO timers execution entry point.
/// </summary>
public sealed class TimersDispatcher(ILogger<TimersDispatcher> _logger, IServiceProvider _serviceProvider) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var timers = _serviceProvider.GetRequiredService<IEnumerable<ITimers>>().ToArray();
        var runs = new Task[timers.Length];

        // Loops until shutdown, restarting the timers that ended after each failure.
        while (!stoppingToken.IsCancellationRequested) // Restart endless task any way if it fails
        {
            _logger.LogInformation("Start {service} execution.", nameof(TimersDispatcher));

            try
            {
                // Each timer runs on its own; a critical error from one timer ends the wait and,
                // after the delay, that timer is restarted while the others keep running.
                for (var i = 0; i < timers.Length; i++)
                    if (runs[i] is null or { IsCompleted: true })
                        runs[i] = timers[i].InvokeAsync(stoppingToken);
                await await Task.WhenAny(runs);
            }
            catch (Exception ex)
            {
                _logger.LogError("Polling failed with exception: {Exception}", ex);

                // Restart execution after small time delay
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
        }
    }
}
