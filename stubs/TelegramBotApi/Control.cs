// Local stand-in for the Telegram Bot API: the /control endpoints. A tester creates users and
// chats, posts what users do (messages, button presses, inline queries, adding or blocking the
// bot) as the updates Telegram would deliver, and reads back what the bot did.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelegramBotApi;

sealed class Control(State s)
{
    sealed class Fail(string message) : Exception(message);
    static readonly JsonSerializerOptions Indented = new(Http.Json) { WriteIndented = true };

    public void Map(WebApplication app)
    {
        Post(app, "/control/users", (r, _) => AddUser(r));
        Post(app, "/control/chats", (r, _) => AddChat(r));
        Post(app, "/control/chats/{chatId}/members", (r, v) => SetMember(Chat(v["chatId"]), r));
        Post(app, "/control/users/{id}/photo", (r, v) => AddPhoto(long.Parse(v["id"]), r));
        Post(app, "/control/updates/message", (r, _) => UserMessage(r));
        Post(app, "/control/updates/callback", (r, _) => Callback(r));
        Post(app, "/control/updates/inline", (r, _) => Inline(r));
        Post(app, "/control/updates/my_chat_member", (r, _) => MyChatMember(r));
        Post(app, "/control/reset", (_, _) => { s.Reset(); return true; });
        Get(app, "/control/chats/{chatId}", v => ChatInfo(Chat(v["chatId"])));
        Get(app, "/control/chats/{chatId}/messages", v => new JsonArray([.. Chat(v["chatId"]).Messages.Select(Summary)]));
        Get(app, "/control/sent", v => new JsonArray([.. s.D.Sent.Where(e => (long)e["seq"]! > long.Parse(v.GetValueOrDefault("since") ?? "0")).Select(e => e.DeepClone())]));
        Get(app, "/control/callbacks/{id}", v => s.D.Callbacks.GetValueOrDefault(v["id"])?.DeepClone() ?? throw new Fail("unknown callback id"));
        Get(app, "/control/inline/{id}", v => s.D.Inline.GetValueOrDefault(v["id"])?.DeepClone() ?? throw new Fail("unknown inline query id"));
        Get(app, "/control/commands", _ => new JsonArray([.. s.D.Commands.Values.Select(c => c.DeepClone())]));
        Get(app, "/control/updates", _ => new JsonArray([.. s.D.Updates.Select(u => u.DeepClone())]));
    }

    // ---- plumbing: JSON in, JSON out; a bad request gets 400 {"error": ...} ----

    void Post(WebApplication app, string pattern, Func<Req, Dictionary<string, string>, JsonNode?> f) =>
        app.MapPost(pattern, async (HttpContext http) =>
        {
            try { var r = await Req.Read(http.Request); return Answer(() => f(r, Values(http))); }
            catch (JsonException e) { return Answer(() => throw new Fail("invalid JSON: " + e.Message)); }
        });

    void Get(WebApplication app, string pattern, Func<Dictionary<string, string>, JsonNode?> f) =>
        app.MapGet(pattern, (HttpContext http) => Answer(() => f(Values(http))));

    static Dictionary<string, string> Values(HttpContext http) =>
        http.Request.RouteValues.Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.ToString() ?? ""))
            .Concat(http.Request.Query.Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))).DistinctBy(kv => kv.Key).ToDictionary();

    IResult Answer(Func<JsonNode?> f)
    {
        try
        {
            JsonNode? result;
            lock (s.Lock) result = f();
            return Results.Text((result ?? new JsonObject()).ToJsonString(Indented), "application/json");
        }
        catch (Exception e)   // Fail, ApiError, or a malformed value
        {
            return Results.Text(new JsonObject { ["error"] = e.Message }.ToJsonString(Http.Json), "application/json", null, 400);
        }
    }

    Chat Chat(string id) => s.D.Chats.GetValueOrDefault(long.Parse(id)) ?? throw new Fail($"unknown chat {id}: POST /control/chats first");
    JsonObject KnownUser(long id) => s.User(id) ?? throw new Fail($"unknown user {id}: POST /control/users first");
    long BotId => s.BotId != 0 ? s.BotId : throw new Fail("the bot's id is not known yet: make any Bot API call first (e.g. getMe) or start with --bot-id");
    /// <summary>A user id; "bot" names the bot.</summary>
    long Uid(JsonNode? n) => n?.ToString() == "bot" ? BotId : long.TryParse(n?.ToString(), out var id) ? id : throw new Fail("a user id is a number or \"bot\"");

    // ---- users, chats, members ----

    JsonNode AddUser(Req r)
    {
        var id = r.Need("id");
        if (id <= 0 || id == s.BotId) throw new Fail("id must be a positive number other than the bot's");
        var u = new JsonObject { ["id"] = id, ["is_bot"] = r.Bool("is_bot"), ["first_name"] = r.Str("first_name") ?? "" };
        foreach (var k in new[] { "last_name", "username", "language_code" }) if (r.Str(k) is { } v) u[k] = v;
        return (s.D.Users[id] = u).DeepClone();
    }

    JsonNode AddChat(Req r)
    {
        var id = r.Need("id");
        var type = r.Str("type") ?? (id > 0 ? "private" : "group");
        if (type is not ("private" or "group" or "supergroup")) throw new Fail("type must be private, group or supergroup");
        if (type == "private" != id > 0) throw new Fail("a private chat has its user's (positive) id; groups have negative ids");
        if (type == "private") KnownUser(id);
        var c = s.D.Chats[id] = s.D.Chats.GetValueOrDefault(id) ?? new Chat { Id = id };
        (c.Type, c.Title, c.Username, c.Description) = (type, r.Str("title") ?? c.Title, r.Str("username") ?? c.Username, r.Str("description") ?? c.Description);
        c.MaxAdmins = (int)(r.Long("max_admins") ?? c.MaxAdmins);
        if (r.Obj("permissions") is { } p) foreach (var k in State.PermissionKeys) c.Permissions[k] = State.True(p[k]);
        if (type == "private") c.Started = true;
        else if (c.Bot == null || r.Str("bot_status") != null) c.Bot = MakeMember(r.Str("bot_status") ?? "member");   // the bot is in a new group unless told otherwise
        return ChatInfo(c);
    }

    /// <summary>A membership; an administrator gets every right unless "rights" turns some off.</summary>
    static Member MakeMember(string status, JsonObject? rights = null)
    {
        if (status is not ("creator" or "administrator" or "member" or "restricted" or "left" or "kicked")) throw new Fail("unknown status " + status);
        var m = new Member { Status = status };
        if (status == "administrator") m.Rights = State.Flags(State.AdminKeys, true).Also(o => o["is_anonymous"] = false);
        foreach (var (k, v) in status == "administrator" ? rights ?? [] : []) m.Rights[k] = State.True(v);
        if (status == "restricted") m.Permissions = State.Flags(State.PermissionKeys, false);
        return m;
    }

    JsonNode SetMember(Chat c, Req r)
    {
        if (!c.IsGroup) throw new Fail("members are kept for groups and supergroups only");
        var m = MakeMember(r.Str("status") ?? "member", r.Obj("rights"));
        (m.Title, m.Editable) = (r.Str("custom_title"), r.Bool("can_be_edited"));
        if (r.Str("user_id") == "bot" || s.BotId != 0 && r.Long("user_id") == s.BotId)
        {
            c.Bot = m;
            return s.BotId == 0 ? new JsonObject { ["status"] = m.Status } : s.MemberJson(m, s.BotId);
        }
        var userId = r.Need("user_id");
        KnownUser(userId);
        if (m.Status == "creator") foreach (var other in c.Members.Values.Where(x => x.Status == "creator")) other.Status = "administrator";
        c.Members[userId] = m;
        return s.MemberJson(m, userId);
    }

    /// <summary>A new profile photo: the PNG given as png_base64, else one drawn here in three sizes, as Telegram keeps them.</summary>
    JsonNode AddPhoto(long userId, Req r)
    {
        if (userId == s.BotId || s.User(userId) == null) throw new Fail($"unknown user {userId}: POST /control/users first");
        var seed = userId * 31 + s.NextFileId;
        List<string> sizes = r.Str("png_base64") is { } b64 ? [s.AddFile(Convert.FromBase64String(b64), "profile_photos", "png").Id]
            : [.. new[] { 160, 320, 640 }.Select(size => s.AddFile(State.MakePng(seed, size), "profile_photos", "png").Id)];
        if (!s.D.ProfilePhotos.TryGetValue(userId, out var photos)) s.D.ProfilePhotos[userId] = photos = [];
        photos.Insert(0, sizes);
        return new JsonObject { ["total_count"] = photos.Count, ["photo"] = new JsonArray([.. sizes.Select(id => s.D.Files[id].PhotoSize())]) };
    }

    JsonObject ChatInfo(Chat c) => new()
    {
        ["chat"] = s.ChatFullInfo(c), ["members"] = new JsonArray([.. s.AllMembers(c).Select(kv => s.MemberJson(kv.Value, kv.Key))]),
        ["bot_status"] = c.Bot?.Status, ["started"] = c.IsGroup ? null : c.Started, ["blocked"] = c.IsGroup ? null : c.Blocked,
        ["max_admins"] = c.IsGroup ? c.MaxAdmins : null, ["migrated_to_chat_id"] = c.MigratedTo,
    };

    static JsonObject Summary(Msg m) => new()
    {
        ["message_id"] = m.M["message_id"]!.DeepClone(), ["from_id"] = m.FromId, ["by_bot"] = m.ByBot,
        ["text"] = m.M["text"]?.DeepClone(), ["caption"] = m.M["caption"]?.DeepClone(), ["photo"] = m.M["photo"] != null,
        ["location"] = m.M["location"]?.DeepClone(), ["reply_to_message_id"] = m.M["reply_to_message"]?["message_id"]?.DeepClone(),
        ["reply_markup"] = m.Markup?.DeepClone(), ["edited"] = m.Edited, ["deleted"] = m.Deleted,
        ["history"] = new JsonArray([.. m.History.Select(h => h["text"]?.DeepClone())]), ["message"] = m.M.DeepClone()
    };

    // ---- updates ----

    JsonNode UserMessage(Req r)
    {
        var (chatId, fromId) = (r.Need("chat_id"), r.Need("from_id"));
        KnownUser(fromId);
        var c = chatId == fromId ? s.FindChat(chatId)! : Chat(chatId.ToString());
        if (c.MigratedTo != null) throw new Fail($"chat {chatId} was upgraded to supergroup {c.MigratedTo}");
        if (!c.IsGroup) c.Started = chatId == fromId ? true : throw new Fail("in a private chat the sender is the chat's user");
        else if (!State.InChat(s.MemberOf(c, fromId)) && r.Arr("new_chat_members") == null) c.Members[fromId] = new Member();   // who writes in a group is in it

        var f = new JsonObject();
        if (r.Long("message_thread_id") is long thread) f["message_thread_id"] = thread;
        if (r.Long("reply_to_message_id") is long replyId)
            f["reply_to_message"] = State.ReplyCopy(State.FindMessage(c, replyId) ?? throw new Fail($"no message {replyId} in chat {chatId}"));
        if (r.Str("text") is { Length: > 0 } text) (f["text"], f["entities"]) = (text, TextEntities.Sorted(TextEntities.Auto(text)));
        if (f["entities"] == null) f.Remove("entities");
        if (r.Obj("location") is { } loc) f["location"] = new JsonObject { ["latitude"] = (double)loc["latitude"]!, ["longitude"] = (double)loc["longitude"]! };
        if (r.Arr("new_chat_members") is { } added)
        {
            var ids = added.Select(Uid).ToList();
            f["new_chat_members"] = new JsonArray([.. ids.Select(id => KnownUser(id))]);
            foreach (var id in ids.Where(id => !State.InChat(s.MemberOf(c, id)))) s.SetMemberOf(c, id, new Member());
        }
        if (r.P["left_chat_member"] is { } leftNode)
        {
            f["left_chat_member"] = KnownUser(Uid(leftNode));
            s.SetMemberOf(c, Uid(leftNode), new Member { Status = "left" });
        }
        foreach (var flag in new[] { "group_chat_created", "supergroup_chat_created" }) if (r.Bool(flag)) f[flag] = true;
        if (!new[] { "text", "location", "new_chat_members", "left_chat_member", "group_chat_created", "supergroup_chat_created" }.Any(f.ContainsKey) && r.Long("migrate_to_chat_id") == null)
            throw new Fail("nothing to send: give text, location, new_chat_members, left_chat_member, group_chat_created or migrate_to_chat_id");
        if (r.Long("migrate_to_chat_id") is not long to)
        {
            var msg = s.AddMessage(c, fromId, f);
            s.Enqueue("message", msg.M.DeepClone());
            return msg.M.DeepClone();
        }
        // Telegram posts migrate_to_chat_id in the old group and migrate_from_chat_id in the new supergroup;
        // the members move along (shared: the old group takes no more changes).
        if (c.Type != "group" || to >= 0 || s.D.Chats.ContainsKey(to)) throw new Fail("migrate_to_chat_id needs a group and a new negative id");
        // The stub takes any unused negative id for the new supergroup, whereas Telegram gives
        // supergroups ids that start with -100.
        var sg = s.D.Chats[to] = new Chat { Id = to, Type = "supergroup", Title = c.Title, Description = c.Description,
            Permissions = c.Permissions, MaxAdmins = c.MaxAdmins, Members = c.Members, Bot = c.Bot };
        f["migrate_to_chat_id"] = to;
        Msg[] both = [s.AddMessage(c, fromId, f), s.AddMessage(sg, fromId, new JsonObject { ["migrate_from_chat_id"] = c.Id })];
        c.MigratedTo = to;
        foreach (var m in both) s.Enqueue("message", m.M.DeepClone());
        return new JsonArray([.. both.Select(m => m.M.DeepClone())]);
    }

    JsonNode Callback(Req r)
    {
        var c = Chat(r.Need("chat_id").ToString());
        var from = KnownUser(r.Need("from_id"));
        var msg = State.FindMessage(c, r.Need("message_id")) ?? throw new Fail("no such message (or it was deleted)");
        var data = r.Str("data") ?? throw new Fail("data is required");
        var buttons = msg.M["reply_markup"]?["inline_keyboard"]?.AsArray().SelectMany(row => row!.AsArray()) ?? [];
        if (!r.Bool("force") && !buttons.Any(b => b?["callback_data"]?.ToString() == data))
            throw new Fail("the message has no inline button with this callback_data (pass \"force\": true to press it anyway)");
        var id = (4_200_000_000_000_000_000L + s.NextQueryId++).ToString();
        var query = new JsonObject
        {
            ["id"] = id, ["from"] = from, ["message"] = msg.M.DeepClone(),
            ["chat_instance"] = (-Math.Abs(c.Id * 2654435761L ^ BotId)).ToString(), ["data"] = data
        };
        s.D.Callbacks[id] = new JsonObject { ["callback_query"] = query.DeepClone(), ["answered"] = false };
        s.Enqueue("callback_query", query);
        return new JsonObject { ["id"] = id };
    }

    JsonNode Inline(Req r)
    {
        var id = (4_300_000_000_000_000_000L + s.NextQueryId++).ToString();
        var query = new JsonObject { ["id"] = id, ["from"] = KnownUser(r.Need("from_id")), ["query"] = r.Str("query") ?? "", ["offset"] = r.Str("offset") ?? "" };
        if (r.Str("chat_type") is { } chatType) query["chat_type"] = chatType;
        s.D.Inline[id] = new JsonObject { ["inline_query"] = query.DeepClone(), ["answered"] = false };
        s.Enqueue("inline_query", query);
        return new JsonObject { ["id"] = id };
    }

    /// <summary>The bot's membership changes. In a private chat "kicked" means the user blocked the bot, "member" that they (re)started it.</summary>
    JsonNode MyChatMember(Req r)
    {
        var (chatId, from, bot) = (r.Need("chat_id"), KnownUser(r.Need("from_id")), BotId);
        var c = chatId > 0 ? s.FindChat(chatId) ?? throw new Fail($"unknown user {chatId}") : Chat(chatId.ToString());
        var newStatus = r.Str("new_status") ?? throw new Fail("new_status is required");
        if (!c.IsGroup && newStatus is not ("member" or "kicked")) throw new Fail("a private chat knows only member and kicked");
        var old = r.Str("old_status") is { } o ? MakeMember(o) : c.IsGroup ? c.Bot : MakeMember(c.Blocked ? "kicked" : "member");
        var now = MakeMember(newStatus, r.Obj("rights"));
        if (c.IsGroup) c.Bot = now;
        else (c.Blocked, c.Started) = (newStatus == "kicked", c.Started || newStatus == "member");
        var update = new JsonObject
        {
            ["chat"] = s.ChatJson(c), ["from"] = from, ["date"] = State.Now,
            ["old_chat_member"] = s.MemberJson(old, bot), ["new_chat_member"] = s.MemberJson(now, bot)
        };
        s.Enqueue("my_chat_member", update.DeepClone());
        return update;
    }
}
