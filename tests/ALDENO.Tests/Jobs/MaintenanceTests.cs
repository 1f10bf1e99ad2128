/*
 * Admin commands are sent as the fixture's super admin, and the tests check the replies, the
 * stored ratings and the command lists published to the test server. Refusal is checked for a
 * non-admin in a private chat and for the admin in a group. The remaining tests call services
 * directly. One builds a SystemService over a proxy database that throws on every call, one checks
 * that an app error report reaches the admin, and one merges two accounts whose games are on weak
 * hands.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Extensions;
using ALDENO.Services;
using ALDENO.Services.Abstractions;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 15: the bot admin's maintenance commands answer; the rating tools are refused to others.</summary>
[Collection("Database")]
public class MaintenanceTests(BotFixture bot, DatabaseFixture db)
{
    /// <summary>
    /// Used as both chat id and sender, which makes the chat the admin's private one.
    /// </summary>
    private const long Admin = BotFixture.SuperAdmin;

    [Fact]
    public async Task MaintenanceCommandsAnswerTheBotAdmin()
    {
        var league = await League.CreateAsync(bot, "Maintenance club");
        // /test reads the administrators of the chat it names.
        await bot.PostAsync("/control/chats", new { id = -1001551936872L, type = "supergroup", title = "Test chat", bot_status = "administrator" });

        Assert.Contains("Database: Ok", await League.ReplyAsync(bot, Admin, Admin, "/status"));
        Assert.Equal("Attempt to remove the keyboard.", await League.ReplyAsync(bot, Admin, Admin, "/removekeyboard"));
        Assert.StartsWith("Список пользователей на удаление:", await League.ReplyAsync(bot, Admin, Admin, "/test"));
        // Two games confirmed in a group of new players, then one rating spoilt: a recalculation
        // replays the games from the hands' starting ratings, and a second run changes nothing.
        long ann = await bot.NewUserAsync("Ann"), bob = await bot.NewUserAsync("Bob"), cid = await bot.NewUserAsync("Cid");
        // A second league built from the new group and the three fresh users rather than through
        // League.CreateAsync.
        var players = new League(bot, await bot.NewGroupAsync("Recalculation club", ann, bob, cid), 0, ann, bob, cid);
        await bot.SendAsync(players.Group, ann, "/addchat");
        foreach (var (winner, loser, score) in new[] { (ann, bob, "3:1"), (cid, ann, "3:0") })
        {
            await bot.SendAsync(players.Group, winner, $"/new @{await bot.UsernameAsync(loser)} {score}");
            // The loser presses MatchConfirmed on the bot's latest group message, the prompt just
            // raised by /new.
            await bot.PressAsync(players.Group, loser, (int)(await bot.LastFromBotAsync(players.Group))["message_id"]!, "MatchConfirmed");
        }
        // Rating, games and qualification points per player in the fixed order ann, bob, cid, so
        // list equality compares each player with itself.
        async Task<List<(int, int, int)>> StandingsAsync()
        {
            var standings = new List<(int, int, int)>();
            foreach (var user in new[] { ann, bob, cid })
            {
                var hand = await players.HandAsync(user);
                standings.Add((hand.Rating, hand.Games, hand.QualificationPoints));
            }
            return standings;
        }
        var confirmed = await StandingsAsync();
        var annHand = (await players.HandAsync(ann)).Id;
        await using (var context = League.Context(bot))
            await context.Hands.Where(h => h.Id == annHand).ExecuteUpdateAsync(s => s.SetProperty(h => h.Rating, 1500));

        // Silent mode still reports the count, and the plain run afterwards must leave the
        // standings unchanged.
        Assert.Matches(@"^Rating for \d+ games has been recalculated\.$", await League.ReplyAsync(bot, Admin, Admin, "/recalculaterating silent"));
        Assert.Equal(confirmed, await StandingsAsync());
        await League.ReplyAsync(bot, Admin, Admin, "/recalculaterating");
        Assert.Equal(confirmed, await StandingsAsync());
        Assert.Equal("The command lists and bot descriptions have been refreshed.\nThe default administrator rights have been updated.",
            await League.ReplyAsync(bot, Admin, Admin, "/refreshcommands"));

        var commands = (await bot.GetAsync("/control/commands")).AsArray();
        // Collects the command names of the default-language lists (empty language code) for one
        // scope type, in published order, since Assert.Equal on arrays checks order.
        string[] Published(string scope) => commands.Where(c => (string)c!["scope"]!["type"]! == scope && (string)c["language_code"]! == "")
            .SelectMany(c => c!["commands"]!.AsArray()).Select(c => (string)c!["command"]!).ToArray();
        Assert.Equal(["new", "top", "whois", "help", "import"], Published("all_group_chats"));
        Assert.Equal(["myinfo", "top", "settings", "location", "faq", "help", "commands"], Published("all_private_chats"));
        Assert.Contains("refreshcommands", Published("chat"));
        // No message starting with "Update " may have reached the admin's chat among all the
        // messages the fixture records.
        Assert.DoesNotContain(await bot.SentAsync(), s => ((string?)s["text"])?.StartsWith("Update ") == true && (long)s["chat_id"]! == Admin);
    }

    [Fact]
    public async Task RatingToolsAreRefusedToOthersAndInGroups()
    {
        var league = await League.CreateAsync(bot, "Refusal club");
        var rating = (await league.HandAsync(league.Ann)).Rating;

        // A non-admin in a private chat and the admin in a group, each trying both commands: four
        // refusals.
        foreach (var (chat, from) in new[] { (league.Ann, league.Ann), (league.Group, Admin) })
        foreach (var command in new[] { "/recalculaterating", "/refreshcommands" })
            Assert.Equal("You are not allowed to use this command.", await League.ReplyAsync(bot, chat, from, command));

        // The refused recalculation left Ann's rating untouched.
        Assert.Equal(rating, (await league.HandAsync(league.Ann)).Rating);
    }

    [Fact]
    public async Task StatusFindsTheDatabaseAvailableBeforeAnyHandExists()
    {
        // SystemService is built by hand over a proxy whose every call throws
        // HandNotFoundException, and the status must still read Ok.
        var noHands = DispatchProxy.Create<IDbService, NoHandsDatabase>();
        var service = new SystemService(noHands, bot.Services.GetRequiredService<IPlayerService>(), bot.Bot,
            bot.Services.GetRequiredService<AldenoConfiguration>(), bot.Services.GetRequiredService<IHostEnvironment>());

        Assert.Equal("Ok", (await service.GetSystemStatusAsync()).DatabaseStatus);
    }

    /// <summary>An app error of a player known from RTTF only, whose name has markup characters, reaches the bot admin.</summary>
    [Fact]
    public async Task AppErrorOfAPlayerWithMarkupInTheName_IsReportedToTheBotAdmin()
    {
        // An RTTF-only player with a fresh id and a name containing & and <, characters that are
        // special in HTML markup.
        var hand = await bot.Services.GetRequiredService<IRttfRepository>().GetOrCreateRttfPlayerHandAsync((int)DatabaseFixture.NewId(), HandType.Main, "Tom & Jerry <3");
        var since = await bot.LastSeqAsync();
        await using var scope = bot.Services.CreateAsyncScope();

        // The report is not awaited here, so the loop below polls up to 50 times with 100 ms
        // pauses, about five seconds, stopping as soon as anything has been sent.
        scope.ServiceProvider.GetRequiredService<ISystemService>().LogException(hand.PlayerId, "Sync failed", null, "Pixel 7", new Version(2, 1), null);

        for (var i = 0; i < 50 && (await bot.SentAsync(since)).Count == 0; i++) await Task.Delay(100);
        // The expected name comes from the same display-name helper, and the report must be the
        // only message sent, carrying that name twice.
        var name = (await scope.ServiceProvider.GetRequiredService<IPlayerService>().GetPlayerAsync(hand.PlayerId))!.GetDisplayName();
        Assert.Contains($"Player: {name} ({name})", (string?)Assert.Single(await bot.SentAsync(since))["text"]);
    }

    /// <summary>Two accounts whose players have games only on their weak hands are merged into one.</summary>
    [Fact]
    public async Task AccountsWithGamesOnlyOnTheWeakHand_AreMerged()
    {
        var database = bot.Services.GetRequiredService<IDbService>();
        var group = await db.NewChatAsync("Merge club");
        async Task<HandModel> HandAsync(string name, HandType handType)
        {
            var user = await bot.NewUserAsync(name);
            return await database.GetOrCreatePlayerHandAsync(user, await bot.UsernameAsync(user), name, group, "en", handType);
        }
        // Nina's main hand is the opponent in both weak-hand games.
        var nina = await HandAsync("Nina", HandType.Main);
        var ids = new List<int>();
        foreach (var name in new[] { "Mila", "Mira" })
        {
            var weak = await HandAsync(name, HandType.Weak);
            await db.PlayConfirmedGameAsync(group, weak, nina, 3, 1, 10);
            // Each player then gets a main hand with no games, so their games remain only on the
            // weak hands.
            await database.GetOrCreatePlayerHandAsync(weak.PlayerId, HandType.Main);
            ids.Add(weak.PlayerId);
        }
        await using var scope = bot.Services.CreateAsyncScope();
        var players = scope.ServiceProvider.GetRequiredService<IPlayerService>();

        // MergePlayersAsync gets the first player's id and the second player's loaded record, and
        // the result must carry one of the two ids.
        var merged = await players.MergePlayersAsync(ids[0], (await players.GetPlayerAsync(ids[1], true))!, CancellationToken.None);

        Assert.Contains(merged.Id, ids);
    }

    /// <summary>A database with no hands yet: every hand lookup fails as DbService's does.</summary>
    public class NoHandsDatabase : DispatchProxy
    {
        /// <summary>
        /// Every interface call, whichever method it is, throws HandNotFoundException(1).
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => throw new HandNotFoundException(1);
    }
}
