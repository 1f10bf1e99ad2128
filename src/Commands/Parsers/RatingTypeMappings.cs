/*
 * TT maps '*', '!' and '?' to Weak, while Main lists no suffixes. Each read builds a new
 * dictionary.
 */
using ALDENO.Types;

namespace ALDENO.Commands.Parsers;

public static class RatingTypeMappings
{
    public static Dictionary<HandType, List<string>> TT => new()
    {
        { HandType.Main, [] },
        { HandType.Weak, ["*", "!", "?"] },
    };
}
