/*
 * Checks how groups become linked chats and how links change. It covers /addchat, the bot being
 * added to or removed from a group, reports to the super admin, and removal of join messages. It
 * also covers group-to-supergroup migration and the merging of duplicate players. Most tests build
 * chats and members on the fake Telegram server through its /control endpoints, then post updates
 * and read the database through `IChatService` or a fresh database context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Helpers;
using ALDENO.Tests.Database;
using ALDENO.Tests.Support;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 10: /addchat and the bot joining a group link it; a leaving bot is reported; migration; join messages.</summary>
[Collection("Database")]
public class ChatLinkTests(BotFixture bot, DatabaseFixture db)
{
    /// <summary>
    /// The service is resolved on each access from the bot fixture's container.
    /// </summary>
    private IChatService Chats => bot.Services.GetRequiredService<IChatService>();

    [Fact]
    public async Task AddChatLinksTheGroupWithItsCreatorAndTheSenderAsAdmins()
    {
        var ruth = await bot.NewUserAsync("Ruth");
        var sam = await bot.NewUserAsync("Sam");
        // The first user passed becomes the group's creator, and Sam is an ordinary member.
        var group = await bot.NewGroupAsync("Ruth club", ruth, sam);

        await bot.SendAsync(group, sam, "/addchat");

        var chat = await Chats.GetChatInfoAsync(group);
        Assert.Equal("Ruth club", chat!.Name);
        // Both the creator and the member who sent /addchat become bot admins. The ids are sorted
        // so the check does not depend on the stored order.
        Assert.Equal([ruth, sam], chat.Admins.Select(a => a.TelegramUserId!.Value).Order());
        Assert.Contains(await bot.MessagesAsync(group), m => (bool)m["by_bot"]! && ((string)m["text"]!).Contains("linked"));
    }

    [Fact]
    public async Task AddChatInAGroupWhoseTitleHasMarkupCharacters_ShowsTheTitle()
    {
        var tom = await bot.NewUserAsync("Tom");
        var group = await bot.NewGroupAsync("Tom & Jerry <3", tom);

        await bot.SendAsync(group, tom, "/addchat");

        // The stored text of the bot's reply must contain the title exactly as written, with the
        // ampersand and angle bracket intact.
        Assert.Contains(await bot.MessagesAsync(group), m => (bool)m["by_bot"]! && ((string)m["text"]!).Contains("Tom & Jerry <3"));
    }

    [Fact]
    public async Task BotAddedToANewGroupLinksItAndIsReported_RemovedIsReported()
    {
        var tina = await bot.NewUserAsync("Tina");
        // Negative ids, as Telegram uses for groups, taken from the fixture's unique id source so
        // tests do not collide.
        var created = -DatabaseFixture.NewId();
        var joined = -DatabaseFixture.NewId();
        await bot.PostAsync("/control/chats", new { id = created, type = "group", title = "Tina new group", description = "Ping & pong <3" });
        // The bot starts outside this supergroup and enters it only through the `new_chat_members`
        // update below.
        await bot.PostAsync("/control/chats", new { id = joined, type = "supergroup", title = "Tina old group", bot_status = "left" });
        foreach (var chat in new[] { created, joined })
            await bot.PostAsync($"/control/chats/{chat}/members", new { user_id = tina, status = "creator" });
        var since = await bot.LastSeqAsync();

        // One chat is linked because it was created with the bot in it, the other because the bot
        // was added to it.
        await bot.PostUpdateAsync("message", new { chat_id = created, from_id = tina, group_chat_created = true });
        await bot.PostUpdateAsync("message", new { chat_id = joined, from_id = tina, new_chat_members = new object[] { "bot" } });

        var t = Helper.GetTranslation(CultureInfo.InvariantCulture);
        foreach (var chat in new[] { created, joined })
            Assert.Equal([tina], (await Chats.GetChatInfoAsync(chat))!.Admins.Select(a => a.TelegramUserId!.Value));
        // Only the texts sent to the super admin's private chat after the setup mark are kept.
        var reports = (await bot.SentAsync(since)).Where(s => (long)s["chat_id"]! == BotFixture.SuperAdmin).Select(s => (string)s["text"]!).ToList();
        // The template part before the placeholder is a fixed prefix that both added-chat reports
        // must start with.
        Assert.Equal(2, reports.Count(r => r.StartsWith(t.Chat_added_report.Split("{0}")[0])));
        // The new group's description, with its markup characters, appears unchanged in one of the
        // reports.
        Assert.Contains(reports, r => r.Contains("Ping & pong <3"));
        Assert.DoesNotContain(reports, r => r.StartsWith(t.Chat_removed_report.Split("{0}")[0]));

        since = await bot.LastSeqAsync();
        await bot.PostUpdateAsync("message", new { chat_id = joined, from_id = tina, left_chat_member = "bot" });
        // Removing the bot produces exactly one outgoing message, and it is the removed-chat
        // report.
        Assert.StartsWith(t.Chat_removed_report.Split("{0}")[0], (string)(await bot.SentAsync(since)).Single()["text"]!);
    }

    [Fact]
    public async Task JoinMessagesAreRemovedOnlyWhereTheChatAsksForIt()
    {
        var uma = await bot.NewUserAsync("Uma");
        var vic = await bot.NewUserAsync("Vic");
        var walt = await bot.NewUserAsync("Walt");
        var group = await bot.NewGroupAsync("Uma club", uma);
        await bot.SendAsync(group, uma, "/addchat");

        // The first join happens while removal is still off, and the second after it is switched
        // on. Only the second message should be deleted.
        var kept = await bot.PostUpdateAsync("message", new { chat_id = group, from_id = vic, new_chat_members = new[] { vic } });
        await Chats.UpdateChatSettingsAsync(group, removeJoinMessages: true);
        var removed = await bot.PostUpdateAsync("message", new { chat_id = group, from_id = walt, new_chat_members = new[] { walt } });

        var messages = await bot.MessagesAsync(group);
        // The fake server keeps deleted messages and marks them with a `deleted` flag, so both can
        // still be looked up.
        Assert.False((bool)messages.Single(m => (int)m["message_id"]! == (int)kept["message_id"]!)["deleted"]!);
        Assert.True((bool)messages.Single(m => (int)m["message_id"]! == (int)removed["message_id"]!)["deleted"]!);
    }

    [Fact]
    public async Task MigrationMovesTheGamesAndTournamentsToTheLinkedSupergroup()
    {
        var xena = await bot.NewUserAsync("Xena");
        var yuri = await bot.NewUserAsync("Yuri");
        var group = -DatabaseFixture.NewId();
        var supergroup = -DatabaseFixture.NewId();
        // The bot is already an administrator of the basic group, so /addchat can run there.
        await bot.PostAsync("/control/chats", new { id = group, type = "group", title = "Xena club", bot_status = "administrator" });
        await bot.PostAsync($"/control/chats/{group}/members", new { user_id = xena, status = "creator" });
        await bot.SendAsync(group, xena, "/addchat");
        // The target supergroup is linked directly through the service before migration, so the
        // move goes into an existing linked chat.
        await Chats.AddChatAsync(supergroup, "Xena club", null);             // the supergroup is linked too
        var zoe = await bot.NewUserAsync("Zoe");                               // a member of the supergroup only
        // Zoe's hand is created with the supergroup as its chat, so she starts as a member of the
        // target only.
        await db.Db.GetOrCreatePlayerHandAsync(zoe, await bot.UsernameAsync(zoe), "Zoe", supergroup, "en", HandType.Main);
        var xenaHand = await db.Db.GetOrCreatePlayerHandAsync(xena, await bot.UsernameAsync(xena), "Xena", group, "en", HandType.Main);
        var yuriHand = await db.Db.GetOrCreatePlayerHandAsync(yuri, await bot.UsernameAsync(yuri), "Yuri", group, "en", HandType.Main);
        await db.PlayConfirmedGameAsync(group, xenaHand, yuriHand, 3, 2, 8);
        var xenaPlayer = await db.Db.GetOrCreateUserByTelegramIdAsync(xena, await bot.UsernameAsync(xena), "Xena", group, "en");
        // The tournament link is built from the group id so that it is unique to this test run.
        var tournament = await db.Db.RegisterNewTournamentAsync($"https://rttf.ru/tournaments/{-group}", "Cup", DateTime.Now, xenaPlayer, true, new TelegramIds(group, 1));

        // The migration update is posted from the old group and names the supergroup as its
        // destination.
        await bot.PostUpdateAsync("message", new { chat_id = group, from_id = xena, migrate_to_chat_id = supergroup });

        // After migration the old group is no longer linked, and its admin, games, tournament and
        // members belong to the supergroup.
        Assert.Null(await Chats.GetChatInfoAsync(group));
        var target = (await Chats.GetChatInfoAsync(supergroup))!;
        Assert.Equal([xena], target.Admins.Select(a => a.TelegramUserId!.Value));
        using var context = new TTRatingDB(bot.Services.GetRequiredService<ILoggerFactory>(),
            bot.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")!, false);
        Assert.Equal(target.Id, (await context.Tournaments.SingleAsync(x => x.Id == tournament!.Id)).ChatId);
        Assert.Equal([target.Id], await context.Games.Where(g => g.PlayerHand1.PlayerId == xenaPlayer.Id).Select(g => g.ChatId).ToListAsync());
        // The target's membership is the union of both chats' players: Xena and Yuri from the
        // group and Zoe from the supergroup. Each appears once.
        Assert.Equal([xena, yuri, zoe], await context.Set<PlayersChatsModel>().Where(pc => pc.ChatsId == target.Id)
            .Select(pc => pc.Player!.TelegramUserId!.Value).OrderBy(id => id).ToListAsync());
    }

    [Fact]
    public async Task MergedDuplicatesLeaveTheReplacementOneAdminAndOneMemberRowPerChat()
    {
        var adminChat = await db.NewChatAsync("Merge admins");
        var memberChat = await db.NewChatAsync("Merge members");
        async Task<int> NewPlayerAsync(string name, long chat)
        {
            var id = DatabaseFixture.NewId();
            return (await db.Db.GetOrCreatePlayerHandAsync(id, name.ToLowerInvariant() + id, name, chat, "en", HandType.Main)).PlayerId;
        }
        // The kept player belongs to an unrelated chat id, so any membership in the member chat
        // can only come from the merge.
        var kept = await NewPlayerAsync("Kim", DatabaseFixture.NewId());
        // Both duplicates share the same name and are members of `memberChat`, which gives two
        // rows that would collapse onto the kept player.
        List<int> duplicates = [await NewPlayerAsync("Kim", memberChat), await NewPlayerAsync("Kim", memberChat)];
        // The kept player and the first duplicate are both admins of `adminChat`, so a naive merge
        // would give the kept player two admin rows there.
        foreach (var admin in new[] { kept, duplicates[0] })
            await Chats.AddChatAdministratorAsync(adminChat, admin);

        // The cast gives access to `GetContext` and `ReplacePlayersAsync`, which are used directly
        // here.
        var service = (DbService)db.Db;
        using (var context = service.GetContext())
        {
            // Hands are loaded with the players, so the replacement works on tracked entities that
            // already include their hands.
            var players = await context.Players.Include(p => p.Hands).Where(p => p.Id == kept || duplicates.Contains(p.Id)).ToListAsync();
            // Every loaded player other than the kept one is passed as a duplicate to be replaced
            // by the kept player.
            await service.ReplacePlayersAsync(context, players.Where(p => p.Id != kept).ToList(), players.Single(p => p.Id == kept));
        }

        // Exactly one admin row remains, and it belongs to the kept player.
        Assert.Equal([kept], (await Chats.GetChatInfoAsync(adminChat))!.Admins.Select(a => a.Id));
        using var check = service.GetContext();
        var memberChatId = (await Chats.GetChatInfoAsync(memberChat))!.Id;
        // The member chat holds a single membership row for the kept player instead of two.
        Assert.Equal([kept], await check.Set<PlayersChatsModel>().Where(pc => pc.ChatsId == memberChatId).Select(pc => pc.PlayersId).ToListAsync());
    }
}
