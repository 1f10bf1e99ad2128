/*
 * Tests the ranking commands against a League: three linked users with imported ratings and three
 * rated games, plus extra players where needed. Group /top replies are parsed by Names into player
 * names in ranked order. The personal /topp menu is walked by pressing callback buttons on one
 * message and reading that message back. Location tests post a location after /location, then
 * check the stored point, the place named, and the chat list sorted by distance. League builds its
 * data through the program's repositories, with direct database updates only to back-date games.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Telegram.Bot.Types;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Extensions;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 4: /top in a group, the personal /topp with its buttons and pages, /location and the chat list.</summary>
[Collection("Database")]
public class TopTests(BotFixture bot)
{
    [Fact]
    public async Task GroupTopsAndThePersonalTopPageThroughTheRanking()
    {
        var league = await League.CreateAsync(bot, "Top club");
        // Each extra, rated 900 + i, beats Cid with delta 5 and ends at 905 + i. Cid falls from
        // 1078 to 1078 − 50 = 1028, still above them all.
        for (var i = 0; i < 10; i++)
            await league.PlayAsync(league.Cid, await league.ExtraAsync($"Extra{i}", 900 + i), 5);
        // Ann 1328, Ben 1194, Cid 1028, then the extras from 914 down to 905: 13 names.
        var ranking = new[] { "Ann", "Ben", "Cid" }.Concat(Enumerable.Range(0, 10).Reverse().Select(i => $"Extra{i}")).ToList();

        var top = await League.ReplyAsync(bot, league.Group, league.Ann, "/top");
        Assert.StartsWith("Top 20 most active players of the last month", top);
        Assert.Equal(ranking, League.Names(top));
        // A limit of 5 cuts the same order to its first five names.
        Assert.Equal(ranking.Take(5), League.Names(await League.ReplyAsync(bot, league.Group, league.Ann, "/top Monthly 5")));

        await bot.SendAsync(league.Ann, league.Ann, "/topp");
        var menu = (int)(await bot.LastFromBotAsync(league.Ann))["message_id"]!;
        // Presses on the one menu message: choose the chat, go back to the chat list, choose it
        // again, then ask for the monthly ranking and its second page.
        await bot.PressAsync(league.Ann, league.Ann, menu, $"selectChatTopInterval_{league.ChatId}_1");
        await bot.PressAsync(league.Ann, league.Ann, menu, "GetPagedChats_1");
        await bot.PressAsync(league.Ann, league.Ann, menu, $"selectChatTopInterval_{league.ChatId}_1");
        await bot.PressAsync(league.Ann, league.Ann, menu, $"getPagedTop_{league.ChatId}_Monthly");
        var first = await bot.MessageAsync(league.Ann, menu);
        await bot.PressAsync(league.Ann, league.Ann, menu, $"getPagedTop_{league.ChatId}_Monthly_2");
        var second = await bot.MessageAsync(league.Ann, menu);

        Assert.Equal(ranking.Take(10), League.Names((string)first["text"]!));
        // The marker sits on the asking user's line: 1300 + 16 + 12 = 1328.
        Assert.Contains("👉 1. 1328", (string)first["text"]!);
        // 13 players at ten per page make two pages.
        Assert.EndsWith("Your place: 1\nPage 1 of 2", (string)first["text"]!);
        Assert.Equal(ranking.Skip(10), League.Names((string)second["text"]!));
        // The numbering goes on from 11 on the second page.
        Assert.StartsWith("11. ", ((string)second["text"]!).Split('\n')[1]);
        // The second page links back to page 1.
        Assert.Contains($"getPagedTop_{league.ChatId}_Monthly_1", second["reply_markup"]!.ToJsonString());
    }

    [Fact]
    public async Task EachIntervalCountsTheGamesOfItsPeriod_AndTheLimitCutsTheList()
    {
        var league = await League.CreateAsync(bot, "Interval club");
        // Ann played Ben 10 days ago and Cid 40 days ago; Ben played Cid today.
        await league.AgeGamesAsync(league.Ann, league.Ben, TimeSpan.FromDays(10));
        await league.AgeGamesAsync(league.Ann, league.Cid, TimeSpan.FromDays(40));

        var weekly = await League.ReplyAsync(bot, league.Group, league.Ann, "/top Weekly");
        // The week holds only the Ben–Cid game, so Ann, with no game in it, is not listed.
        Assert.Equal(["Ben", "Cid"], League.Names(weekly));
        Assert.Contains("1194 [+10↑]", weekly);   // Ben's change this week: +10 today
        var monthly = await League.ReplyAsync(bot, league.Group, league.Ann, "/top Monthly");
        Assert.Equal(["Ann", "Ben", "Cid"], League.Names(monthly));
        Assert.Contains("1194 [-6↓]", monthly);   // and this month: -16 ten days ago, +10 today
        // Full keeps all three, and a limit of 2 leaves the top two.
        Assert.Equal(["Ann", "Ben"], League.Names(await League.ReplyAsync(bot, league.Group, league.Ann, "/top Full 2")));
        Assert.Equal(["Ann"], League.Names(await League.ReplyAsync(bot, league.Group, league.Ann, "/top Monthly 1")));
    }

    [Fact]
    public async Task LocationMessageSetsThePlayersPlace_AndTheChatListPagesByDistance()
    {
        var vera = await bot.NewUserAsync("Vera");
        var chats = bot.Services.GetRequiredService<IChatService>();
        // Point takes longitude, then latitude.
        var minsk = DatabaseFixture.Point(27.559, 53.9006);
        var names = new List<string>();
        // Eleven chats, from 1 to 11 km north of the point: one more than a page of ten.
        for (var km = 1; km <= 11; km++)
        {
            var group = -DatabaseFixture.NewId();
            await chats.AddChatAsync(group, $"Vera club {km}", null);
            // one degree of latitude is about 111 km
            await chats.UpdateChatLocationAsync((await chats.GetChatInfoAsync(group))!.Id, DatabaseFixture.Point(27.559, 53.9006 + km / 111.2));
            // A League over the new group alone: the other ids are 0, since ExtraAsync and
            // PlayAsync use only the group and the given users.
            var league = new League(bot, group, 0, vera, 0, 0);
            // One game per chat gives each chat the "1/1 game" shown on its button.
            await league.PlayAsync(vera, await league.ExtraAsync($"Rival{km}", 1000), 1);
            names.Add($"Vera club {km}");
        }

        await bot.SendAsync(vera, vera, "/location");
        var prompt = await bot.LastFromBotAsync(vera);
        Assert.Contains("request_location", prompt["reply_markup"]!.ToJsonString());
        // Sent at the base point itself, so chat km lies about km kilometres away.
        await bot.PostUpdateAsync("message", new { chat_id = vera, from_id = vera, location = new { latitude = 53.9006, longitude = 27.559 } });

        var player = await bot.Services.GetRequiredService<IDbService>().GetOrCreateUserByTelegramIdAsync(vera, await bot.UsernameAsync(vera), "Vera", null, "en");
        // X holds the longitude and Y the latitude.
        Assert.Equal((27.559, 53.9006), (player.Location!.X, player.Location.Y));
        var list = await bot.LastFromBotAsync(vera);
        Assert.Contains("Chats are sorted by distance from Minsk, BY.", (string)list["text"]!);
        // Each button's text is cut before " (", dropping the distance and game count.
        Assert.Equal(names.Take(10), ChatButtons(list).Select(b => b[..b.IndexOf(" (")]));
        Assert.StartsWith("Vera club 1 (1 km, 1/1 game)", ChatButtons(list)[0]);

        // the location dialog is over: an ordinary message is not taken for another location
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(vera, vera, "thanks");
        // With the dialog over, "thanks" gets no reply at all.
        Assert.Empty(await bot.SentAsync(since));

        await bot.PressAsync(vera, vera, (int)list["message_id"]!, "GetPagedChats_2");
        // The eleventh chat opens the second page.
        Assert.Equal("Vera club 11", ChatButtons(await bot.MessageAsync(vera, (int)list["message_id"]!))[0].Split(" (")[0]);
    }

    [Fact]
    public async Task LocationOnAServerWritingDecimalCommas_NamesThePlace()
    {
        var ira = await bot.NewUserAsync("Ira");
        await bot.SendAsync(ira, ira, "/location");

        var culture = CultureInfo.CurrentCulture;
        // ru-RU writes decimals with a comma; only the posted location runs under it.
        CultureInfo.CurrentCulture = new CultureInfo("ru-RU");
        await bot.PostUpdateAsync("message", new { chat_id = ira, from_id = ira, location = new { latitude = 55.7961, longitude = 49.1064 } });
        // Restored right after the post, so the rest of the test keeps the original culture.
        CultureInfo.CurrentCulture = culture;

        Assert.Contains("Chats are sorted by distance from Kazan, RU.", (string)(await bot.LastFromBotAsync(ira))["text"]!);
    }

    /// <summary>
    /// Keeps only chat buttons: callback data starting with selectChatTopInterval_, minus any
    /// containing "_-1_".
    /// </summary>
    private static List<string> ChatButtons(JsonNode message) => message["reply_markup"]!["inline_keyboard"]!.AsArray()
        .SelectMany(row => row!.AsArray()).Where(b => ((string)b!["callback_data"]!).StartsWith("selectChatTopInterval_") && !((string)b["callback_data"]!).Contains("_-1_"))
        .Select(b => (string)b!["text"]!).ToList();
}

/// <summary>
/// A linked group of Ann, Ben and Cid, rated by an import (40 games each) and with three games in the group:
/// Ann beat Ben (+16), Ben beat Cid (+10), Ann beat Cid (+12).
/// </summary>
internal sealed record League(BotFixture Bot, long Group, int ChatId, long Ann, long Ben, long Cid)
{
    private IDbService Db => Bot.Services.GetRequiredService<IDbService>();

    public static async Task<League> CreateAsync(BotFixture bot, string title)
    {
        long ann = await bot.NewUserAsync("Ann"), ben = await bot.NewUserAsync("Ben"), cid = await bot.NewUserAsync("Cid");
        var group = await bot.NewGroupAsync(title, ann, ben, cid);
        await bot.SendAsync(group, ann, "/addchat");
        // ChatId is the chat's database id from GetChatInfoAsync, not the Telegram group id;
        // callback data uses it.
        var league = new League(bot, group, (await bot.Services.GetRequiredService<IChatService>().GetChatInfoAsync(group))!.Id, ann, ben, cid);
        // 40 imported games each, at 1300, 1200 and 1100.
        foreach (var (user, rating) in new[] { (ann, 1300), (ben, 1200), (cid, 1100) })
            await league.Db.ImportRatingAsync((await league.HandAsync(user)).Id, rating, 40, "RTTF", rating / 4, "");
        // After the three games: 1300 + 16 + 12 = 1328, 1200 − 16 + 10 = 1194, 1100 − 10 − 12 =
        // 1078.
        await league.PlayAsync(ann, ben, 16);
        await league.PlayAsync(ben, cid, 10);
        await league.PlayAsync(ann, cid, 12);
        return league;
    }

    /// <summary>The user's main hand, read the way the bot reads it from a message of theirs in the group.</summary>
    public async Task<HandModel> HandAsync(long userId)
    {
        // First name and username come from the fixture's record of the user's chat, so the hand
        // matches what the bot sees.
        var chat = (await Bot.GetAsync($"/control/chats/{userId}"))["chat"]!;
        var user = new User { Id = userId, FirstName = (string)chat["first_name"]!, Username = (string?)chat["username"], LanguageCode = "en" };
        return await user.GetOrCreatePlayerHandAsync(Db, HandType.Main, Group);
    }

    /// <summary>A rated player of the group who is not a Telegram user of the stand-in.</summary>
    public async Task<long> ExtraAsync(string name, int rating)
    {
        var id = DatabaseFixture.NewId();
        // The name without spaces, lowercased, plus the id, e.g. "Wendy Stone" with id 57 becomes
        // "wendystone57", unique per new id.
        var user = new User { Id = id, FirstName = name, Username = name.Replace(" ", "").ToLowerInvariant() + id, LanguageCode = "en" };
        await Db.ImportRatingAsync((await user.GetOrCreatePlayerHandAsync(Db, HandType.Main, Group)).Id, rating, 40, "RTTF", rating / 4, "");
        // Registering the user and a private chat with the fixture lets UsernameAsync and
        // HandAsync read them later.
        await Bot.PostAsync("/control/users", new { id, first_name = name, username = user.Username });
        await Bot.PostAsync("/control/chats", new { id, type = "private" });
        return id;
    }

    /// <summary>A 3:1 win in the group, confirmed and rated as MatchConfirmed leaves it.</summary>
    public async Task PlayAsync(long winner, long loser, int delta)
    {
        var games = Bot.Services.GetRequiredService<IGameRepository>();
        HandModel hand1 = await HandAsync(winner), hand2 = await HandAsync(loser);
        // A new message id per game keeps the games' TelegramIds apart.
        var game = await games.RegisterNewUnconfirmedGameAsync(hand1, hand2, 3, 1, true, false, new TelegramIds(Group, (int)DatabaseFixture.NewId()));
        // Confirmed by the loser, the player of the second hand.
        await games.ConfirmGameAsync(game.Id, hand2.PlayerId);
        // Passes both hands' ratings as read before this game, +delta to the winner and −delta to
        // the loser.
        await games.UpdateGameRatingAsync(game.Id, hand1.Rating, hand2.Rating, delta, -delta);
    }

    /// <summary>Moves the confirmation of the two players' games back in time.</summary>
    public async Task AgeGamesAsync(long user1, long user2, TimeSpan age)
    {
        int hand1 = (await HandAsync(user1)).Id, hand2 = (await HandAsync(user2)).Id;
        var date = DateTime.Now - age;
        await using var context = Context(Bot);
        // Either user may be on hand 1, so both orders are matched.
        await context.Games.Where(g => (g.PlayerHand1Id == hand1 && g.PlayerHand2Id == hand2) || (g.PlayerHand1Id == hand2 && g.PlayerHand2Id == hand1))
            .ExecuteUpdateAsync(s => s.SetProperty(g => g.ConfirmDate, date));
    }

    public static TTRatingDB Context(BotFixture bot)
        => new(NullLoggerFactory.Instance, bot.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")!, false);

    /// <summary>The text of what the bot sent in answer to the message.</summary>
    public static async Task<string> ReplyAsync(BotFixture bot, long chatId, long fromId, string text)
    {
        // Only sends after this mark are collected.
        var since = await bot.LastSeqAsync();
        await bot.SendAsync(chatId, fromId, text);
        // Sends without text are dropped; the texts are joined with newlines so Names can scan
        // them line by line.
        return string.Join("\n", (await bot.SentAsync(since)).Where(s => (string?)s["text"] is { Length: > 0 }).Select(s => (string)s["text"]!));
    }

    /// <summary>The player names of a ranking's lines ("3. 1128 [+28↑] Cid (Games: 52)"), in order.</summary>
    public static List<string> Names(string ranking) => ranking.Split('\n').Where(line => line.Contains(" (Games"))
        .Select(line => line[..line.IndexOf(" (Games")].Split('\u200e').Last(part => part.Length > 0 && part != "👤")).ToList();
}
