/*
 * Exception for a tournament registration date that is too old; only the DateTime constructor sets
 * RegistrationDate, and its message formats that date with the current culture's default format.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class TournamentExpiredException : Exception
{
    public DateTime? RegistrationDate { get; }
    public TournamentExpiredException() : base("Tournament registration date too old") { }
    public TournamentExpiredException(DateTime registrationDate) : base($"Tournament registration date {registrationDate} too old") 
    {
        RegistrationDate = registrationDate;
    }
    public TournamentExpiredException(string message) : base(message) { }
    public TournamentExpiredException(string message, Exception innerException) : base(message, innerException) { }
}
