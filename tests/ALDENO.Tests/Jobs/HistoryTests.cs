/*
 * Tests build a three-player league, send history commands in the group or a private chat and read
 * the bot's replies, checking game lines, counts and page footers. Each expected game line shows
 * both players' ratings after the game with the change in brackets, and names are wrapped in
 * left-to-right marks. The expected numbers trace one order of play: Ben lost to Ann (1200 − 16 =
 * 1184), then beat Cid (1184 + 10 = 1194). Ann then beat Cid (1316 + 12 = 1328, 1090 − 12 = 1078).
 */
using ALDENO.Tests.Support;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 5: /myinfo and /whois answer in private with the player's games; the history pages and filters.</summary>
[Collection("Database")]
public class HistoryTests(BotFixture bot)
{
    [Fact]
    public async Task MyInfoAndWhoisShowTheGamesOfTheChosenPlayer()
    {
        var league = await League.CreateAsync(bot, "History club");
        var cidPlayer = (await league.HandAsync(league.Cid)).PlayerId;
        // Ben's message id is kept so the fourth /whois can reply to it instead of naming anyone.
        var benMessage = (int)(await bot.SendAsync(league.Group, league.Ben, "good game"))["message_id"]!;

        var answers = new List<string>();
        // Four ways to choose a player: /myinfo for the sender, /whois by @username, /whois by
        // ~player id~, and bare /whois as a reply. answers[0] to answers[3] follow this order.
        foreach (var (text, replyTo) in new (string, int?)[] { ("/myinfo", null), ($"/whois @{await bot.UsernameAsync(league.Ben)}", null), ($"/whois ~{cidPlayer}~", null), ("/whois", benMessage) })
        {
            var since = await bot.LastSeqAsync();
            var command = (int)(await bot.SendAsync(league.Group, league.Ann, text, replyTo))["message_id"]!;
            var sent = await bot.SentAsync(since);
            // Each command is deleted from the group, and exactly one sendMessage must go to Ann's
            // private chat, or Single throws.
            Assert.Contains(sent, s => (string)s["method"]! == "deleteMessage" && (int)s["message_id"]! == command);
            answers.Add((string)sent.Single(s => (string)s["method"]! == "sendMessage" && (long)s["chat_id"]! == league.Ann)["text"]!);
        }

        Assert.StartsWith("\u200eAnn\u200e (@ann", answers[0]);
        Assert.Contains("1328 TTR, Games: 2 (+40 imported)", answers[0]);
        Assert.Contains("You 3:1 \u200e👤\u200e\u200eCid\u200e: 1328 [+12↑] / 1078 [-12↓]", answers[0]);
        Assert.Contains("You 3:1 \u200e👤\u200e\u200eBen\u200e: 1316 [+16↑] / 1184 [-16↓]", answers[0]);
        Assert.StartsWith("\u200eBen\u200e", answers[1]);
        Assert.Contains("1 joint game with you", answers[1]);
        Assert.Contains("You 1:3 \u200e👤\u200e\u200eAnn\u200e: 1184 [-16↓] / 1316 [+16↑]", answers[1]);
        Assert.StartsWith("\u200eCid\u200e", answers[2]);
        Assert.Contains("You 1:3 \u200e👤\u200e\u200eBen\u200e: 1090 [-10↓] / 1194 [+10↑]", answers[2]);
        Assert.StartsWith("\u200eBen\u200e", answers[3]);
    }

    [Fact]
    public async Task BareWhoisShowsTheLastPlayerWhoWroteInTheChat()
    {
        var league = await League.CreateAsync(bot, "Whois club");
        await bot.SendAsync(league.Group, league.Ben, "who is next?");
        await bot.SendAsync(league.Group, league.Cid, "me");

        // Cid wrote last before this command, so the bare /whois names Cid.
        Assert.StartsWith("\u200eCid\u200e", await League.ReplyAsync(bot, league.Group, league.Ann, "/whois"));
        // Commands the bot removes are not taken as the chat's last message.
        await bot.SendAsync(league.Group, league.Ben, $"/whois @{await bot.UsernameAsync(league.Ann)}");
        await bot.SendAsync(league.Group, league.Ann, "/whois");
        Assert.StartsWith("\u200eCid\u200e", await League.ReplyAsync(bot, league.Group, league.Ben, "/whois"));
    }

    [Fact]
    public async Task HistoryPagesByTen_WithTheImportAtItsPlace()
    {
        var league = await League.CreateAsync(bot, "Paging club");
        // Cid wins ten games against new players rated 900. The expected 1128 equals Cid's 1078
        // plus 10 × 5, and "Games: 12" also counts the two league games.
        for (var i = 0; i < 10; i++)
            await league.PlayAsync(league.Cid, await league.ExtraAsync($"Pal{i}", 900), 5);

        await bot.SendAsync(league.Cid, league.Cid, "/myinfo");
        var history = await bot.LastFromBotAsync(league.Cid);
        var first = (string)history["text"]!;
        var cidHand = (await league.HandAsync(league.Cid)).Id;
        // Pressing the page button edits the same message, so page 2 is read back by the original
        // message id.
        await bot.PressAsync(league.Cid, league.Cid, (int)history["message_id"]!, $"getHistory_{cidHand}_2");
        var second = (string)(await bot.MessageAsync(league.Cid, (int)history["message_id"]!))["text"]!;

        Assert.Contains("1128 TTR, Games: 12 (+40 imported)", first);
        // Page 1 holds the ten newest games, all wins over the Pal players, and no import line.
        Assert.Equal(10, first.Split('\n').Count(l => l.StartsWith("🟢📈 You 3:1 \u200e👤\u200e\u200ePal")));
        Assert.EndsWith("Page 1 of 2", first);
        Assert.DoesNotContain("Rating imported", first);
        var lines = second.Split('\n');
        Assert.Contains("🔴📉 You 1:3 \u200e👤\u200e\u200eAnn\u200e: 1078 [-12↓] / 1328 [+12↑]", lines);
        Assert.Contains("🔴📉 You 1:3 \u200e👤\u200e\u200eBen\u200e: 1090 [-10↓] / 1194 [+10↑]", lines);
        // The import entry sits at its place as the oldest entry, two lines above the end, below
        // the two league losses.
        Assert.Equal("Rating imported from RTTF: 275, new rating 1100 TTR", lines[^3]);
        Assert.EndsWith("Page 2 of 2", second);
    }

    [Fact]
    public async Task FilteredHistoryOfTwoPlayersListsOnlyTheirGames()
    {
        var league = await League.CreateAsync(bot, "Rivals club");
        // Ben beats Ann ten more times, which with the league's first game makes the 11 joint
        // games checked next.
        for (var i = 0; i < 10; i++)
            await league.PlayAsync(league.Ben, league.Ann, 1);
        var annHand = (await league.HandAsync(league.Ann)).Id;
        var benPlayer = (await league.HandAsync(league.Ben)).PlayerId;

        var whois = await League.ReplyAsync(bot, league.Group, league.Ben, $"/whois @{await bot.UsernameAsync(league.Ann)}");
        Assert.Contains("11 joint games with you", whois);
        // The deep link opens Ann's history filtered to games against Ben's player, in Ben's
        // private chat.
        await bot.SendAsync(league.Ben, league.Ben, $"/start MyInfo_{annHand}_{benPlayer}");
        var history = await bot.LastFromBotAsync(league.Ben);
        await bot.PressAsync(league.Ben, league.Ben, (int)history["message_id"]!, $"getFilteredHistory_{annHand}_{benPlayer}_2");
        var second = (string)(await bot.MessageAsync(league.Ben, (int)history["message_id"]!))["text"]!;

        var first = (string)history["text"]!;
        Assert.StartsWith("\u200eAnn\u200e", first);
        Assert.Contains("Only games with \u200eBen\u200e.", first);
        // Ten of the eleven games with Ben fill page 1 and page 2 holds the remaining league game,
        // while the Ann–Cid game appears on neither page.
        Assert.Equal(10, first.Split('\n').Count(l => l.Contains("\u200eBen\u200e: ")));
        Assert.DoesNotContain("Cid", first + second);
        Assert.Contains("🟢📈 You 3:1 \u200e👤\u200e\u200eBen\u200e: 1316 [+16↑] / 1184 [-16↓]", second);
        Assert.EndsWith("Page 2 of 2", second);
    }
}
