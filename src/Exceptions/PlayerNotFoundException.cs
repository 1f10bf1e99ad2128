/*
 * Exception for a player that was not found by id or by token; each constructor sets at most one
 * of PlayerId and Token, and the default constructor leaves both null.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class PlayerNotFoundException : Exception
{
    public int? PlayerId { get; }
    public Guid? Token { get; }

    public PlayerNotFoundException() : base("Player not found") { }
    public PlayerNotFoundException(int playerId) : base($"Player {playerId} not found") { PlayerId = playerId; }
    public PlayerNotFoundException(Guid token) : base($"Invalid or expired custom Telegram token {token}") { Token = token; }
}
