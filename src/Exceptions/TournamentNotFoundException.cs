/*
 * Exception for a missing tournament, with default, id, message and inner-exception constructors;
 * the id appears only in the message and is not kept as a property.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class TournamentNotFoundException : Exception
{
    public TournamentNotFoundException() : base("Tournament not found") { }
    public TournamentNotFoundException(int tournamentId) : base($"Tournament {tournamentId} not found") { }
    public TournamentNotFoundException(string message) : base(message) { }
    public TournamentNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
