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
        // Loops until shutdown, rebuilding the timer set after each failure.
        while (!stoppingToken.IsCancellationRequested) // Restart endless task any way if it fails
        {
            _logger.LogInformation("Start {service} execution.", nameof(TimersDispatcher));

            try
            {
                // All timers share one wait; a critical error from any timer ends WhenAll and,
                // after the delay, every timer is restarted.
                await Task.WhenAll(_serviceProvider
                    .GetRequiredService<IEnumerable<ITimers>>()
                    .Select(timer => timer.InvokeAsync(stoppingToken)).ToArray());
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
