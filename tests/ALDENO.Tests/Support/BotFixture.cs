/*
 * Starts a local Telegram Bot API process on a free loopback port and waits until its control
 * endpoint answers. It then builds the bot's host against that process and the test database, and
 * registers the super admin's user and private chat. Each helper posts a user, chat or update to
 * the control endpoints, then calls HandleUpdatesAsync. That method pulls pending updates with
 * getUpdates and passes them to UpdateHandler one by one, advancing a shared offset. Results are
 * read back from the control endpoints as JSON.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Telegram.Bot;
using ALDENO.Core;
using ALDENO.DI;
using ALDENO.Tests.Database;
using ALDENO.Tests.Rttf;

namespace ALDENO.Tests.Support;

/// <summary>
/// The program as Program.cs joins it (AddActions, AddTelegramBotEngine, AddHostServices), on the
/// test database, the RTTF stand-in and a Telegram Bot API stand-in started for the run. Updates go
/// in through the stand-in's control surface and come out of getUpdates into UpdateHandler, as the
/// polling loop hands them on; what the bot sent is read back from the stand-in.
/// </summary>
public sealed class BotFixture : IDisposable
{
    /// <summary>
    /// Configured as AldenoConfiguration:SuperAdmin; the constructor also registers a user and a
    /// private chat with this id.
    /// </summary>
    public const long SuperAdmin = 1;

    private readonly Process _botApi;
    /// <summary>
    /// Collects the child's stdout and stderr lines, which arrive on other threads, hence the
    /// locks; it is shown only if the process exits during startup.
    /// </summary>
    private readonly StringBuilder _output = new();
    private readonly IHost _host;
    /// <summary>
    /// Next update id to ask getUpdates for; each handled update moves it past that update's id so
    /// the update is not delivered again.
    /// </summary>
    private int _offset;

    public HttpClient Control { get; }
    public IServiceProvider Services => _host.Services;
    public ITelegramBotClient Bot => Services.GetRequiredService<ITelegramBotClient>();
    public string BotName => Services.GetRequiredService<BotSettings>().Name;

    public BotFixture()
    {
        // Walks up from the output directory to the folder holding ALDENO.sln; once the filesystem
        // root is passed, GetDirectoryName returns null and the throw fires.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ALDENO.sln")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("ALDENO.sln not found above " + AppContext.BaseDirectory);

        // Binding port 0 lets the OS pick a free port; the listener is stopped right away so the
        // child process can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs the prebuilt Debug output of the TelegramBotApi project, so that project must be
        // built before the tests start.
        foreach (var arg in new[] { Path.Combine(root, "stubs", "TelegramBotApi", "bin", "Debug", "net10.0", "TelegramBotApi.dll"), "--urls", url })
            start.ArgumentList.Add(arg);
        _botApi = Process.Start(start)!;
        _botApi.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _botApi.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        // Asynchronous reads keep the redirected pipes drained, so the child does not block on a
        // full buffer.
        _botApi.BeginOutputReadLine();
        _botApi.BeginErrorReadLine();
        // Kills the child when the test process exits even if Dispose never runs; the catch covers
        // a process that is already gone.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { _botApi.Kill(); } catch (InvalidOperationException) { } };

        Control = new HttpClient { BaseAddress = new Uri(url) };
        // Polls every 200 ms. Connection errors are swallowed only until the 30-second deadline,
        // after which the AggregateException propagates. A process that has exited fails at once
        // with its captured output.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            if (_botApi.HasExited) throw new InvalidOperationException("The Bot API stand-in stopped:\n" + _output);
            try { if (Control.GetAsync("/control/updates").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) when (DateTime.UtcNow < deadline) { }
        }

        WriteFirebaseServiceAccount();
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
        // Added after the builder's default sources, so these values win over appsettings;
        // ALDENO_TEST_DB lets a run use another database.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = Environment.GetEnvironmentVariable("ALDENO_TEST_DB")
                                                      ?? "Server=127.0.0.1;Port=3306;Database=aldeno_test;User=aldeno;Password=aldeno",
            ["TelegramBotApiUrl"] = url,
            ["AldenoConfiguration:SuperAdmin"] = SuperAdmin.ToString(),
            ["RTTF:BaseUrl"] = RttfSite.Shared.Url.ToString(),
            ["RTTF:Password"] = "secret",
        });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Logging.AddFakeLogging();
        builder.Services.AddActions(builder.Configuration);
        builder.Services.AddTelegramBotEngine(builder.Configuration);
        builder.Services.AddHostServices();
        // The host is built but never started, so hosted services such as the polling loop do not
        // run; updates are handled only when a test calls HandleUpdatesAsync.
        _host = builder.Build();
        _host.Services.EnsureDatabaseCreated();

        // Blocking waits because a constructor cannot await.
        PostAsync("/control/users", new { id = SuperAdmin, first_name = "Admin", username = "admin" }).Wait();
        PostAsync("/control/chats", new { id = SuperAdmin, type = "private" }).Wait();
    }

    /// <summary>The bot's FCM client needs a service account file; pushes to it fail offline.</summary>
    private static void WriteFirebaseServiceAccount()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "FIREBASE_PROJECT_ID-firebase-adminsdk-KEY_ID.json");
        // An existing file is reused, so the key is generated once per output directory.
        if (File.Exists(file)) return;
        // A fresh RSA key gives the file a well-formed PEM private key.
        using var rsa = RSA.Create(2048);
        File.WriteAllText(file, JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "local", ["private_key_id"] = "local",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "bot@local.iam.gserviceaccount.com",
            ["client_id"] = "1", ["token_uri"] = "http://127.0.0.1:9/token",
        }));
    }

    public async Task<JsonNode> PostAsync(string path, object body)
    {
        var response = await Control.PostAsJsonAsync(path, body);
        var text = await response.Content.ReadAsStringAsync();
        // The response body goes into the exception so a failing test shows why the endpoint
        // refused.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"{path}: {text}");
        return JsonNode.Parse(text)!;
    }

    public async Task<JsonNode> GetAsync(string path) => JsonNode.Parse(await Control.GetStringAsync(path))!;

    /// <summary>A new user who has started the bot in a private chat.</summary>
    public async Task<long> NewUserAsync(string name)
    {
        var id = DatabaseFixture.NewId();
        // The id is appended to the lowercased name to keep usernames distinct, e.g. name Bob with
        // id 42 gives bob42.
        await PostAsync("/control/users", new { id, first_name = name, username = name.ToLowerInvariant() + id, language_code = "en" });
        await PostAsync("/control/chats", new { id, type = "private" });
        return id;
    }

    public async Task<string> UsernameAsync(long userId) => (string)(await GetAsync($"/control/chats/{userId}"))["chat"]!["username"]!;

    /// <summary>A supergroup with the bot as administrator, the first user its creator and the rest members.</summary>
    public async Task<long> NewGroupAsync(string title, params long[] users)
    {
        // Negated so the group id is negative, as Telegram group ids are, while coming from the
        // same id source as users.
        var id = -DatabaseFixture.NewId();
        await PostAsync("/control/chats", new { id, type = "supergroup", title, bot_status = "administrator" });
        // users[0] becomes creator and all later ones members; with no users, only the bot is
        // added.
        for (var i = 0; i < users.Length; i++)
            await PostAsync($"/control/chats/{id}/members", new { user_id = users[i], status = i == 0 ? "creator" : "member" });
        return id;
    }

    /// <summary>A user writes; the update goes through UpdateHandler. Returns the message.</summary>
    public async Task<JsonNode> SendAsync(long chatId, long fromId, string text, int? replyTo = null)
    {
        // The returned node is the user's message as the control endpoint recorded it, not the
        // bot's reply.
        var message = await PostAsync("/control/updates/message", new { chat_id = chatId, from_id = fromId, text, reply_to_message_id = replyTo });
        await HandleUpdatesAsync();
        return message;
    }

    /// <summary>A user presses a button of a bot message; the update goes through UpdateHandler.</summary>
    public async Task<JsonNode> PressAsync(long chatId, long fromId, int messageId, string data)
    {
        var callback = await PostAsync("/control/updates/callback", new { chat_id = chatId, from_id = fromId, message_id = messageId, data });
        await HandleUpdatesAsync();
        // Reads back how the bot answered the callback query, looked up by the id the control
        // endpoint assigned.
        return await GetAsync($"/control/callbacks/{callback["id"]}");
    }

    public async Task<JsonNode> PostUpdateAsync(string kind, object body)
    {
        var result = await PostAsync($"/control/updates/{kind}", body);
        await HandleUpdatesAsync();
        return result;
    }

    public async Task HandleUpdatesAsync()
    {
        var handler = Services.GetRequiredService<UpdateHandler>();
        // Timeout 0 makes getUpdates return at once with whatever is queued instead of long
        // polling; updates are awaited strictly in order.
        foreach (var update in await Bot.GetUpdates(_offset, timeout: 0))
        {
            // The offset moves before handling, so an update whose handler throws is not fetched
            // again on the next call.
            _offset = update.Id + 1;
            await handler.HandleUpdateAsync(Bot, update, CancellationToken.None);
        }
    }

    /// <summary>Everything the bot sent, edited or deleted, in order.</summary>
    public async Task<List<JsonNode>> SentAsync(long since = 0) => (await GetAsync($"/control/sent?since={since}")).AsArray().Select(n => n!).ToList();

    /// <summary>
    /// Highest seq so far, or 0 when nothing was sent; it is meant as the since argument of
    /// SentAsync.
    /// </summary>
    public async Task<long> LastSeqAsync() => (await SentAsync()).Select(n => (long)n["seq"]!).DefaultIfEmpty(0).Max();

    /// <summary>The chat's messages as they stand now (edited texts, deleted flags, keyboards).</summary>
    public async Task<List<JsonNode>> MessagesAsync(long chatId) => (await GetAsync($"/control/chats/{chatId}/messages")).AsArray().Select(n => n!).ToList();

    /// <summary>The bot's latest message in the chat that is not deleted.</summary>
    public async Task<JsonNode> LastFromBotAsync(long chatId) => (await MessagesAsync(chatId)).Last(m => (bool)m["by_bot"]! && !(bool)m["deleted"]!);

    /// <summary>
    /// Single throws when the id is absent or appears more than once in the chat.
    /// </summary>
    public async Task<JsonNode> MessageAsync(long chatId, int messageId) => (await MessagesAsync(chatId)).Single(m => (int)m["message_id"]! == messageId);

    /// <summary>The callback data of a message's inline buttons, row by row.</summary>
    public static List<string> Buttons(JsonNode message) =>
        message["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(row => row!.AsArray()).Select(b => (string)b!["callback_data"]!).ToList() ?? [];

    public void Dispose()
    {
        // The host goes first so its services stop before the API process is killed; Kill throws
        // InvalidOperationException if the process has already exited.
        _host.Dispose();
        try { _botApi.Kill(); } catch (InvalidOperationException) { }
        Control.Dispose();
    }
}
