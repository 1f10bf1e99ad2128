namespace ALDENO.Exceptions;

/// <summary>
/// Exception thrown when a scope needs to be recreated
/// </summary>
public class ScopeRecreationRequiredException : Exception
{
    /// <summary>
    /// Always wraps the failure that made the scope unusable.
    /// </summary>
    public ScopeRecreationRequiredException(string message, Exception innerException) 
        : base(message, innerException)
    {
    }
}
