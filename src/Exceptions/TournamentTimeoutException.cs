/*
 * Exception for a timed-out tournament request that records the requested Uri; its message text is
 * fixed.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class TournamentTimeoutException : Exception
{
    public Uri Uri { get; }

    public TournamentTimeoutException(Uri uri) : base(
        $"The request was canceled due to the configured HttpClient.Timeout of 30 seconds elapsing.")
    {
        Uri = uri;
    }
}
