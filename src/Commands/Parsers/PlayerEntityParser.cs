/*
 * Turns message entities into player hands and hand types. ParsePlayerAsync reads the entity at
 * entityNumber: a @mention supplies a username, and a text mention supplies a Telegram user. In
 * both cases GetHandType reads the text after the entity, and the database gets or creates the
 * hand. Hand types come from the BotSettings mapping of type to suffix strings, whose keys
 * TrySwitchRatingType cycles through. Index and substring errors are logged and turned into null
 * or false.
 */
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Core;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Commands.Parsers;

public class PlayerEntityParser : IPlayerEntityParser
{
    private readonly IDbService _database;
    private readonly HandType _defaultHandType;
    /// <summary>
    /// Each key's list holds the suffix strings that select that type. The key enumeration order
    /// also sets the cycle order in NextRatingType.
    /// </summary>
    private readonly IDictionary<HandType, List<string>> _mapping;
    private readonly ILogger<PlayerEntityParser> _logger;

    public PlayerEntityParser(ILogger<PlayerEntityParser> logger, IDbService database, BotSettings botSettings)
    {
        _database = database;
        _defaultHandType = botSettings.DefaultRatingType;
        _mapping = botSettings.RatingTypeMapping;
        _logger = logger;
    }

    public async Task<PlayerHand?> ParsePlayerAsync(Message message, int entityNumber = 0)
    {
        var chatId = message.Chat.Id;

        // Without text or entities there is nothing to index, so null is returned before the try.
        if (message.Entities == null || message.Entities.Length == 0 || message.Text == null)
        {
            return null;
        }

        try
        {
            HandModel model;
            HandType type;

            switch (message.Entities[entityNumber].Type)
            {
                case MessageEntityType.Mention:
                    var username = GetUsername(message, entityNumber, out type);
                    model = await _database.GetOrCreatePlayerHandAsync(username, type);
                    break;

                case MessageEntityType.TextMention:
                    type = GetHandType(message, entityNumber);
                    model = await message.Entities[entityNumber].User!.GetOrCreatePlayerHandAsync(_database, type, chatId);
                    break;

                default:
                    return null;
            }

            return new PlayerHand(model);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // Reached when entityNumber is past the entity array (IndexOutOfRangeException), or
            // when an offset falls outside the text or the hand type can't be read
            // (ArgumentOutOfRangeException). Other exceptions propagate.
            _logger.LogWarning(e, "Unable to parse a player.");
            return null;
        }
    }

    /// <summary>
    /// Reports whether the hand type after the entity at entityNumber could be read. Whenever false
    /// is returned, handType holds the configured default.
    /// </summary>
    public bool TryParseHandType(Message message, out HandType handType, int entityNumber = 0)
    {
        handType = _defaultHandType;

        if (message.Entities == null || message.Entities?.Length == 0 || message.Text == null)
        {
            return false;
        }

        try
        {
            handType = GetHandType(message, entityNumber);
            return true;
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            _logger.LogWarning(e, "Unable to parse a player's hand type.");
            return false;
        }
    }

    /// <summary>
    /// Moves original to the next mapped type only when the trimmed text exactly equals one of
    /// switches. An unmapped original, no switches or empty text leave it unchanged and return
    /// false.
    /// </summary>
    public bool TrySwitchRatingType(string text, HandType original, IEnumerable<string> switches, out HandType updated)
    {
        updated = original;

        if (!_mapping.ContainsKey(original) || switches == null || !switches.Any() || string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (switches.Contains(text.Trim()))
        {
            updated = NextRatingType(original);
            return true;
        }

        return false;
    }

    /// <summary>
    /// <paramref name="original"/> should never be out of the range of <see cref="_mapping"/> dictionary's keys
    /// </summary>
    private HandType NextRatingType(HandType original)
    {
        var collection = _mapping.Keys;
        var enumerator = collection.GetEnumerator();
        // Leaves the enumerator on original, or past the end if original isn't a key.
        while (enumerator.MoveNext() && enumerator.Current != original)
        {
            ;
        }

        // With keys Main, Weak and original Weak, the loop stops on Weak, this MoveNext fails, and
        // First wraps back to Main.
        if (!enumerator.MoveNext())
        {
            return collection.First();
        }

        return enumerator.Current;
    }

    private string GetUsername(Message message, int entityNumber, out HandType handType)
    {
        var entity = message.Entities![entityNumber];

        // The length argument reduces to entity.Length, so this is exactly the entity text: '@bob'
        // at offset 5 with length 4, which the TrimStart below turns into 'bob'.
        var result = message.Text!.Substring(entity.Offset, entity.Offset + entity.Length - entity.Offset);
        handType = GetHandType(message, entityNumber);

        return result.TrimStart('@');
    }

    /// <summary>
    /// Maps the text right after the entity to a hand type through TryGetHandType. It throws
    /// ArgumentOutOfRangeException when that fails or an offset is out of range.
    /// </summary>
    private HandType GetHandType(Message message, int entityNumber)
    {
        var entity = message.Entities![entityNumber];
        string afterPart;

        // if this is the last entity
        if (entityNumber == message.Entities.Length - 1)
        {
            // For the last entity, the rest of the text is cut before its first digit so a
            // trailing score is ignored. In '@b* 3:1', the text after '@b' is '* 3:1', which is
            // cut to '* '.
            afterPart = message.Text!.Substring(
                 entity.Offset + entity.Length,
                 message.Text!.Length - (entity.Offset + entity.Length));

            var numCheck = Regex.Match(afterPart, @"\d");
            if (numCheck.Success)
            {
                afterPart = afterPart.Substring(0, numCheck.Index);
            }
        }
        // if it isn't, get a string between entities
        else
        {
            // For example, '@a* @b' yields '* ' for @a.
            afterPart = message.Text!.Substring(
                 entity.Offset + entity.Length,
                 message.Entities[entityNumber + 1].Offset - (entity.Offset + entity.Length));
        }

        if (TryGetHandType(afterPart, _defaultHandType, _mapping, out HandType result))
        {
            return result;
        }

        // The full entity text goes into the exception so the logged warning names the handle that
        // failed.
        var fullHandle = message.Text!.Substring(entity.Offset, entity.Offset + entity.Length - entity.Offset);
        throw new ArgumentOutOfRangeException("message", $"Unable to parse hand type '{afterPart}' for '{fullHandle}'.");
    }

    /// <summary>
    /// Trims the text, then picks the first mapping key whose list holds it exactly. Blank text, a
    /// null mapping or no match keep the default. With the TT mapping, '*', '!' or '?' select Weak.
    /// </summary>
    private static bool TryGetHandType(
        string afterPart, 
        HandType defaultHandType, 
        IDictionary<HandType,List<string>> mapping,
        out HandType handType)
    {
        handType = defaultHandType;
        afterPart = afterPart.Trim();

        if (afterPart == string.Empty)
        {
            return true;
        }

        if (mapping == null)
        {
            return true;
        }

        foreach (var item in mapping)
        {
            if (item.Value.Contains(afterPart))
            {
                handType = item.Key;
                return true;
            }
        }

        return true;
    }
}
