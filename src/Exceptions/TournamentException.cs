/*
 * Catch-all tournament exception; the int overload shows the id only in the message, and the
 * Exception overload wraps the cause as InnerException.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class TournamentException : Exception
{
    public TournamentException() : base("Uncategorized tournament exception") { }
    public TournamentException(int tournamentId) : base($"Uncategorized tournament {tournamentId} exception") { }
    public TournamentException(Exception exception) : base("Uncategorized tournament exception", exception) { }
}
