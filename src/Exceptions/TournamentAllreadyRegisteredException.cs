/*
 * Exception that keeps the whole already-registered tournament in Tournament, while the message
 * shows only its Id.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

[Serializable]
public class TournamentAllreadyRegisteredException : Exception
{
    public TournamentModel Tournament { get; }

    public TournamentAllreadyRegisteredException(TournamentModel tournament) : base($"Tournament {tournament.Id} already registered")
    {
        this.Tournament = tournament;
    }
}
