using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using Microsoft.Extensions.Logging.Abstractions;
using ALDENO.Configuration;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Types;

namespace ALDENO.Tests.Rttf;

/// <summary>
/// The RTTF stand-in (stubs/Rttf), built and started once per test run on a free 127.0.0.1 port with
/// the small data file below; AbstractRttfProvider.BaseUri points at it. One site for the whole run,
/// because the base address and the provider's session are static.
/// </summary>
public sealed class RttfSite
{
    private static readonly Lazy<RttfSite> Instance = new(() => new RttfSite(), LazyThreadSafetyMode.ExecutionAndPublication);
    public static RttfSite Shared => Instance.Value;

    /// <summary>
    /// The finished tournament 7001 was played yesterday (so it can still be imported); the running 7002 and 7003 today.
    /// The job tests link 2004 (profile), 2002 (7001) and 2005 (7003, which they finish), apart from the players the parser tests read.
    /// </summary>
    public static readonly DateTime FinishedDate = DateTime.Today.AddDays(-1).AddHours(10);
    public static readonly DateTime RunningDate = DateTime.Today.AddHours(9);
    public const long MariaTelegramId = 123456789;

    private static string Data => $$"""
        // RTTF stand-in data for the tests (tests/ALDENO.Tests/Rttf).
        {
          "account": { "login": "bot", "password": "secret" },
          "players": [
            { "id": 2001, "name": "Мария Иванова", "main": { "rating": 600, "tournaments": 8, "games": 1500, "wins": 900 }, "weak": { "rating": 300 } },
            { "id": 2002, "name": "Глеб Орлов", "main": { "rating": 520 } },
            { "id": 2003, "name": "Ян Ли", "main": { "rating": 800 } },
            { "id": 2004, "name": "Олег Смирнов", "main": { "rating": 700, "tournaments": 12, "games": 300, "wins": 200, "lastTournament": "2025-03-12" } },
            { "id": 2005, "name": "Анна Белова", "main": { "rating": 450 } },
            { "id": 2006, "name": "Пётр Ким", "main": { "rating": 500 } }
          ],
          "tournaments": [
            { "id": 7001, "name": "Кубок A", "date": "{{FinishedDate:s}}", "finished": true },
            { "id": 7002, "name": "Турнир B", "date": "{{RunningDate:s}}", "finished": false },
            { "id": 7003, "name": "Турнир C", "date": "{{RunningDate:s}}", "finished": false }
          ],
          "games": [
            { "tournament": 7001, "player1": 2001, "player2": 2002, "score": "3:1" },
            { "tournament": 7001, "player1": 2002, "player2": 2003, "score": "2:3", "rating1": 515, "comment": "полуфинал" },
            { "tournament": 7001, "player1": 2001, "weak1": true, "player2": 2003, "score": "1:3" },
            { "tournament": 7001, "player1": 2003, "player2": 2002, "score": "+:-" },
            { "tournament": 7002, "player1": 2001, "weak1": true, "player2": 2002, "score": "3:0" },
            { "tournament": 7003, "player1": 2005, "player2": 2006, "score": "3:2" }
          ],
          "messages": [
            { "user": 2001, "text": "{{MariaTelegramId}}!" },
            { "user": 2003, "text": "Привет" }
          ]
        }
        """;

    private readonly Process _process;
    private readonly StringBuilder _output = new();
    private readonly string _dataFile;

    public Uri Url { get; }

    private RttfSite()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "Rttf", "Rttf.csproj")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/Rttf not found above " + AppContext.BaseDirectory);
        var project = Path.Combine(root, "stubs", "Rttf");

        var build = Run("build", Path.Combine(project, "Rttf.csproj"), "-nologo", "-v", "q");
        build.WaitForExit();
        if (build.ExitCode != 0)
            throw new InvalidOperationException("stubs/Rttf does not build:\n" + _output);

        var dataFile = _dataFile = Path.Combine(Path.GetTempPath(), $"aldeno-rttf-{Environment.ProcessId}.json");
        File.WriteAllText(dataFile, Data);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = new Uri($"http://127.0.0.1:{port}");

        _process = Run(Path.Combine(project, "bin", "Debug", "net10.0", "Rttf.dll"), "--urls", Url.ToString(), "--data", dataFile);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _process.Kill(); } catch (InvalidOperationException) { } };

        using var http = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            if (_process.HasExited) throw new InvalidOperationException("The RTTF stand-in stopped:\n" + _output);
            try
            {
                if (http.GetAsync(Url).Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException) when (DateTime.UtcNow < deadline) { }
            Thread.Sleep(200);
        }

        AbstractRttfProvider.BaseUri = Url;
    }

    /// <summary>A tester's edit of the data file: a player writes a private message to the bot's account.</summary>
    public void AddMessage(int rttfUserId, string text) =>
        Edit(data => data.Replace("\"messages\": [", $"\"messages\": [ {{ \"user\": {rttfUserId}, \"text\": \"{text}\" }},"));

    /// <summary>A tester's edit of the data file: a running tournament ends.</summary>
    public void FinishTournament(int id) =>
        Edit(data => Regex.Replace(data, $@"(""id"": {id},[^}}]*""finished"": )false", "${1}true"));

    /// <summary>Replaces the data file at once (the site rereads it when it changes).</summary>
    private void Edit(Func<string, string> edit)
    {
        var data = File.ReadAllText(_dataFile);
        var edited = edit(data);
        if (edited == data) throw new InvalidOperationException("The edit changed nothing in the data file.");
        File.WriteAllText(_dataFile + ".new", edited);
        File.Move(_dataFile + ".new", _dataFile, true);
    }

    private Process Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // A build started from inside `dotnet test` must not inherit the outer MSBuild's settings.
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            start.Environment.Remove(name);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public static RttfProvider Provider() =>
        new(NullLogger<RttfProvider>.Instance, new RttfConfiguration { Login = "bot", Password = "secret" }, new Clients(), new HtmlParser());

    public RttfProfiles Profiles(IRttfRepository? repository = null, IDbService? database = null) =>
        new(NullLogger<RttfProfiles>.Instance, database!, repository!, new RttfRatingConverter(), Provider());

    public RttfTournaments Tournaments() =>
        new(NullLogger<RttfTournaments>.Instance, new RttfRatingConverter(), Provider());

    private sealed class Clients : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }
}

/// <summary>
/// IRttfRepository for the confirmation check: a message equal to the player's Telegram id confirms
/// the player whose RTTF id wrote it, as RttfRepository does in the database.
/// </summary>
public sealed class FakeRttfRepository(params PlayerModel[] players) : IRttfRepository
{
    public Task<PlayerModel?> ConfirmRttfProfileAsync(int rttfUserId, string confirmation, CancellationToken cancellationToken = default)
    {
        var player = players.FirstOrDefault(p => p.RttfUserId == rttfUserId && p.TelegramUserId.ToString() == confirmation);
        if (player != null) player.IsRttfProfileConfirmed = true;
        return Task.FromResult(player);
    }

    public Task<PlayerModel> UpdateRttfProfileAsync(int playerId, int? rttfUserId = null, string? rttfUserName = null, bool? useRttfName = null) => throw new NotSupportedException();
    public Task<HandModel?> UpdateHandAsync(HandModel hand, int? externalTournamentsCount = null) => throw new NotSupportedException();
    public Task<HandModel?> GetOrCreateRttfPlayerHandAsync(int rttfUserId, HandType handType, string name, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/// <summary>
/// IDbService for the confirmation check: new unqualified hands (id 10 + hand type), and the rating
/// imports recorded. Any other member throws.
/// </summary>
public class FakeDb : DispatchProxy
{
    public List<object?[]> RatingImports { get; } = [];

    public static (IDbService Db, FakeDb Fake) Create()
    {
        var db = DispatchProxy.Create<IDbService, FakeDb>();
        return (db, (FakeDb)(object)db);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case nameof(IDbService.GetOrCreatePlayerHandAsync) when args![0] is int playerId:
                var handType = (HandType)args[1]!;
                return Task.FromResult(new HandModel { Id = 10 + (int)handType, PlayerId = playerId, HandType = handType });
            case nameof(IDbService.ImportRatingAsync):
                lock (RatingImports) RatingImports.Add(args!);
                return Task.FromResult(true);
            default:
                throw new NotSupportedException(method.Name);
        }
    }
}
