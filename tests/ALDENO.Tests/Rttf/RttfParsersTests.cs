/*
 * Calls the RTTF parsers directly, built by RttfSite's factories, against the local site's fixed
 * data. Profile tests check both hands' rating info and the error code for an unknown id. The
 * confirmation test pairs an in-memory repository with the FakeDb proxy, which records
 * ImportRatingAsync arguments. The session test plants an unknown cookie to force a new login, and
 * the tournament test checks status, name, ratings and every game.
 */
using System.Reflection;
using Xunit;
using ALDENO.ExternalRatings;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.Tests.Rttf;

/// <summary>
/// The RTTF parsers against the stand-in: what jobs 8 (profile link) and 14 (/import) read, beyond what
/// RttfJobsTests sees through the bot. In the Database collection, as those tests edit the site's data.
/// </summary>
[Collection("Database")]
public class RttfParsersTests
{
    private readonly RttfSite _site = RttfSite.Shared;

    [Fact]
    public async Task Profile_PastedRttfLink_IsLoadedFromTheSiteWithBothHands()
    {
        // The string overload takes a pasted link; the int overload further down takes the id.
        var (profile, code) = await _site.Profiles().TryLoadProfileAsync("https://rttf.ru/players/2001", default);

        Assert.Equal(LoadProfileError.None, code);
        Assert.Equal(2001, profile!.Id);
        Assert.Equal("Мария Иванова", profile.Name);
        // Main's latest date is the finished 7001; the weak hand's is RunningDate, from its game
        // in 7002.
        Assert.Equal(new ExternalRatingInfo { Rating = 600, Tournaments = 8, Games = 1500, Wins = 900, LatestTournamentDate = RttfSite.FinishedDate },
            profile.RatingInfo[HandType.Main]);
        Assert.Equal(new ExternalRatingInfo { Rating = 300, Tournaments = 2, Games = 2, Wins = 1, LatestTournamentDate = RttfSite.RunningDate },
            profile.RatingInfo[HandType.Weak]);
    }

    [Fact]
    public async Task Profile_UnknownId_IsIncorrectId()
    {
        var (profile, code) = await _site.Profiles().TryLoadProfileAsync(9999, default);

        Assert.Null(profile);
        Assert.Equal(LoadProfileError.IncorrectId, code);
    }

    [Fact]
    public async Task Confirmation_TelegramIdSentByThePlayer_ConfirmsAndImportsTheQualifiedRating()
    {
        // The site data holds a message from RTTF user 2001 containing MariaTelegramId.
        var player = new PlayerModel { Id = 1, TelegramUserId = RttfSite.MariaTelegramId, RttfUserId = 2001 };
        var (db, fake) = FakeDb.Create();

        var result = await _site.Profiles(new FakeRttfRepository(player), db).CheckConfirmationAsync(player, default);

        Assert.True(result!.IsRttfProfileConfirmed);
        // Only the main hand has more than five tournaments: 600 on RTTF is 1850 here.
        var import = Assert.Single(fake.RatingImports);
        // 10 is FakeDb's hand id, 10 + (int)HandType.Main; 1850 is 600 converted; then come 1500
        // games, the source name and the original 600.
        Assert.Equal(new object?[] { 10, 1850, 1500, "RTTF", 600 }, import.Take(5));
    }

    /// <summary>The site has forgotten the session (e.g. it restarted): the bot logs in again and reads its private messages.</summary>
    [Fact]
    public async Task Session_ForgottenByTheSite_IsReplacedByTheNewLogin()
    {
        // Puts a session cookie the site does not know into the provider's private static
        // _cookies.
        typeof(RttfProvider).GetField("_cookies", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, new[] { "sid=0123456789abcdef; path=/; httponly" });

        using var page = await RttfSite.Provider().GetAuthenticatedPageAsync(AbstractRttfProvider.MessagesUri, default);

        // The messages page is only read after the provider has logged in again.
        Assert.NotEmpty(page.QuerySelectorAll("#messages > div"));
    }

    [Fact]
    public async Task Tournament_Finished_HasItsPlayersAndGamesWithScoresAndRatings()
    {
        var tournament = await _site.Tournaments().LoadAsync(new Uri("https://rttf.ru/tournaments/7001"), default);

        Assert.Equal(TournamentStatus.Completed, tournament.Status);
        Assert.Equal(new Uri(_site.Url, "/tournaments/7001"), tournament.Uri);
        // The name is the tournament date in dd.MM.yyyy, then the site's tournament name.
        Assert.Equal($"{RttfSite.FinishedDate:dd.MM.yyyy}: Кубок A", tournament.Name);
        Assert.Equal(RttfSite.FinishedDate, tournament.Date);
        // Ratings converted to this bot's scale: 600 -> 1850, 520 -> 1740, 800 -> 2062.
        Assert.Equal(new Dictionary<int, int> { [2001] = 1850, [2002] = 1740, [2003] = 2062 }, tournament.PlayerRatings);
        // Game two uses its per-game rating 515, which gives 1730. Game three is Maria's weak hand
        // at 300/1300. The +:- result leaves both scores empty.
        Assert.Equal(
        [
            "2001 Main Мария Иванова 600/1850 3:1 2002 Main Глеб Орлов 520/1740 ''",
            "2002 Main Глеб Орлов 515/1730 2:3 2003 Main Ян Ли 800/2062 'полуфинал'",
            "2001 Weak Мария Иванова 300/1300 1:3 2003 Main Ян Ли 800/2062 ''",
            "2003 Main Ян Ли 800/2062 : 2002 Main Глеб Орлов 520/1740 ''",
        ], tournament.Games.Select(g =>
            $"{g.Player1RttfId} {g.Player1HandType} {g.Player1Name} {g.Player1OriginalRating}/{g.Player1Rating} {g.Score1}:{g.Score2} " +
            $"{g.Player2RttfId} {g.Player2HandType} {g.Player2Name} {g.Player2OriginalRating}/{g.Player2Rating} '{g.Comment}'"));
        Assert.All(tournament.Games, g => Assert.Equal(RttfSite.FinishedDate, g.Date));
    }
}
