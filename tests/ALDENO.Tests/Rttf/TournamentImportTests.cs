using Xunit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Telegram.Bot;
using Telegram.Bot.Args;
using Telegram.Bot.Exceptions;
using Telegram.Bot.Requests;
using Telegram.Bot.Requests.Abstractions;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using ALDENO.Actions;
using ALDENO.Commands.Models;
using ALDENO.Configuration;
using ALDENO.Core;
using ALDENO.Dialogs;
using ALDENO.Helpers;
using ALDENO.RatingSystems;
using ALDENO.Services;
using ALDENO.Tests.Database;
using ALDENO.Types;

namespace ALDENO.Tests.Rttf;

/// <summary>Job 14: /import of a finished RTTF tournament, from the stand-in into the database.</summary>
[Collection("Database")]
public class TournamentImportTests(DatabaseFixture db)
{
    private readonly RttfSite _site = RttfSite.Shared;

    [Fact]
    public async Task FinishedTournament_IsImportedOnce_WithTheGamesOfTheChatsPlayers()
    {
        var chatId = await db.NewChatAsync("Club");
        long mariaId = DatabaseFixture.NewId();
        var maria = await db.Db.GetOrCreatePlayerHandAsync(mariaId, "maria" + mariaId, "Maria", chatId, "en", HandType.Main);
        // Maria linked her RTTF profile 2001 and confirmed it (jobs 8's LinkRTTF and CheckRTTFProfile).
        await db.Rttf.UpdateRttfProfileAsync(maria.PlayerId, rttfUserId: 2001);
        Assert.NotNull(await db.Rttf.ConfirmRttfProfileAsync(2001, mariaId.ToString()));
        var owner = await db.Db.GetOrCreateUserByTelegramIdAsync(mariaId, "maria" + mariaId, "Maria", mariaId, "en");

        var bot = new FakeBot();
        await ImportAsync(bot, chatId, owner, "https://rttf.ru/tournaments/7001");

        // Of the four games only Maria's two count: 2002-2003 is between outsiders, 2003-2002 is W/L.
        var tournamentId = await TournamentIdAsync(owner, chatId);
        Assert.Equal(2, (await db.Db.GetTournamentGamesAsync(tournamentId)).Count);
        Assert.Contains(bot.Texts, t => t.Contains("Кубок A"));

        // The same tournament by its games link: already imported, nothing registered again.
        await ImportAsync(bot, chatId, owner, "https://rttf.ru/games/?tourID=7001");
        Assert.Equal(2, (await db.Db.GetTournamentGamesAsync(tournamentId)).Count);
        Assert.Equal(Helper.GetTranslation(System.Globalization.CultureInfo.InvariantCulture).Import_Tournament_exists, bot.Texts[^1]);
    }

    private async Task ImportAsync(FakeBot bot, long chatId, DataProviders.Models.PlayerModel owner, string link)
    {
        var settings = new BotSettings(new AldenoConfiguration(), BotType.tt_rating_dev_bot);
        var message = new Message { Id = (int)DatabaseFixture.NewId(), Chat = new Chat { Id = chatId, Type = ChatType.Supergroup }, Text = "/import " + link, Date = DateTime.UtcNow };
        var model = new ImportCommandData { Command = message.Text };
        Assert.True(model.TrySetUri(link));

        await using var action = new ImportAction(NullLogger<ImportAction>.Instance, db.Rttf, bot, db.Games, db.Chats, new Dialog(db.Db),
            new NoTitles(), new GameMessageGenerator(NullLogger<GameMessageGenerator>.Instance, db.Db, settings),
            _site.Tournaments(), _site.Profiles(db.Rttf, db.Db), new RatingCalculator(new EloSystem(settings.WinsDivider), db.Games),
            db.Db, settings);
        await action.ImportTournamentAsync(message, owner, model, default);
    }

    /// <summary>The registered tournament, found as a second registration of its link is refused.</summary>
    private async Task<int> TournamentIdAsync(DataProviders.Models.PlayerModel owner, long chatId)
    {
        var e = await Assert.ThrowsAsync<Exceptions.TournamentAllreadyRegisteredException>(() =>
            db.Db.RegisterNewTournamentAsync(new Uri(_site.Url, "/tournaments/7001").AbsoluteUri, "", DateTime.Now, owner, true, new TelegramIds(chatId, null)));
        Assert.True(e.Tournament.IsFinished);
        return e.Tournament.Id;
    }

    /// <summary>Custom titles need chat admin calls that are not what this test is about.</summary>
    private sealed class NoTitles() : CustomTitle(NullLogger<CustomTitle>.Instance, null!, null!, null!, null!)
    {
        public override Task UpdateCustomTitleAsync(long? chatId, int playerId, CancellationToken cancellationToken) => Task.CompletedTask;
        public override Task UpdateCustomTitleAsync(long chatId, DataProviders.Models.PlayerModel player, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>A Telegram client that keeps the texts the bot sends and answers every other request with success.</summary>
public sealed class FakeBot : ITelegramBotClient
{
    private int _nextMessageId = 1;
    public List<string> Texts { get; } = [];

    public bool LocalBotServer => false;
    public long BotId => 1;
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);
    public IExceptionParser ExceptionsParser { get; set; } = new DefaultExceptionParser();
    public event AsyncEventHandler<ApiRequestEventArgs>? OnMakingApiRequest { add { } remove { } }
    public event AsyncEventHandler<ApiResponseEventArgs>? OnApiResponseReceived { add { } remove { } }

    public Task<TResponse> SendRequest<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        object response = request switch
        {
            SendMessageRequest send => Sent(send),
            _ when typeof(TResponse) == typeof(bool) => true,
            _ => throw new NotSupportedException(request.MethodName),
        };
        return Task.FromResult((TResponse)response);
    }

    private Message Sent(SendMessageRequest send)
    {
        lock (Texts)
        {
            Texts.Add(send.Text);
            return new Message
            {
                Id = _nextMessageId++, Text = send.Text, Date = DateTime.UtcNow,
                Chat = new Chat { Id = send.ChatId.Identifier ?? 0, Type = send.ChatId.Identifier > 0 ? ChatType.Private : ChatType.Supergroup },
            };
        }
    }

    public Task<bool> TestApi(CancellationToken cancellationToken = default) => Task.FromResult(true);
    public Task DownloadFile(string filePath, Stream destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task DownloadFile(TGFile file, Stream destination, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}
