/*
 * General exception for a failed game confirmation, with default, custom-message and
 * inner-exception constructors and no extra data.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class GameConfirmationException : Exception
{
    public GameConfirmationException() : base("Game confirmation failed") { }
    public GameConfirmationException(string message) : base(message) { }
    public GameConfirmationException(string message, Exception innerException) : base(message, innerException) { }
}
