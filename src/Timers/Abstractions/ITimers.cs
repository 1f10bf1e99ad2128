/*
 * Declares a disposable periodic job: its interval, whether it runs at start, and its action.
 */
namespace ALDENO.Timers.Abstractions;

public interface ITimers : IDisposable
{
    int Interval { get; }
    bool RunOnStart { get; }
    Task InvokeAsync(CancellationToken cancellationToken);
}
