/*
 * Checks two location features: the top list filtered to players near a point, and a player's chat
 * list sorted by distance. Carol and Dave play one game in each of two chats, one near Moscow and
 * one near Novosibirsk.
 */
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Tests.Database;

[Collection("Database")]
public class LocationTests(DatabaseFixture db)
{
    [Fact]
    public async Task TopNearAPlace_AndChatsByDistance()
    {
        var far = DatabaseFixture.Point(82.92, 55.03);    // Novosibirsk
        var near = DatabaseFixture.Point(37.62, 55.75);   // Moscow
        var farChat = await db.NewChatAsync("Far club", far);
        // The near chat sits about 1.5 km from the point `near`, so it falls inside the 50 km
        // radius used below.
        var nearChat = await db.NewChatAsync("Near club", DatabaseFixture.Point(37.60, 55.76));
        long carolId = DatabaseFixture.NewId(), daveId = DatabaseFixture.NewId();
        var carol = await db.Db.GetOrCreatePlayerHandAsync(carolId, "carol" + carolId, "Carol", carolId, "en", HandType.Main);
        var dave = await db.Db.GetOrCreatePlayerHandAsync(daveId, "dave" + daveId, "Dave", daveId, "en", HandType.Main);
        await db.PlayConfirmedGameAsync(farChat, carol, dave, 3, 2, 10);
        await db.PlayConfirmedGameAsync(nearChat, carol, dave, 3, 0, 12);
        // Dave's own location is far, Carol has only the place of her last game (the near club).
        await db.Players.UpdatePlayerLocationAsync(dave.PlayerId, far);

        // Both players' last game was in the near club, but Dave's own stored location is far. The
        // test expects his own location to decide his place, so only Carol is returned.
        var top = await db.Db.GetTopAsync(null, new PageInfo(), null!, includeNewbies: true, location: near, distance: 50_000);
        var hand = Assert.Single(top.Top.Values);
        Assert.Equal("Carol", hand.Player.Name);
        // Carol has no location of her own, so the player shown carries the near club's point as
        // her last game location.
        Assert.Equal(37.60, hand.Player.LastGameLocation!.X, 6);
        Assert.Equal(55.76, hand.Player.LastGameLocation!.Y, 6);

        var player = await db.Players.GetPlayerAsync(carol.PlayerId);
        var (chats, _) = await db.Db.GetTopChatsAsync(player!, new PageInfo());
        // Chats without a distance are dropped, so only chats that have a location are compared.
        var located = chats.Where(c => c.Distance != null).ToList();
        Assert.Equal(["Near club", "Far club"], located.Select(c => c.ChatName));
        Assert.InRange(located[0].Distance!.Value, 0, 2_000);            // metres
        // The Moscow to Novosibirsk great-circle distance is about 2,800 km, which is why this
        // range is used.
        Assert.InRange(located[1].Distance!.Value, 2_700_000, 2_900_000);
    }
}
