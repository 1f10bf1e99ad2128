/*
 * Checks that a name search matches a word in any of a player's name columns. It ranks players
 * with more matching columns first and counts only the matches in the page info.
 */
using ALDENO.Pagination;
using ALDENO.Types;

namespace ALDENO.Tests.Database;

[Collection("Database")]
public class SearchTests(DatabaseFixture db)
{
    [Fact]
    public async Task SearchByName_FindsWordsInAnyNameColumn_MostRelevantFirst()
    {
        // Each call creates a fresh player with a unique Telegram id, so the search sees only
        // names this test made plus whatever other tests left behind.
        async Task<int> NewPlayerAsync(string name)
        {
            var id = DatabaseFixture.NewId();
            return (await db.Db.GetOrCreatePlayerHandAsync(id, "user" + id, name, id, "en", HandType.Main)).PlayerId;
        }

        var once = await NewPlayerAsync("Kuznetsov Ivan");
        var thrice = await NewPlayerAsync("Kuznetsov Petr");
        // The word "Kuznetsov" now appears in three columns for this player, against one column
        // for `once`.
        await db.Rttf.UpdateRttfProfileAsync(thrice, rttfUserName: "Kuznetsov", useRttfName: true); // also sets CustomName
        await NewPlayerAsync("Smirnov Oleg");

        var (players, pageInfo) = await db.Db.SearchByName("Kuznetsov", new PageInfo());

        // The expected order puts the three-column match before the single match, and the
        // non-matching "Smirnov Oleg" is absent.
        Assert.Equal([thrice, once], players.Select(p => p.Player.Id));
        Assert.Equal(2, pageInfo.TotalItems);
    }
}
