/*
 * Runs each of the program's timers once against the shared database and the bot fixture, then
 * checks its effect. The effects covered are reminders for unconfirmed games, a failing push that
 * surfaces as an exception, abandoned dialogs, warnings and removal for idle players, and a chat's
 * default topic. Each run calls InvokeInternalAsync with a fresh scope, or with a provider wrapper
 * that swaps in a recording or failing push service. One test builds its own provider with two
 * fake timers instead, to check that TimersDispatcher restarts a timer ended by a critical error.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ALDENO.Core;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.Exceptions;
using ALDENO.Notifications;
using ALDENO.PushNotifications;
using ALDENO.Tests.Support;
using ALDENO.Timers;
using ALDENO.Timers.Abstractions;
using ALDENO.Timers.Core;
using ALDENO.Types;

namespace ALDENO.Tests.Jobs;

/// <summary>Job 17: the timers, run once each through their own InvokeInternalAsync on the program's registrations.</summary>
[Collection("Database")]
public class TimersTests(BotFixture bot)
{
    /// <summary>
    /// A new context on the program's connection string lets tests back-date rows directly and read
    /// them back without cached entities.
    /// </summary>
    private TTRatingDB Context() => new(bot.Services.GetRequiredService<ILoggerFactory>(),
        bot.Services.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection")!, false);

    private async Task RunAsync<T>() where T : ITimers
    {
        await using var scope = bot.Services.CreateAsyncScope();
        // Single fails unless exactly one registered timer is a T. The cast reaches
        // InvokeInternalAsync, which resolves its services from the given provider.
        var timer = (TimersBase)bot.Services.GetServices<ITimers>().Single(t => t is T);
        await timer.InvokeInternalAsync(scope.ServiceProvider, CancellationToken.None);
    }

    /// <summary>What the bot sent to the chat, waiting a little for it.</summary>
    private async Task<List<JsonNode>> SentToAsync(long chatId, long since)
    {
        // Polls up to 50 times with 100 ms pauses, about 5 seconds, and stops at the first message
        // to the chat. The pause sits in the increment part, so it runs only after a check that
        // found nothing.
        for (var i = 0; i < 50; i++, await Task.Delay(100))
            if ((await bot.SentAsync(since)).Any(s => (long)s["chat_id"]! == chatId)) break;
        // Read again after the loop, so on time-out the result is simply empty.
        return (await bot.SentAsync(since)).Where(s => (long)s["chat_id"]! == chatId).ToList();
    }

    private async Task<HandModel> NewHandAsync(string name)
    {
        var id = await bot.NewUserAsync(name);
        return await bot.Services.GetRequiredService<IDbService>().GetOrCreatePlayerHandAsync(id, await bot.UsernameAsync(id), name, id, "en", HandType.Main);
    }

    /// <summary>The player who has not confirmed is reminded in private, or, when the bot cannot write to them, their opponent.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PendingGamePastTheReminderInterval_GetsOneReminder(bool playerReachable)
    {
        // Hand ids far from player ids, so that mixing them up shows.
        await using (var context = Context())
            await context.Database.ExecuteSqlRawAsync("ALTER TABLE Hands AUTO_INCREMENT = 1000000");
        var ann = await bot.NewUserAsync("Ann");
        var bob = await bot.NewUserAsync("Bob");
        // /start in private lets the bot write to both users; the unreachable case then clears the
        // second user's flag directly.
        await bot.SendAsync(ann, ann, "/start");
        await bot.SendAsync(bob, bob, "/start");
        var group = await bot.NewGroupAsync("Club", ann, bob);
        await bot.SendAsync(group, ann, "/addchat");
        // The second user is player 2 of the new game, the one who must confirm it.
        await bot.SendAsync(group, ann, $"/new @{await bot.UsernameAsync(bob)} 3:1");

        await using var db = Context();
        // The highest id among games whose second hand belongs to that user is the game just
        // created.
        var game = await db.Games.AsNoTracking().OrderBy(g => g.Id).LastAsync(g => g.PlayerHand2.Player.TelegramUserId == bob);
        // 12 h 30 min ago puts the game past the reminder interval; the expected texts then give
        // 59 hours until automatic discard.
        await db.Games.Where(g => g.Id == game.Id).ExecuteUpdateAsync(s => s.SetProperty(g => g.SubmitDate, DateTime.Now.AddMinutes(-12 * 60 - 30)));
        if (!playerReachable)
            await db.Players.Where(p => p.TelegramUserId == bob).ExecuteUpdateAsync(s => s.SetProperty(p => p.IsPMAllowed, false));
        // to is the chat that must get the reminder, other the one that must get nothing.
        var (to, other) = playerReachable ? (bob, ann) : (ann, bob);
        // The reminder must reply to this last bot message in that chat.
        var gameMessage = (await bot.MessagesAsync(to)).Last(m => (bool)m["by_bot"]!);
        var since = await bot.LastSeqAsync();

        await RunAsync<ReminderTimer>();

        var reminder = (string)Assert.Single(await SentToAsync(to, since))["text"]!;
        Assert.EndsWith(playerReachable ? "Please confirm or discard this game. It will be discarded automatically in 59 hours."
            : "Bob\u200E has not confirmed this game yet. It will be discarded automatically in 59 hours.", reminder);
        // The newest message in that chat, the reminder, replies to the game message.
        Assert.Equal((int)gameMessage["message_id"]!, (int?)(await bot.MessagesAsync(to)).Last()["reply_to_message_id"]);
        Assert.DoesNotContain(await bot.SentAsync(since), s => (long)s["chat_id"]! == other);
        // The run leaves the game's ReminderAttempts at 2.
        Assert.Equal(2, (await db.Games.AsNoTracking().SingleAsync(g => g.Id == game.Id)).ReminderAttempts);

        // The next hour's run finds nothing new to remind.
        since = await bot.LastSeqAsync();
        // A second run straight away must send nothing.
        await RunAsync<ReminderTimer>();
        // The 500 ms pause lets any late send be recorded before the empty check.
        await Task.Delay(500);
        Assert.Empty(await bot.SentAsync(since));
    }

    /// <summary>A reminder whose push fails: the failure reaches the timer, which reports it.</summary>
    [Fact]
    public async Task FailingReminderPush_ReachesTheTimer()
    {
        HandModel[] hands = [await NewHandAsync("Paul"), await NewHandAsync("Pia")];
        // Negative, like the group ids the fixture uses.
        var chat = -Database.DatabaseFixture.NewId();
        await bot.Services.GetRequiredService<IChatService>().AddChatAsync(chat, "Push club", null!);
        // An unconfirmed 3:1 game that the second hand has to confirm.
        var game = await bot.Services.GetRequiredService<IGameRepository>().RegisterNewUnconfirmedGameAsync(hands[0], hands[1], 3, 1, true, false,
            new TelegramIds(chat, (int)Database.DatabaseFixture.NewId()));
        await using var db = Context();
        await db.Games.Where(g => g.Id == game.Id).ExecuteUpdateAsync(s => s.SetProperty(g => g.SubmitDate, DateTime.Now.AddMinutes(-12 * 60 - 30)));
        // Only the second hand's player gets a token, so the push the run attempts goes to that
        // player and fails.
        db.FcmTokens.Add(new FcmTokenModel { Token = "failing-" + hands[1].Id, Created = DateTime.Now, Player = await db.Players.FindAsync(hands[1].PlayerId) });
        await db.SaveChangesAsync();
        await using var scope = bot.Services.CreateAsyncScope();
        var timer = (TimersBase)bot.Services.GetServices<ITimers>().Single(t => t is ReminderTimer);

        // The HttpRequestException must leave InvokeInternalAsync rather than be swallowed inside
        // it.
        await Assert.ThrowsAsync<HttpRequestException>(() => timer.InvokeInternalAsync(new WithFcm(scope.ServiceProvider, new FailingPush(bot.Services)), CancellationToken.None));
    }

    /// <summary>One timer ends with a critical error while another keeps running: the failed one is started again.</summary>
    [Fact]
    public async Task TimerEndedByACriticalError_IsRestartedWhileTheOthersRun()
    {
        // Never ends on its own; it stops only when the dispatcher cancels its token.
        var steady = new FakeTimer((_, token) => Task.Delay(Timeout.Infinite, token));
        // The first run fails at once with the critical exception; later runs wait like the steady
        // timer.
        var failing = new FakeTimer((run, token) => run == 1
            ? Task.FromException(new ScopeRecreationRequiredException("Critical error in timer", new ObjectDisposedException("scope")))
            : Task.Delay(Timeout.Infinite, token));
        // A provider holding only these two timers keeps the program's real timers out of the
        // dispatcher.
        using var services = new ServiceCollection().AddSingleton<ITimers>(steady).AddSingleton<ITimers>(failing).BuildServiceProvider();
        var dispatcher = new TimersDispatcher(NullLogger<TimersDispatcher>.Instance, services);

        await dispatcher.StartAsync(CancellationToken.None);
        // Waits up to 100 × 100 ms, about 10 seconds, for the failing timer's second run.
        for (var i = 0; i < 100 && failing.Runs < 2; i++) await Task.Delay(100);
        await dispatcher.StopAsync(CancellationToken.None);

        // The steady timer ran once and was not restarted; only the failed one was started again.
        Assert.Equal((1, 2), (steady.Runs, failing.Runs));
    }

    [Fact]
    public async Task AbandonedNewDialog_HasItsPromptDeletedAndIsCompleted()
    {
        var ann = await bot.NewUserAsync("Ann");
        var group = await bot.NewGroupAsync("Club", ann);
        await bot.SendAsync(group, ann, "/addchat");
        // /new without arguments leaves a bot prompt and an open dialog bound to that prompt's
        // message id.
        await bot.SendAsync(group, ann, "/new");
        var prompt = (await bot.MessagesAsync(group)).Last(m => (bool)m["by_bot"]!);

        await using var db = Context();
        // The query is kept unexecuted, so each SingleAsync reads the row afresh, before and after
        // the timer.
        var dialog = db.Dialogs.AsNoTracking().Where(d => d.TelegramChatId == group && d.TelegramMessageId == (int)prompt["message_id"]!);
        var playerId = (await dialog.SingleAsync()).PlayerId;
        Assert.NotNull(playerId);
        // Moving the last update 11 minutes back makes DialogsTimer treat the dialog as abandoned.
        await dialog.ExecuteUpdateAsync(s => s.SetProperty(d => d.UpdateDate, DateTime.Now.AddMinutes(-11)));

        await RunAsync<DialogsTimer>();

        Assert.True((bool)(await bot.MessagesAsync(group)).Single(m => (int)m["message_id"]! == (int)prompt["message_id"]!)["deleted"]!);
        var completed = await dialog.SingleAsync();
        Assert.True(completed.IsCompleted);
        // Completing the dialog must not clear its player.
        Assert.Equal(playerId, completed.PlayerId);
    }

    /// <summary>Two pairs of hands whose last game was 160 and 200 days ago; each with a push token.</summary>
    private async Task<HandModel[]> IdleHandsAsync()
    {
        HandModel[] hands = [await NewHandAsync("Wendy"), await NewHandAsync("Walt"), await NewHandAsync("Dora"), await NewHandAsync("Dirk")];
        var games = bot.Services.GetRequiredService<IGameRepository>();
        var chat = -Database.DatabaseFixture.NewId();
        await bot.Services.GetRequiredService<IChatService>().AddChatAsync(chat, "Old club", null!);
        await using var db = Context();
        // Hands 0 and 1 last played 160 days ago; hands 2 and 3 played 200 days ago.
        foreach (var (pair, days) in new[] { (0, 160), (2, 200) })
        {
            var game = await games.RegisterNewUnconfirmedGameAsync(hands[pair], hands[pair + 1], 3, 1, true, false, new TelegramIds(chat, (int)Database.DatabaseFixture.NewId()));
            // Confirmed by the second hand's player, so the game counts as played.
            await games.ConfirmGameAsync(game.Id, hands[pair + 1].PlayerId);
            await db.Games.Where(g => g.Id == game.Id).ExecuteUpdateAsync(s => s.SetProperty(g => g.SubmitDate, DateTime.Now.AddDays(-days)));
        }
        var ids = hands.Select(h => h.Id).ToList();
        // All four get 12 qualification points, so a drop to 0 shows.
        await db.Hands.Where(h => ids.Contains(h.Id)).ExecuteUpdateAsync(s => s.SetProperty(h => h.QualificationPoints, 12));
        foreach (var hand in hands)
            db.FcmTokens.Add(new FcmTokenModel { Token = "token-" + hand.Id, Created = DateTime.Now, Player = await db.Players.FindAsync(hand.PlayerId) });
        await db.SaveChangesAsync();
        return hands;
    }

    [Fact]
    public async Task IdlePlayers_AreWarnedOnceThenLoseTheirQualification()
    {
        var hands = await IdleHandsAsync();
        var since = await bot.LastSeqAsync();

        await RunAsync<InactivePlayersTimer>();
        // The second run must add nothing, so each player gets a single message.
        await RunAsync<InactivePlayersTimer>();

        var sent = await bot.SentAsync(since);
        string[] Texts(HandModel hand) => sent.Where(s => (long)s["chat_id"]! == hand.TelegramUserId).Select(s => (string)s["text"]!).ToArray();
        Assert.StartsWith("You haven't played rated games for a long time. Play a game soon", Assert.Single(Texts(hands[0])));
        // 160 days brings a warning, 200 days the final notice. Messages are checked for the first
        // hand of each pair only; the rest are checked through points.
        Assert.StartsWith("You haven't played rated games for too long, so you have left the rating.", Assert.Single(Texts(hands[2])));
        await using var db = Context();
        var ids = hands.Select(h => h.Id).ToList();
        // Ordered by hand id, that is, creation order: the 160-day pair keeps 12, the 200-day pair
        // drops to 0.
        var points = await db.Hands.AsNoTracking().Where(h => ids.Contains(h.Id)).OrderBy(h => h.Id).Select(h => h.QualificationPoints).ToListAsync();
        Assert.Equal([12, 12, 0, 0], points);
    }

    /// <summary>The push side of the same run: the warning gets the warning texts, the final notice the final ones.</summary>
    [Fact]
    public async Task InactivityPushes_CarryTheTextOfTheirKind()
    {
        var hands = await IdleHandsAsync();
        var pushes = new PushRecorder(bot.Services);
        await using var scope = bot.Services.CreateAsyncScope();
        var timer = (TimersBase)bot.Services.GetServices<ITimers>().Single(t => t is InactivePlayersTimer);

        // PushOnly leaves the push channel as the only notification service, so the run's notices
        // reach the recorder only.
        await timer.InvokeInternalAsync(new PushOnly(scope.ServiceProvider, pushes), CancellationToken.None);

        Assert.Equal(["Time to play!"], pushes.Titles.Where(p => p.Token == "token-" + hands[0].Id).Select(p => p.Title));
        Assert.Equal(["You have left the rating"], pushes.Titles.Where(p => p.Token == "token-" + hands[2].Id).Select(p => p.Title));
    }

    [Fact]
    public async Task ChatDefaultTopic_IsTheTopicOfMostOfItsGames()
    {
        HandModel[] hands = [await NewHandAsync("Tom"), await NewHandAsync("Tim")];
        var chat = -Database.DatabaseFixture.NewId();
        await bot.Services.GetRequiredService<IChatService>().AddChatAsync(chat, "Forum", null!);
        // Two of the three games are in topic 7 and one has no topic.
        foreach (var topic in new int?[] { 7, null, 7 })
            await bot.Services.GetRequiredService<IGameRepository>().RegisterNewUnconfirmedGameAsync(hands[0], hands[1], 3, 1, true, false,
                new TelegramIds(chat, (int)Database.DatabaseFixture.NewId(), topic));

        await RunAsync<DbMaintenanceTimer>();

        await using var db = Context();
        // Topic 7 wins two games to one.
        Assert.Equal(7, (await db.Chats.AsNoTracking().SingleAsync(c => c.TelegramChatId == chat)).DefaultTopicId);
    }

    /// <summary>The program's FCM service with the send to Google replaced by a record.</summary>
    private sealed class PushRecorder(IServiceProvider services) : FcmNotificationService(
        services.GetRequiredService<ILogger<FcmNotificationService>>(), services.GetRequiredService<IPlayerRepository>())
    {
        public List<(string Token, string Title)> Titles { get; } = [];

        public override Task<string> SendNotificationAsync(string targetToken, string title, string text, PushType pushType = PushType.Information, CancellationToken cancellationToken = default)
        {
            // Records the token and title and returns a fixed result instead of sending.
            Titles.Add((targetToken, title));
            return Task.FromResult("sent");
        }
    }

    /// <summary>The program's FCM service with the send to Google failing.</summary>
    private sealed class FailingPush(IServiceProvider services) : FcmNotificationService(
        services.GetRequiredService<ILogger<FcmNotificationService>>(), services.GetRequiredService<IPlayerRepository>())
    {
        public override Task<string> SendNotificationAsync(string targetToken, string title, string text, PushType pushType = PushType.Information, CancellationToken cancellationToken = default)
            => throw new HttpRequestException("The push service cannot be reached.");
    }

    /// <summary>The scope's services, with the given FCM service.</summary>
    private sealed class WithFcm(IServiceProvider inner, IFcmNotificationService fcm) : IServiceProvider
    {
        /// <summary>
        /// Every other service comes from the wrapped scope, so the timer otherwise runs on the
        /// program's registrations.
        /// </summary>
        public object? GetService(Type type) => type == typeof(IFcmNotificationService) ? fcm : inner.GetService(type);
    }

    /// <summary>A timer whose runs (counted from 1) do what the test says.</summary>
    private sealed class FakeTimer(Func<int, CancellationToken, Task> run) : ITimers
    {
        /// <summary>
        /// A field rather than a property, so Interlocked can update it by reference.
        /// </summary>
        public int Runs;
        public int Interval => 1;
        public bool RunOnStart => false;
        /// <summary>
        /// Interlocked.Increment returns the new count, so runs are numbered 1, 2 and so on, with
        /// no lost count if two runs start on different threads.
        /// </summary>
        public Task InvokeAsync(CancellationToken cancellationToken) => run(Interlocked.Increment(ref Runs), cancellationToken);
        public void Dispose() { }
    }

    /// <summary>The scope's services, with the push channel as the only notification service.</summary>
    private sealed class PushOnly(IServiceProvider inner, IFcmNotificationService fcm) : IServiceProvider
    {
        /// <summary>
        /// Any other service, including the push service itself, comes from the wrapped scope.
        /// </summary>
        public object? GetService(Type type) => type == typeof(IEnumerable<INotificationService>)
            ? new INotificationService[] { new PushNotificationService(fcm) }
            : inner.GetService(type);
    }
}
