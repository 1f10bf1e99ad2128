/*
 * Sets up the database services the tests share, built through AddDatabase from an in-memory
 * configuration that holds only the connection string. The constructor drops any existing database
 * and then creates the schema, so each run starts from no rows. The properties resolve the
 * repositories from that provider. The helpers then build data the way the bot's commands would:
 * unique Telegram ids, WGS 84 points, registered group chats, and games that are confirmed and
 * rated.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetTopologySuite;
using NetTopologySuite.Geometries;
using ALDENO.Configuration;
using ALDENO.DataProviders;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.DI;
using ALDENO.Types;

namespace ALDENO.Tests.Database;

/// <summary>
/// One empty database per test run (ALDENO_TEST_DB, a MariaDB), schema made by EnsureCreated, and the
/// repositories built by AddDatabase as the program builds them.
/// </summary>
public sealed class DatabaseFixture : IDisposable
{
    private readonly ServiceProvider _services;
    /// <summary>
    /// Static, so every fixture in the process shares one counter: NewId gives 1001, 1002 and so
    /// on, and Interlocked keeps concurrent calls distinct.
    /// </summary>
    private static int _nextId = 1000;

    public DatabaseFixture()
    {
        // Without the environment variable, a local MariaDB on port 3306 is expected.
        var connectionString = Environment.GetEnvironmentVariable("ALDENO_TEST_DB")
                               ?? "Server=127.0.0.1;Port=3306;Database=aldeno_test;User=aldeno;Password=aldeno";
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultConnection"] = connectionString })
            .Build();
        _services = new ServiceCollection()
            .AddLogging(b => b.SetMinimumLevel(LogLevel.Warning))
            .AddSingleton<IConfiguration>(configuration)
            .AddSingleton(new AldenoConfiguration())
            .AddDatabase(configuration)
            .BuildServiceProvider();

        // The database is dropped before the schema is made, so rows from earlier runs cannot
        // change counts such as TotalItems.
        using (var context = new TTRatingDB(_services.GetRequiredService<ILoggerFactory>(), connectionString, false))
        {
            context.Database.EnsureDeleted();
        }
        _services.EnsureDatabaseCreated();
    }

    public IDbService Db => _services.GetRequiredService<IDbService>();
    public IGameRepository Games => _services.GetRequiredService<IGameRepository>();
    public IChatService Chats => _services.GetRequiredService<IChatService>();
    public IPlayerRepository Players => _services.GetRequiredService<IPlayerRepository>();
    public IRttfRepository Rttf => _services.GetRequiredService<IRttfRepository>();

    /// <summary>A Telegram id no other test uses.</summary>
    public static long NewId() => Interlocked.Increment(ref _nextId);

    /// <summary>
    /// SRID 4326 is WGS 84, and Coordinate takes x first, so the longitude comes before the
    /// latitude.
    /// </summary>
    public static Point Point(double longitude, double latitude)
        => NtsGeometryServices.Instance.CreateGeometryFactory(4326).CreatePoint(new Coordinate(longitude, latitude));

    /// <summary>A group chat at the given place (or none), registered as /addchat does.</summary>
    public async Task<long> NewChatAsync(string name, Point? location = null)
    {
        // Negated, as Telegram group chat ids are negative; for example, NewId 1005 gives chat
        // -1005.
        var telegramChatId = -NewId();
        await Chats.AddChatAsync(telegramChatId, name, null);
        if (location != null)
        {
            // The chat is read back because UpdateChatLocationAsync takes the database Id, not the
            // Telegram chat id.
            var chat = await Chats.GetChatInfoAsync(telegramChatId);
            await Chats.UpdateChatLocationAsync(chat!.Id, location);
        }
        return telegramChatId;
    }

    /// <summary>A game in the chat, confirmed by both and rated, as /new and MatchConfirmed do.</summary>
    public async Task PlayConfirmedGameAsync(long telegramChatId, HandModel hand1, HandModel hand2, decimal score1, decimal score2, int delta)
    {
        // A fresh id, cast to int, goes into TelegramIds alongside the chat, so no two games share
        // it.
        var game = await Games.RegisterNewUnconfirmedGameAsync(hand1, hand2, score1, score2, true, false,
            new TelegramIds(telegramChatId, (int)NewId()));
        // The second hand's player confirms, and the rating update then gives delta to the first
        // hand and -delta to the second.
        await Games.ConfirmGameAsync(game.Id, hand2.PlayerId);
        await Games.UpdateGameRatingAsync(game.Id, hand1.Rating, hand2.Rating, delta, -delta);
    }

    public void Dispose() => _services.Dispose();
}

/// <summary>
/// Test classes marked with the Database collection share one DatabaseFixture and one BotFixture,
/// and xUnit does not run them in parallel with each other.
/// </summary>
[CollectionDefinition("Database")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>, ICollectionFixture<ALDENO.Tests.Support.BotFixture>;
