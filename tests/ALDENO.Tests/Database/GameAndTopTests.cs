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
        var alice = await db.Db.GetOrCreatePlayerHandAsync(aliceId, "alice" + aliceId, "Alice", chatId, "en", HandType.Main);
        var bob = await db.Db.GetOrCreatePlayerHandAsync(bobId, "bob" + bobId, "Bob", chatId, "en", HandType.Main);
        // A known user writing in the group again: the player and the existing hand come back.
        Assert.Equal(alice.Id, (await db.Db.GetOrCreatePlayerHandAsync(aliceId, "alice" + aliceId, "Alice", chatId, "en", HandType.Main)).Id);

        var game = await db.Games.RegisterNewUnconfirmedGameAsync(alice, bob, 3, 1, true, false, new TelegramIds(chatId, 10));
        var confirmed = await db.Games.ConfirmGameAsync(game.Id, bob.PlayerId);
        Assert.Equal(chatId, confirmed.Chat!.TelegramChatId);
        await db.Games.UpdateGameRatingAsync(game.Id, alice.Rating, bob.Rating, 16, -16);

        var target = await db.Db.GetOrCreateUserByTelegramIdAsync(aliceId, "alice" + aliceId, "Alice", aliceId, "en");
        var top = await db.Db.GetTopAsync(chatId, new PageInfo(), target, includeNewbies: true);

        Assert.Equal(["Alice", "Bob"], top.Top.OrderBy(t => t.Key).Select(t => t.Value.Player.Name));
        Assert.Equal([1016, 984], top.Top.OrderBy(t => t.Key).Select(t => t.Value.Rating));
        Assert.Equal([1], top.PlayerPositions);
        Assert.Equal(2, top.PageInfo.TotalItems);
    }
}
