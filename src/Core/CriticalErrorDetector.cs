namespace ALDENO.Core;

/// <summary>
/// Tells the errors after which the services a timer runs on can no longer be used: a disposed
/// service provider, or memory exhausted. Any other error is reported and the timer goes on.
/// </summary>
public static class CriticalErrorDetector
{
    public static bool IsCriticalError(Exception exception) => exception switch
    {
        ObjectDisposedException or OutOfMemoryException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsCriticalError),
        _ => exception.InnerException is not null && IsCriticalError(exception.InnerException),
    };
}
