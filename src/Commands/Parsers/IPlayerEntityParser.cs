/*
 * Parses hand types and players from a message entity chosen by index, defaulting to entity 0, and
 * switches rating type from text.
 */
using Telegram.Bot.Types;
using ALDENO.Types;

namespace ALDENO.Commands.Parsers;

public interface IPlayerEntityParser
{
    bool TryParseHandType(Message message, out HandType handType, int entityNumber = 0);
    Task<PlayerHand> ParsePlayerAsync(Message message, int entityNumber = 0);
    bool TrySwitchRatingType(string? text, HandType original, IEnumerable<string> switches, out HandType updated);
}
