/*
 * Drives the bot end to end, through its message and button API, against the local RTTF site. It
 * covers linking and confirming a player's RTTF profile, importing tournaments with /import and
 * with TournamentsTimer, and the proxy check. The helpers do several jobs: they create a member
 * whose profile is linked and confirmed directly in the repositories, read a hand's rating, fetch
 * the games attached to the bot's latest chat post, run one timer in its own DI scope, and press
 * inline buttons by callback-data prefix. Tests edit the shared site data between steps, so the
 * order of those steps within a test matters.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ALDENO.Actions;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.Helpers;
using ALDENO.Tests.Support;
using ALDENO.Timers;
using ALDENO.Timers.Abstractions;
using ALDENO.Timers.Core;
using ALDENO.Types;

namespace ALDENO.Tests.Rttf;

/// <summary>
/// Job 8's RTTF part (profile link, confirmation, name), job 14 (/import, the tournaments timer) and
/// the RTTF proxy check, through UpdateHandler and the timers against the RTTF stand-in.
/// </summary>
[Collection("Database")]
public class RttfJobsTests(BotFixture bot)
{
    /// <summary>
    /// One site for the whole run, so data edits persist across tests; each job test works with its
    /// own RTTF players and tournaments (2004, 2002 with 7001, 2005 with 7003).
    /// </summary>
    private readonly RttfSite _site = RttfSite.Shared;
    /// <summary>
    /// Expected bot texts come from the invariant-culture translation and are compared verbatim
    /// with what the bot sent.
    /// </summary>
    private static readonly Translations.Translation Texts = Helper.GetTranslation(CultureInfo.InvariantCulture);

    [Fact]
    public async Task PastedProfileLink_IsConfirmedByTheTelegramIdMessage_ThenItsRatingAndNameAreShown()
    {
        var oleg = await bot.NewUserAsync("Oleg");
        await bot.SendAsync(oleg, oleg, "/settings");
        await PressAsync(oleg, ProfileSettingsAction.LINK_RTTF);
        // The link is sent as a reply to the bot's latest message, its prompt, which is how the
        // dialog receives the answer.
        await bot.SendAsync(oleg, oleg, "https://rttf.ru/players/2004", (int)(await bot.LastFromBotAsync(oleg))["message_id"]!);

        // No message with the Telegram id on the site yet: only an alert.
        var check = await PressAsync(oleg, ProfileSettingsAction.CHECK_PROFILE);
        // The check only answers the button with an alert, because the site holds no message from
        // player 2004 with Oleg's Telegram id.
        Assert.Equal(Texts.Settings_profile_RTTF_not_confirmed_alert, (string?)check["answer"]!["text"]);

        // Player 2004 now has a private message whose text is Oleg's Telegram id, so the next
        // check confirms the profile.
        _site.AddMessage(2004, oleg.ToString());
        await PressAsync(oleg, ProfileSettingsAction.CHECK_PROFILE);
        await bot.SendAsync(oleg, oleg, "/myinfo");
        // 700 on RTTF (12 tournaments) is 1950 here; the confirmed profile shows the RTTF name.
        var myinfo = (string)(await bot.LastFromBotAsync(oleg))["text"]!;
        Assert.Contains("1950 TTR", myinfo);
        // /myinfo starts with a U+200E left-to-right mark, then the shown name.
        Assert.StartsWith("\u200EСмирнов Олег", myinfo);

        // After this button, /myinfo starts with the Telegram name instead of the RTTF one.
        await PressAsync(oleg, ProfileSettingsAction.USE_RTTF_NAME);
        await bot.SendAsync(oleg, oleg, "/myinfo");
        Assert.StartsWith("\u200EOleg", (string)(await bot.LastFromBotAsync(oleg))["text"]!);
    }

    [Fact]
    public async Task FinishedTournament_IsImportedOnceIntoTheChat_AndAWrongLinkInTheDialogGetsTheErrorAnswer()
    {
        // Gleb is linked to RTTF player 2002, who played in the finished tournament 7001.
        var (gleb, group, hand) = await LinkedMemberAsync("Gleb", 2002);
        var before = await RatingAsync(hand);

        await bot.SendAsync(group, gleb, "/import https://rttf.ru/tournaments/7001");
        // Of the four games Gleb played two with scores (2003-2002 is W/L); they are posted in the chat.
        var games = await GamesPostedAsync(group);
        Assert.Equal(2, games.Count);
        // The import changed the rating of Gleb's main hand.
        Assert.NotEqual(before, await RatingAsync(hand));

        // The tourID query form names the same tournament 7001, so this import is refused as
        // already existing.
        await bot.SendAsync(group, gleb, "/import https://rttf.ru/games/?tourID=7001");
        Assert.Equal(Texts.Import_Tournament_exists, (string?)(await bot.LastFromBotAsync(group))["text"]);
        // The link asked for by the dialog: no such tournament.
        await bot.SendAsync(group, gleb, "/import");
        // Without a link, /import asks for one, and the answer is sent as a reply to that prompt;
        // 7999 is not in the site data.
        await bot.SendAsync(group, gleb, "https://rttf.ru/tournaments/7999", (int)(await bot.LastFromBotAsync(group))["message_id"]!);
        Assert.Equal(Texts.Import_Tournament_exception_argument, (string?)(await bot.LastFromBotAsync(group))["text"]);
    }

    [Fact]
    public async Task DialogAnswers_QuoteTheUsersTextAsWritten_AndALocationIsNoProfileLink()
    {
        var vera = await bot.NewUserAsync("Vera");
        var group = await bot.NewGroupAsync("Vera's club", vera, await bot.NewUserAsync("Mate"));
        await bot.SendAsync(group, vera, "/addchat");

        await bot.SendAsync(group, vera, "/import");
        // The ampersand and angle bracket check that the prompt quotes the user's text unchanged.
        await bot.SendAsync(group, vera, "Tom & Jerry <3", (int)(await bot.LastFromBotAsync(group))["message_id"]!);
        var prompt = await bot.LastFromBotAsync(group);
        // The expected text is formatted with the user's name and the raw text, and left-to-right
        // marks are stripped from the bot's text before comparing.
        Assert.StartsWith(string.Format(Texts.Import_Not_link, "Vera", "Tom & Jerry <3"), ((string)prompt["text"]!).Replace("\u200e", ""));
        // force_reply makes the client answer as a reply, which the dialog needs.
        Assert.True((bool)prompt["reply_markup"]!["force_reply"]!);

        // A profile link with words around it whose player the site does not know.
        await bot.SendAsync(vera, vera, "/settings");
        await PressAsync(vera, ProfileSettingsAction.LINK_RTTF);
        // The words around the link and the unknown player 9999 give the IncorrectId error, which
        // quotes the whole message.
        await bot.SendAsync(vera, vera, "Tom & Jerry <3 https://rttf.ru/players/9999", (int)(await bot.LastFromBotAsync(vera))["message_id"]!);
        Assert.Contains((await bot.MessagesAsync(vera)).Where(m => (bool)m["by_bot"]!),
            m => (string?)m["text"] == string.Format(Texts.Settings_profile_RTTF_Error_IncorrectId, "Tom & Jerry <3 https://rttf.ru/players/9999"));

        // Sequence mark so that only messages sent after the location update are checked.
        var since = await bot.LastSeqAsync();
        // A raw update carrying only a location, replying to the prompt, is answered with the
        // IncorrectUri error.
        await bot.PostUpdateAsync("message", new { chat_id = vera, from_id = vera, reply_to_message_id = (int)(await bot.LastFromBotAsync(vera))["message_id"]!, location = new { latitude = 55.75, longitude = 37.6 } });
        Assert.Contains(await bot.SentAsync(since), s => (string?)s["text"] == Texts.Settings_profile_RTTF_Error_IncorrectUri);
    }

    [Fact]
    public async Task RunningTournament_IsImportedByTheTimerOnceFinished()
    {
        // Anna is linked to player 2005, who plays in the running tournament 7003.
        var (anna, group, hand) = await LinkedMemberAsync("Anna", 2005);
        var before = await RatingAsync(hand);

        await bot.SendAsync(group, anna, "/import https://rttf.ru/tournaments/7003");
        Assert.Equal(Texts.Import_Tournament_NotFinished, (string?)(await bot.LastFromBotAsync(group))["text"]);
        await RunTimerAsync<TournamentsTimer>();
        // A timer run while 7003 is still running posts nothing new, so the last message is still
        // the NotFinished answer.
        Assert.Equal(Texts.Import_Tournament_NotFinished, (string?)(await bot.LastFromBotAsync(group))["text"]);

        // FinishTournament flips 7003's finished flag in the data file, so the next timer run
        // imports it.
        _site.FinishTournament(7003);
        await RunTimerAsync<TournamentsTimer>();
        // 7003 has a single game, 2005 against 2006.
        Assert.Single(await GamesPostedAsync(group));
        Assert.NotEqual(before, await RatingAsync(hand));
    }

    [Fact]
    public async Task ProxyCheck_WithTheSiteReachable_TurnsTheProxyOff()
    {
        // UseProxy is static; it is set on first, and the check turns it off because the site
        // answers directly.
        RttfConfiguration.UseProxy = true;
        await RunTimerAsync<RttfProxyCheckTimer>();
        Assert.False(RttfConfiguration.UseProxy);
    }

    /// <summary>A member of a group linked to the rating, with the RTTF profile linked and confirmed (the path tested first).</summary>
    private async Task<(long User, long Group, int Hand)> LinkedMemberAsync(string name, int rttfId)
    {
        // Sets up the state the first test reaches through the dialog, but writes it directly with
        // the repositories.
        var user = await bot.NewUserAsync(name);
        var group = await bot.NewGroupAsync(name + "'s club", user, await bot.NewUserAsync("Mate"));
        await bot.SendAsync(group, user, "/addchat");
        var database = bot.Services.GetRequiredService<IDbService>();
        var rttf = bot.Services.GetRequiredService<IRttfRepository>();
        var player = await database.GetOrCreateUserByTelegramUsernameAsync(await bot.UsernameAsync(user));
        await rttf.UpdateRttfProfileAsync(player.Id, rttfId, name);
        // Confirmation matches the RTTF id with the Telegram id as a string and returns the
        // player; null would mean no match.
        Assert.NotNull(await rttf.ConfirmRttfProfileAsync(rttfId, user.ToString()));
        // Returns the id of the player's main hand, whose rating the tests compare.
        return (user, group, (await database.GetOrCreatePlayerHandAsync(player.Id, HandType.Main)).Id);
    }

    private async Task<int> RatingAsync(int hand) => (await bot.Services.GetRequiredService<IDbService>().GetHandAsync(hand)).Rating;

    /// <summary>The games registered on the bot's latest post in the chat.</summary>
    private async Task<List<DataProviders.Models.GameModel>> GamesPostedAsync(long group) =>
        await bot.Services.GetRequiredService<IGameRepository>().GetAllGamesAsync(new TelegramIds(group, (int)(await bot.LastFromBotAsync(group))["message_id"]!));

    private async Task RunTimerAsync<T>() where T : TimersBase
    {
        await using var scope = bot.Services.CreateAsyncScope();
        // Single throws unless exactly one registered timer has type T; the scope is disposed
        // after the run.
        await bot.Services.GetServices<ITimers>().OfType<T>().Single().InvokeInternalAsync(scope.ServiceProvider, CancellationToken.None);
    }

    /// <summary>Presses the button whose data starts with the prefix on the bot's latest message that has one.</summary>
    private async Task<JsonNode> PressAsync(long user, string prefix)
    {
        // The latest bot message that is not deleted and has an inline keyboard with a callback
        // value starting with the prefix and an underscore.
        var message = (await bot.MessagesAsync(user)).Last(m => (bool)m["by_bot"]! && !(bool)m["deleted"]! && m["reply_markup"]?["inline_keyboard"] != null
            && m["reply_markup"]!.ToJsonString().Contains($"\"{prefix}_"));
        // Flattens the keyboard rows and takes the first button whose data has that prefix.
        var data = message["reply_markup"]!["inline_keyboard"]!.AsArray().SelectMany(row => row!.AsArray())
            .Select(button => (string)button!["callback_data"]!).First(d => d.StartsWith(prefix + "_"));
        return await bot.PressAsync(user, user, (int)message["message_id"]!, data);
    }
}
