/*
 * Reports whether commands, games or hand collections involve a weak hand by checking each hand
 * type against PossibleWeakHands. The collection overloads return true as soon as any element
 * matches, and false for an empty sequence.
 */
using ALDENO.Commands.Models;
using ALDENO.DataProviders.Models;
using ALDENO.Types;

namespace ALDENO.Extensions;

public static class WeakHandExtensions
{
    /// <summary>
    /// A new list is built on each access, so changing the returned list affects nothing; adding a
    /// type here widens every check below.
    /// </summary>
    public static List<HandType> PossibleWeakHands => [HandType.Weak];

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each hand is null-checked before its HandType is read;
    /// a command with no hands returns false.
    /// </summary>
    public static bool ContainsWeakHand(this NewCommandData command) =>
        command.Hand1 is not null && PossibleWeakHands.Contains(command.Hand1.HandType) ||
        command.Hand2 is not null && PossibleWeakHands.Contains(command.Hand2.HandType);

    public static bool ContainsWeakHand(this IEnumerable<NewCommandData> commands) =>
        commands.Any(c => c.ContainsWeakHand());
    
    public static bool ContainsWeakHand(this GameModel game) =>
        game.PlayerHand1 is not null && PossibleWeakHands.Contains(game.PlayerHand1.HandType) ||
        game.PlayerHand2 is not null && PossibleWeakHands.Contains(game.PlayerHand2.HandType);

    public static bool ContainsWeakHand(this IEnumerable<GameModel> games) =>
        games.Any(g => g.ContainsWeakHand());

    public static bool ContainsWeakHand(this IEnumerable<PlayerHand> players) =>
        players.Any(p => PossibleWeakHands.Contains(p.HandType));

    public static bool ContainsWeakHand(this IEnumerable<HandModel> players) =>
        players.Any(p => PossibleWeakHands.Contains(p.HandType));
}
