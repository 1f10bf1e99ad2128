/*
 * Exception for a discarded game; the GameModel constructor formats the game into the message text
 * only, and no property stores it.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

[Serializable]
public class GameDiscardedException : Exception
{
    public GameDiscardedException() : base("Game discarded") { }
    public GameDiscardedException(GameModel game) : base($"Game {game} is discarded") { }
    public GameDiscardedException(string message) : base(message) { }
    public GameDiscardedException(string message, Exception innerException) : base(message, innerException) { }
}
