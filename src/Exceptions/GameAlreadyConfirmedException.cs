/*
 * Exception for a game that is already confirmed; the GameModel overload puts the game's
 * ToString() text into the message, and no property keeps the game.
 */
using ALDENO.DataProviders.Models;

namespace ALDENO.Exceptions;

[Serializable]
public class GameAlreadyConfirmedException : Exception
{
    public GameAlreadyConfirmedException() : base("Game is already confirmed") { }
    public GameAlreadyConfirmedException(GameModel game) : base($"Game {game} is already confirmed") { }
    public GameAlreadyConfirmedException(string message) : base(message) { }
    public GameAlreadyConfirmedException(string message, Exception innerException) : base(message, innerException) { }
}
