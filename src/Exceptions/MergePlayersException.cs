/*
 * Exception for a failed player merge; GamesCount holds the number of shared games when given and
 * stays null otherwise.
 */
namespace ALDENO.Exceptions;

[Serializable]
public class MergePlayersException : Exception
{
    public int? GamesCount { get; }
    public MergePlayersException() : base("Unable to merge players") { }
    public MergePlayersException(int gamesCount) : base($"Unable to merge players as they have {gamesCount} common games")
    {
        this.GamesCount = gamesCount;
    }
}
