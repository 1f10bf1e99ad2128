/*
 * Shared list of marker characters, exposed as WeakHand, for parsers.
 */
namespace ALDENO.Commands.Parsers;

public static class Indicators
{
    public static readonly List<string> WeakHand = ["*", "!", "?"];
}
