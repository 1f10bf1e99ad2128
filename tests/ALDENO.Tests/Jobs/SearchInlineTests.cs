/*
 * Drives inline search through the bot fixture. Each test sets up players, posts an inline update,
 * and reads the recorded answer back from the fixture's control endpoint. The first test checks
 * the fields of the single result, then replays its start parameter as a private /start. The
 * second places players at set distances from a seeker who has sent a location. It checks that
 * relevance orders players within one distance band, and that a player with no place comes last.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Telegram.Bot.Types;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Extensions;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 6: an inline query lists the players found by name; its start link explains how to go on.</summary>
[Collection("Database")]
public class SearchInlineTests(BotFixture bot)
{
    /// <summary>
    /// Resolved from the fixture's root provider on every use.
    /// </summary>
    private IDbService Db => bot.Services.GetRequiredService<IDbService>();

    [Fact]
    public async Task InlineQueryListsTheMatchingPlayers_AndItsStartLinkContinuesTheSearch()
    {
        var league = await League.CreateAsync(bot, "Search club");
        var wanda = await league.ExtraAsync("Wanda Quill", 1000);
        await league.ExtraAsync("Wendy Stone", 1000);
        // The result id is the player id, not the Telegram id, so it is read from the hand.
        var wandaPlayer = (await league.HandAsync(wanda)).PlayerId;

        // "quill" matches only one of the two extras and none of the league's three users, so the
        // answer must hold exactly one result.
        var answer = await InlineAsync(league.Ann, "quill");

        var result = answer["results"]!.AsArray().Single()!;
        Assert.Equal(wandaPlayer.ToString(), (string)result["id"]!);
        Assert.Equal($"Wanda Quill (@{await bot.UsernameAsync(wanda)})", (string)result["title"]!);
        // 1000 is the imported rating, and 40 is the game count that ExtraAsync imports with it.
        Assert.Equal("1000 TTR, Games: 40", (string)result["description"]!);
        Assert.Equal($"/whois @{await bot.UsernameAsync(wanda)} ~{wandaPlayer}~", (string)result["input_message_content"]!["message_text"]!);
        // Wanda has a public username: the command is the only entity.
        Assert.Equal("bot_command", (string)Assert.Single(result["input_message_content"]!["entities"]!.AsArray())!["type"]!);
        Assert.Equal("2", (string)answer["next_offset"]!);

        // The start parameter is replayed as /start in the private chat. The reply must carry a
        // button that reopens the inline query with the same text in the current chat.
        await bot.SendAsync(league.Ann, league.Ann, "/start " + (string)answer["button"]!["start_parameter"]!);
        var explanation = await bot.LastFromBotAsync(league.Ann);
        Assert.Contains("Continue search", (string)explanation["text"]!);
        Assert.Equal("quill", (string)explanation["reply_markup"]!["inline_keyboard"]![0]![0]!["switch_inline_query_current_chat"]!);
    }

    [Fact]
    public async Task PlayersWithinTheSameDistanceBandAreOrderedByRelevance()
    {
        var seeker = await bot.NewUserAsync("Seeker");
        // /location opens the location dialog, so the next message's location becomes the seeker's
        // place, at the base point that PlayerAsync offsets from.
        await bot.SendAsync(seeker, seeker, "/location");
        await bot.PostUpdateAsync("message", new { chat_id = seeker, from_id = seeker, location = new { latitude = 55.75, longitude = 37.6 } });
        // 0.0032° of longitude there is about 200 m, 0.0128° about 800 m, 0.08° about 5 km.
        var near = await PlayerAsync("Numbat Near", 0.0032, relevant: false);
        var lessNear = await PlayerAsync("Numbat Next", 0.0128, relevant: true);
        var far = await PlayerAsync("Numbat Far", 0.08, relevant: true);
        var nowhere = await PlayerAsync("Numbat Nowhere", null, relevant: true);

        var answer = await InlineAsync(seeker, "numbat");

        // Near (200 m) and next (800 m) share a band, so the relevant one comes first although it
        // is farther. Far (5 km) follows in its own band, and the player without a place ends the
        // list.
        Assert.Equal([lessNear, near, far, nowhere], answer["results"]!.AsArray().Select(r => int.Parse((string)r!["id"]!)));
    }

    /// <summary>A player with a hand, at the given longitude offset from the seeker (or nowhere), found by the name or also by the RTTF name.</summary>
    private async Task<int> PlayerAsync(string name, double? longitudeOffset, bool relevant)
    {
        var id = DatabaseFixture.NewId();
        var user = new User { Id = id, FirstName = name, Username = "u" + id, LanguageCode = "en" };
        var playerId = (await user.GetOrCreatePlayerHandAsync(Db, HandType.Main, id)).PlayerId;
        // With null, no location is stored for the player at all.
        if (longitudeOffset is { } offset)
            await bot.Services.GetRequiredService<IPlayerRepository>().UpdatePlayerLocationAsync(playerId, DatabaseFixture.Point(37.6 + offset, 55.75));
        if (relevant)
            await bot.Services.GetRequiredService<IRttfRepository>().UpdateRttfProfileAsync(playerId, rttfUserName: "Numbat", useRttfName: true);
        return playerId;
    }

    private async Task<JsonNode> InlineAsync(long from, string query)
    {
        // The id the fixture returns for the update is the key to the answer recorded under
        // /control/inline.
        var inline = await bot.PostUpdateAsync("inline", new { from_id = from, query, chat_type = "supergroup" });
        var answered = await bot.GetAsync($"/control/inline/{inline["id"]}");
        // Fails here when the bot never answered, rather than returning an empty answer.
        Assert.True((bool)answered["answered"]!);
        return answered["answer"]!;
    }
}
