/*
 * Runs the database layer against the shared fixture: players and hands are made per chat, games
 * are registered, confirmed and rated, and the chat top is read back. Each test uses its own new
 * chat and user ids from NewId, so rows from other tests in the same database do not enter its
 * results. The last test checks that rows added with only foreign-key ids keep those ids and
 * create no new players.
 */
using Microsoft.EntityFrameworkCore;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Models;
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Tests.Database;

[Collection("Database")]
public class GameAndTopTests(DatabaseFixture db)
{
    [Fact]
    public async Task GameRegisteredConfirmedAndRated_IsCountedInTheChatTop()
    {
        var chatId = await db.NewChatAsync("Club");
        long aliceId = DatabaseFixture.NewId(), bobId = DatabaseFixture.NewId();
        // Calling it a second time with the same ids must return the existing hand rather than
        // create a new one, as the assert below checks.
        var alice = await db.Db.GetOrCreatePlayerHandAsync(aliceId, "alice" + aliceId, "Alice", chatId, "en", HandType.Main);
        var bob = await db.Db.GetOrCreatePlayerHandAsync(bobId, "bob" + bobId, "Bob", chatId, "en", HandType.Main);
        // A known user writing in the group again: the player and the existing hand come back.
        Assert.Equal(alice.Id, (await db.Db.GetOrCreatePlayerHandAsync(aliceId, "alice" + aliceId, "Alice", chatId, "en", HandType.Main)).Id);

        // Alice wins 3 to 1; Bob, the opponent, is the one who confirms.
        var game = await db.Games.RegisterNewUnconfirmedGameAsync(alice, bob, 3, 1, true, false, new TelegramIds(chatId, 10));
        var confirmed = await db.Games.ConfirmGameAsync(game.Id, bob.PlayerId);
        Assert.Equal(chatId, confirmed.Chat!.TelegramChatId);
        // With delta 16, the top must show 1016 and 984, which the asserts expect from starting
        // ratings of 1000.
        await db.Games.UpdateGameRatingAsync(game.Id, alice.Rating, bob.Rating, 16, -16);

        // Alice's user is the target, so PlayerPositions holds her place; she leads the top, hence
        // [1].
        var target = await db.Db.GetOrCreateUserByTelegramIdAsync(aliceId, "alice" + aliceId, "Alice", aliceId, "en");
        var top = await db.Db.GetTopAsync(chatId, new PageInfo(), target, includeNewbies: true);

        Assert.Equal(["Alice", "Bob"], top.Top.OrderBy(t => t.Key).Select(t => t.Value.Player.Name));
        Assert.Equal([1016, 984], top.Top.OrderBy(t => t.Key).Select(t => t.Value.Rating));
        Assert.Equal([1], top.PlayerPositions);
        Assert.Equal(2, top.PageInfo.TotalItems);
    }

    [Fact]
    public async Task ActiveTopWithTheDefaultPage()
    {
        var chatId = await db.NewChatAsync("Active club");
        long eveId = DatabaseFixture.NewId(), finnId = DatabaseFixture.NewId();
        var eve = await db.Db.GetOrCreatePlayerHandAsync(eveId, "eve" + eveId, "Eve", chatId, "en", HandType.Main);
        var finn = await db.Db.GetOrCreatePlayerHandAsync(finnId, "finn" + finnId, "Finn", chatId, "en", HandType.Main);
        await db.PlayConfirmedGameAsync(chatId, eve, finn, 3, 1, 8);
        var chat = await db.Chats.GetChatInfoAsync(chatId);

        // GetTopActiveHandsAsync is called on the concrete DbService with the chat's database Id,
        // not its Telegram id.
        var top = await ((DbService)db.Db).GetTopActiveHandsAsync(chat!.Id, includeNewbies: true);
        Assert.Equal(["Eve", "Finn"], top.Top.OrderBy(t => t.Key).Select(t => t.Value.Hand.Player.Name));
    }

    [Fact]
    public async Task HandAndMessageAddedWithOnlyThePlayerId_KeepThatPlayer()
    {
        long ginaId = DatabaseFixture.NewId(), hugoId = DatabaseFixture.NewId();
        // The user's own id is passed in the chat argument, so these hands belong to private
        // chats.
        var gina = await db.Db.GetOrCreatePlayerHandAsync(ginaId, "gina" + ginaId, "Gina", ginaId, "en", HandType.Main);
        var hugo = await db.Db.GetOrCreatePlayerHandAsync(hugoId, "hugo" + hugoId, "Hugo", hugoId, "en", HandType.Main);
        using var context = ((DbService)db.Db).GetContext();
        var players = await context.Players.CountAsync();
        // Only the PlayerId foreign keys are set, with no Player objects attached.
        var hand = new HandModel { PlayerId = gina.PlayerId, HandType = HandType.Weak };
        var message = new PrivateMessagesModel { SenderId = gina.PlayerId, RecipientId = hugo.PlayerId, Content = "Rematch?" };
        context.AddRange(hand, message);
        await context.SaveChangesAsync();
        // The player count stays the same and both ids come back unchanged, so saving did not
        // insert or swap any players.
        Assert.Equal((players, gina.PlayerId, gina.PlayerId), (await context.Players.CountAsync(), hand.PlayerId, message.SenderId));
    }
}
