/*
 * Exception for a missing game; the int overload puts the id only into the message, so catchers
 * cannot read it back.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class GameNotFoundException : Exception
{
    public GameNotFoundException() : base("Game not found") { }
    public GameNotFoundException(int gameId) : base($"Game {gameId} not found") { }
    public GameNotFoundException(string message) : base(message) { }
    public GameNotFoundException(string message, Exception innerException) : base(message, innerException) { }
}
