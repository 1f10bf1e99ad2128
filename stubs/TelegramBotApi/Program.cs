// Local stand-in for the Telegram Bot API: the HTTP server. It answers the Bot API the way
// Telegram.Bot calls it (POST /bot{token}/{method}, GET /file/bot{token}/{path}) from the state
// in memory, and offers the /control endpoints a tester uses to play the users (see README.md).
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TelegramBotApi;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:8081");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();
var cfg = app.Configuration;
var state = new State(cfg["bot-username"] ?? "tt_rating_dev_bot", cfg["bot-name"] ?? "TT Rating (local)", long.TryParse(cfg["bot-id"], out var presetId) ? presetId : 0);
var methods = new BotMethods(state).Table();
var control = new Control(state);
var log = app.Logger;

// The routes take "bot<token>" as one segment: a pattern "bot{token}" would look for the last "bot"
// in it and miss tokens that contain "bot".
app.MapMethods("/{botToken}/{method}", ["GET", "POST"], async (string botToken, string method, HttpContext http) =>
{
    if (!botToken.StartsWith("bot")) return Results.NotFound();
    if (BotIdOf(botToken[3..]) is not long botId) return Http.Error(401, "Unauthorized");
    Req r;
    try { r = await Req.Read(http.Request); }
    catch (JsonException) { return Http.Error(400, "Bad Request: can't parse JSON object"); }
    lock (state.Lock) state.BotId = botId;
    try
    {
        if (method.Equals("getUpdates", StringComparison.OrdinalIgnoreCase))
            return Http.Ok(await GetUpdates(r, http.RequestAborted));
        if (!methods.TryGetValue(method, out var handler)) return Http.Error(404, "Not Found: method not found");
        JsonNode? result;
        lock (state.Lock) result = handler(r);
        log.LogInformation("{Method} ok", method);
        return Http.Ok(result);
    }
    catch (ApiError e)
    {
        log.LogInformation("{Method} -> {Code} {Description}", method, e.Code, e.Message);
        return Http.Error(e.Code, e.Message, e.Parameters);
    }
    catch (OperationCanceledException) { return Results.Empty; }
    catch (Exception e) { log.LogError(e, "{Method} failed", method); return Http.Error(500, "Internal Server Error: " + e.Message); }
});

app.MapGet("/file/{botToken}/{**path}", (string botToken, string path) =>
{
    if (!botToken.StartsWith("bot") || BotIdOf(botToken[3..]) == null) return Http.Error(401, "Unauthorized");
    FileRec? f;
    lock (state.Lock) f = state.D.Files.Values.FirstOrDefault(x => x.Path == path);
    return f == null ? Http.Error(404, "Not Found") : Results.Bytes(f.Data, f.Path.EndsWith(".png") ? "image/png" : "application/octet-stream");
});

control.Map(app);
app.Lifetime.ApplicationStarted.Register(() => log.LogInformation("Telegram Bot API stand-in on {Urls}, bot @{Username}", string.Join(", ", app.Urls), state.BotUsername));
app.Run();

// The token looks like <bot id>:<secret>; the bot's id is the number before the colon.
static long? BotIdOf(string token) => Regex.Match(token, @"^(\d{1,16}):[\w-]+$") is { Success: true } m ? long.Parse(m.Groups[1].Value) : null;

// Long polling: confirms the updates below offset, then answers at once when updates are queued,
// else waits up to timeout seconds (at most 50, as Telegram does) for one to arrive.
async Task<JsonNode> GetUpdates(Req r, CancellationToken ct)
{
    long offset = r.Long("offset") ?? 0;
    int limit = (int)Math.Clamp(r.Long("limit") ?? 100, 1, 100);
    var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(r.Long("timeout") ?? 0, 0, 50));
    var allowed = r.Arr("allowed_updates")?.Select(x => x!.ToString()).ToHashSet() ?? [];
    long generation;
    lock (state.Lock) { generation = ++state.PollGeneration; state.Signal(); }
    while (true)
    {
        Task wake;
        lock (state.Lock)
        {
            if (state.PollGeneration != generation)
                throw new ApiError(409, "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running");
            var queue = state.D.Updates;
            if (offset > 0) queue.RemoveAll(u => (long)u["update_id"]! < offset);
            else if (offset < 0 && queue.Count > -offset) queue.RemoveRange(0, queue.Count - (int)-offset);
            var ready = queue.Where(u => allowed.Count == 0 || u.Any(kv => allowed.Contains(kv.Key))).Take(limit).ToList();
            if (ready.Count > 0 || DateTime.UtcNow >= deadline) return new JsonArray([.. ready.Select(u => u.DeepClone())]);
            wake = state.Waiter;
        }
        var left = deadline - DateTime.UtcNow;
        if (left > TimeSpan.Zero) await Task.WhenAny(wake, Task.Delay(left, ct));
        ct.ThrowIfCancellationRequested();
    }
}

/// <summary>The parameters of one call, from the query string, a JSON body or a form (with files).</summary>
sealed class Req(JsonObject p, Dictionary<string, IFormFile> files)
{
    public JsonObject P { get; } = p;
    public Dictionary<string, IFormFile> Files { get; } = files;

    public static async Task<Req> Read(HttpRequest http)
    {
        var p = new JsonObject();
        var files = new Dictionary<string, IFormFile>();
        if (http.HasJsonContentType() && await JsonSerializer.DeserializeAsync<JsonNode>(http.Body) is JsonObject body) p = body;
        else if (http.HasFormContentType)
        {
            var form = await http.ReadFormAsync();
            foreach (var (k, v) in form) p[k] = Coerce(v.ToString());
            foreach (var f in form.Files) files[f.Name] = f;
        }
        foreach (var (k, v) in http.Query) p[k] ??= Coerce(v.ToString());
        return new Req(p, files);
    }

    // Form fields carry objects and arrays as JSON text (Telegram.Bot sends reply_markup so).
    static JsonNode? Coerce(string v)
    {
        if (v.StartsWith('{') || v.StartsWith('['))
            try { return JsonNode.Parse(v); } catch (JsonException) { }
        return v;
    }

    public string? Str(string k) => P[k] switch { null => null, JsonValue v => v.ToString(), var n => n.ToJsonString() };
    public long? Long(string k) => long.TryParse(Str(k), out var v) ? v : null;
    public long Need(string k) => Long(k) ?? throw ApiError.Bad(k + " is empty");
    public double? Dbl(string k) => double.TryParse(Str(k), System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    public bool Bool(string k) => Str(k) is "true" or "True" or "1";
    public JsonObject? Obj(string k) => P[k] as JsonObject ?? (P[k] is JsonValue ? Coerce(Str(k)!) as JsonObject : null);
    public JsonArray? Arr(string k) => P[k] as JsonArray ?? (P[k] is JsonValue ? Coerce(Str(k)!) as JsonArray : null);
}

static class Http
{
    public static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static IResult Send(int status, JsonObject body) => Results.Text(body.ToJsonString(Json), "application/json", null, status);
    public static IResult Ok(JsonNode? result) => Send(200, new JsonObject { ["ok"] = true, ["result"] = result });
    public static IResult Error(int code, string description, JsonObject? parameters = null)
    {
        var body = new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description };
        if (parameters != null) body["parameters"] = parameters;
        return Send(code, body);
    }
}
