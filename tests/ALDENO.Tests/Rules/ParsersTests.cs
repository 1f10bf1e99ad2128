/*
 * Checks the parsing rules behind bot commands: which score texts ScoreParser accepts or refuses,
 * which hand a mention in a message selects, how the hand-switch marker toggles a hand, and which
 * hand a player gets when it has none of the asked type. Test messages are built in memory, and
 * Mentions gives them entities whose offsets and lengths point at each @name in the text. With
 * these entities the parser sees a trailing marker as the character right after an entity.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Commands.Parsers;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.Tests.Rules;

public class ParsersTests
{
    /// <summary>
    /// The accepted forms separate the two scores with a colon or a run of spaces and ignore a
    /// leading asterisk. When onlyInt is false they also take a comma as the decimal point, so
    /// "1,5:2.5" gives 1.5 and 2.5.
    /// </summary>
    [Theory]
    [InlineData("3:1", true, 3, 1)]
    [InlineData("2  0", true, 2, 0)]
    [InlineData("*3:2", true, 3, 2)]
    [InlineData("1,5:2.5", false, 1.5, 2.5)]
    public void Score_Accepted(string text, bool onlyInt, decimal expected1, decimal expected2)
    {
        Assert.True(ScoreParser.TryParseScoreValue(text, onlyInt, out var score1, out var score2));
        Assert.Equal((expected1, expected2), (score1, score2));
    }

    /// <summary>
    /// Refused forms include a fraction when only integers are allowed, a negative score and a lone
    /// number; "1.2:2" is refused even with onlyInt false.
    /// </summary>
    [Theory]
    [InlineData("1.5:2", true)]
    [InlineData("1.2:2", false)]
    [InlineData("-1:2", true)]
    [InlineData("3", true)]
    public void Score_Refused(string text, bool onlyInt)
    {
        Assert.False(ScoreParser.TryParseScoreValue(text, onlyInt, out var score1, out var score2));
        // A refusal leaves both outputs at zero, not at partly parsed values.
        Assert.Equal((0m, 0m), (score1, score2));
    }

    [Fact]
    public void Score_OfAMessageWithoutText_IsRefused()
    {
        // A message with no Text is refused rather than read as an empty score.
        Assert.False(ScoreParser.TryParseScore(new Message { Chat = new Chat { Id = -1 } }, true, out var score1, out var score2));
        Assert.Equal((0m, 0m), (score1, score2));
    }

    /// <summary>
    /// The parser gets null as its second constructor argument and settings for the dev bot type.
    /// </summary>
    private static PlayerEntityParser Parser() =>
        new(NullLogger<PlayerEntityParser>.Instance, null!, new BotSettings(new AldenoConfiguration(), BotType.tt_rating_dev_bot));

    private static Message Mentions(string text)
    {
        var entities = new List<MessageEntity>();
        // For each '@', the entity runs over the letters, digits and underscores that follow it.
        // So "@alice* @bob" gives entities (0, 6) and (8, 4), and the '*' sits just past the first
        // one.
        for (var at = text.IndexOf('@'); at >= 0; at = text.IndexOf('@', at + 1))
        {
            var end = at + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            entities.Add(new MessageEntity { Type = MessageEntityType.Mention, Offset = at, Length = end - at });
        }
        return new Message { Text = text, Entities = entities.ToArray(), Chat = new Chat { Id = -1 } };
    }

    [Fact]
    public void HandMarkerAfterMentionSelectsWeakHand()
    {
        // Entity 0 is followed by '*' and so selects the weak hand; entity 1 is followed by a
        // space and keeps the main hand.
        var message = Mentions("@alice* @bob 3:1");

        Assert.True(Parser().TryParseHandType(message, out var first, 0));
        Assert.True(Parser().TryParseHandType(message, out var second, 1));
        Assert.Equal((HandType.Weak, HandType.Main), (first, second));
    }

    [Fact]
    public async Task EntityNumberPastTheEntities_GivesNoPlayer_AndTheDefaultHand()
    {
        var message = Mentions("@alice 3:1");

        // With a single entity, index 1 is out of range: no player is found, and the hand parse
        // fails but still reports Main.
        Assert.Null(await Parser().ParsePlayerAsync(message, 1));
        Assert.False(Parser().TryParseHandType(message, out var hand, 1));
        Assert.Equal(HandType.Main, hand);
    }

    [Fact]
    public void SwitchMarkerTogglesTheHand()
    {
        // A marker surrounded by spaces still counts, and both "!" and "*" toggle the hand in
        // either direction; other text returns false and keeps the given hand.
        Assert.True(Parser().TrySwitchRatingType(" ! ", HandType.Main, Indicators.WeakHand, out var weak));
        Assert.True(Parser().TrySwitchRatingType("*", HandType.Weak, Indicators.WeakHand, out var main));
        Assert.False(Parser().TrySwitchRatingType("x", HandType.Main, Indicators.WeakHand, out var unchanged));
        Assert.Equal((HandType.Weak, HandType.Main, HandType.Main), (weak, main, unchanged));
    }

    [Fact]
    public void AHandThePlayerHasNotYetIsOfTheAskedType()
    {
        var player = new PlayerModel { Id = 7 };

        // The player has no hands yet, so the result is a new weak hand that carries the player's
        // Id and has Id 0.
        var hand = player.Hand(HandType.Weak);
        Assert.Equal((HandType.Weak, 7, 0), (hand.HandType, hand.PlayerId, hand.Id));
    }
}
