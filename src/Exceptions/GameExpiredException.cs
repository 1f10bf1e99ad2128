/*
 * Exception for a game whose confirmation time has passed; the GameModel constructor formats the
 * game into the message and keeps no reference to it.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

[Serializable]
public class GameExpiredException : Exception
{
    public GameExpiredException() : base("Game confirmation time is expired") { }
    public GameExpiredException(GameModel game) : base($"Game {game} confirmation time is expired") { }
    public GameExpiredException(string message) : base(message) { }
    public GameExpiredException(string message, Exception innerException) : base(message, innerException) { }
}
