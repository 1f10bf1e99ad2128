using System.Data.Common;

namespace ALDENO.Core;

/// <summary>
/// Tells the errors after which a scope's services can no longer be trusted: a disposed service or
/// a lost database connection.
/// </summary>
public static class CriticalErrorDetector
{
    public static bool IsCriticalError(Exception exception) => exception switch
    {
        ObjectDisposedException or DbException or OutOfMemoryException => true,
        AggregateException aggregate => aggregate.InnerExceptions.Any(IsCriticalError),
        _ => exception.InnerException is not null && IsCriticalError(exception.InnerException),
    };
}
