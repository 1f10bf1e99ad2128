/*
 * Base class for periodic jobs. Each subclass supplies InvokeInternalAsync. InvokeAsync calls it
 * once at start when RunOnStart is set, then after each PeriodicTimer tick until cancellation or
 * disposal. Every run gets its own async DI scope. A run's exceptions are reported through
 * ITimersHelper and swallowed, unless CriticalErrorDetector flags them; then a
 * ScopeRecreationRequiredException ends InvokeAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;
using ALDENO.Core;
using ALDENO.Exceptions;
using ALDENO.Timers.Abstractions;

namespace ALDENO.Timers.Core;

/// <summary>
/// Entry point for timer based jobs execution.
/// </summary>
public abstract class TimersBase : ITimers, IDisposable
{
    private readonly PeriodicTimer _timer;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public virtual int Interval => 1;

    public virtual bool RunOnStart => false;

    protected TimersBase(IServiceScopeFactory serviceScopeFactory)
    {
        // Interval is read once here, in minutes, so the period is fixed when the timer is built;
        // 60 * 23 gives a 1380-minute period.
        _timer = new PeriodicTimer(TimeSpan.FromMinutes(Interval));
        _serviceScopeFactory = serviceScopeFactory;
    }

    public async Task InvokeAsync(CancellationToken cancellationToken)
    {
        // Run on the first execution the method requires. Used to refresh data for correct values.
        if (RunOnStart)
            await InvokeInternalWithErrorReportingAsync(cancellationToken);

        try
        {
            // Returns false once Dispose has run, which ends the loop. If a run outlasts the
            // period, the next wait completes at once rather than queuing several ticks.
            while (await _timer.WaitForNextTickAsync(cancellationToken))
            {
                await InvokeInternalWithErrorReportingAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore
        }
    }

    private async Task InvokeInternalWithErrorReportingAsync(CancellationToken cancellationToken)
    {
        var scope = _serviceScopeFactory.CreateAsyncScope();
        try
        {
            // Resolved outside the inner try, so a failure to resolve the helper is not reported
            // and propagates out of InvokeAsync.
            var helper = scope.ServiceProvider.GetRequiredService<ITimersHelper>();

            try
            {
                await InvokeInternalAsync(scope.ServiceProvider, cancellationToken);
            }
            catch (Exception ex)
            {
                await helper.ReportErrorToAdminAsync(ex);
                
                if (CriticalErrorDetector.IsCriticalError(ex))
                {
                    throw new ScopeRecreationRequiredException("Critical error in timer", ex);
                }
            }
        }
        finally
        {
            await scope.DisposeAsync();
        }
    }

    internal abstract Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken);

    public void Dispose()
    {
        _timer.Dispose();
        GC.SuppressFinalize(this);
    }
}
