// Local stand-in for the RTTF web site (rttf.ru): the HTTP server. It logs the bot's account in
// (POST /?ajax), and serves the profile, private message, tournament and games pages from the data
// file (--data, default data.json in the current folder) on 127.0.0.1 (--urls, default http://127.0.0.1:8082).
using System.Collections.Concurrent;
using Rttf;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8082");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();

// A relative path is taken from the current folder, which `dotnet run` sets to this project's.
var dataPath = app.Configuration["data"] ?? "data.json";
if (!File.Exists(dataPath))
{
    Console.Error.WriteLine($"RTTF stand-in: data file {Path.GetFullPath(dataPath)} not found (--data).");
    return 1;
}
var store = new Store(dataPath);
_ = store.Current; // a broken data file fails at the start, not on the first page
var sessions = new ConcurrentDictionary<string, string>();
app.Logger.LogInformation("RTTF stand-in serving {Path}", store.Path);

// The logged-in account of a request, from the first "sid=" value among its Cookie headers, as the
// site reads a repeated cookie (the bot sends Set-Cookie attributes such as "path=/" too).
string? User(HttpRequest request) =>
    request.Headers.Cookie.SelectMany(h => (h ?? "").Split([';', ','], StringSplitOptions.TrimEntries))
        .Where(c => c.StartsWith("sid=")).Select(c => sessions.GetValueOrDefault(c[4..])).FirstOrDefault();

IResult Page(HttpRequest request, string title, string main, int status = 200) =>
    Results.Content(Pages.Layout(title, User(request), main), "text/html; charset=utf-8", null, status);

app.MapPost("/", async (HttpRequest request, HttpResponse response) =>
{
    if (!request.Query.ContainsKey("ajax") || !request.HasFormContentType) return Results.NotFound();
    var form = await request.ReadFormAsync();
    var account = store.Current.Login;
    if (form["login"] != account.Login || form["pass"] != account.Password)
        return Results.Json(new { ok = false, error = "Неверный логин или пароль" }, statusCode: 403);

    var sid = Guid.NewGuid().ToString("N");
    sessions[sid] = account.Login;
    response.Cookies.Append("sid", sid, new CookieOptions { Path = "/", HttpOnly = true });
    return Results.Json(new { ok = true });
});

app.MapGet("/", (HttpRequest request) => Page(request, "RTTF", Pages.Home(store.Current)));

app.MapGet("/players/{id:int}", (int id, HttpRequest request) =>
{
    var data = store.Current;
    return data.FindPlayer(id) is { } player
        ? Page(request, player.Name, Pages.Profile(data, player))
        : Page(request, "404", Pages.NotFound($"Игрок {id}"), 404);
});

// Private messages are shown only to the logged-in account; opening a conversation marks it read.
app.MapGet("/messages/", (int? userID, HttpRequest request) =>
{
    var data = store.Current;
    if (User(request) is null) return Page(request, "Сообщения", "<div id=\"messages\"></div>");
    if (userID is not int user) return Page(request, "Сообщения", Pages.Conversations(data, store));

    store.MarkRead(data.MessageList.Select((m, i) => (m, i)).Where(x => x.m.User == user).Select(x => x.i));
    return Page(request, "Сообщения", Pages.Conversation(data, user));
});

app.MapGet("/tournaments/{id:int}", (int id, HttpRequest request) =>
{
    var data = store.Current;
    return data.FindTournament(id) is { } t
        ? Page(request, t.Name, Pages.Tournament(data, t))
        : Page(request, "404", Pages.NotFound($"Турнир {id}"), 404);
});

app.MapGet("/games/", (int? tourID, HttpRequest request) =>
{
    var data = store.Current;
    return tourID is int id && data.FindTournament(id) is { } t
        ? Page(request, t.Name, Pages.Games(data, t))
        : Page(request, "404", Pages.NotFound($"Турнир {tourID}"), 404);
});

app.Run();
return 0;
