// Local stand-in for the Telegram Bot API: the in-memory state (users, chats, members, messages,
// files, the update queue) and the builders of the JSON objects the Bot API returns.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace TelegramBotApi;

/// <summary>A Bot API error: answered as {"ok":false,"error_code":Code,"description":...}.</summary>
sealed class ApiError(int code, string description, JsonObject? parameters = null) : Exception(description)
{
    public int Code => code;
    public JsonObject? Parameters => parameters;
    public static ApiError Bad(string what) => new(400, "Bad Request: " + what);
}

sealed class Member
{
    public string Status = "member";          // creator, administrator, member, restricted, left, kicked
    public string? Title;                     // custom title
    public JsonObject Rights = new();         // administrator rights (is_anonymous, can_*)
    public JsonObject? Permissions;           // a restricted member's permissions
    public bool Editable;                     // promoted by the bot, so the bot may change it
}

sealed class Msg
{
    public JsonObject M = null!;              // the Message as the Bot API returns it
    public long FromId;
    public bool ByBot, Edited, Deleted;
    public JsonNode? Markup;                  // reply_markup as the bot gave it (of any kind)
    public List<JsonObject> History = [];     // the versions before each edit
}

sealed class Chat
{
    public long Id;
    public string Type = "group";             // private, group, supergroup
    public string? Title, Username, Description;
    public int MaxAdmins = 50, NextMessageId = 1;
    public long? MigratedTo;
    public bool Started, Blocked;             // private chats: the user wrote to the bot / blocked it
    public JsonObject Permissions = State.Flags(State.PermissionKeys, true);
    public Dictionary<long, Member> Members = [];   // the users' memberships
    public Member? Bot;                              // the bot's own membership
    public List<Msg> Messages = [];
    public bool IsGroup => Type != "private";
}

sealed record FileRec(string Id, string UniqueId, string Path, byte[] Data, int Width, int Height)
{
    public JsonObject PhotoSize() => new() { ["file_id"] = Id, ["file_unique_id"] = UniqueId, ["width"] = Width, ["height"] = Height, ["file_size"] = Data.Length };
}

/// <summary>Everything POST /control/reset forgets.</summary>
sealed class Data
{
    public Dictionary<long, JsonObject> Users = [];
    public Dictionary<long, Chat> Chats = [];
    public Dictionary<long, List<List<string>>> ProfilePhotos = [];   // user -> photos, newest first -> file ids of the sizes
    public Dictionary<string, FileRec> Files = [];
    public List<JsonObject> Updates = [], Sent = [];
    public Dictionary<string, JsonObject> Callbacks = [], Inline = [], Commands = [];
    public Dictionary<string, string> Names = [], Descriptions = [], ShortDescriptions = [];
    public JsonObject?[] DefaultAdminRights = new JsonObject?[2];
}

sealed class State(string botUsername, string botName, long botId)
{
    public static readonly string[] AdminKeys = ["is_anonymous", "can_manage_chat", "can_delete_messages", "can_manage_video_chats",
        "can_restrict_members", "can_promote_members", "can_change_info", "can_invite_users", "can_post_stories",
        "can_edit_stories", "can_delete_stories", "can_pin_messages", "can_manage_topics"];
    public static readonly string[] PermissionKeys = ["can_send_messages", "can_send_audios", "can_send_documents",
        "can_send_photos", "can_send_videos", "can_send_video_notes", "can_send_voice_notes", "can_send_polls",
        "can_send_other_messages", "can_add_web_page_previews", "can_change_info", "can_invite_users", "can_pin_messages", "can_manage_topics"];

    public readonly object Lock = new();
    public readonly string BotUsername = botUsername, BotName = botName;
    public long BotId = botId;                // from --bot-id, else from the token of the latest Bot API call
    public Data D = new();
    // Not reset, so that a running bot's getUpdates offset stays valid after /control/reset.
    public long NextUpdateId = 1, NextSeq = 1, NextQueryId = 1, NextFileId = 1, PollGeneration;
    TaskCompletionSource _signal = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static JsonObject Flags(IEnumerable<string> keys, bool value) => new(keys.Select(k => KeyValuePair.Create(k, (JsonNode?)value)));
    public static bool True(JsonNode? n) => n?.ToString() is "true" or "True";

    /// <summary>Long polls wait on Waiter; Signal (under Lock) wakes them all.</summary>
    public Task Waiter => _signal.Task;
    public void Signal() => Interlocked.Exchange(ref _signal, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    public void Reset() { D = new Data(); Signal(); }

    public void Enqueue(string kind, JsonNode payload) { D.Updates.Add(new JsonObject { ["update_id"] = NextUpdateId++, [kind] = payload }); Signal(); }

    /// <summary>The log behind GET /control/sent: what the bot sent, edited and deleted.</summary>
    public void Log(string method, long chatId, JsonObject? message, int? messageId = null)
    {
        var e = new JsonObject { ["seq"] = NextSeq++, ["method"] = method, ["chat_id"] = chatId, ["message_id"] = messageId ?? (int?)message?["message_id"], ["date"] = Now };
        foreach (var k in new[] { "text", "caption", "reply_markup", "location" }) if (message?[k] is { } v) e[k] = v.DeepClone();
        D.Sent.Add(e);
    }

    // ---- users, chats, members ----

    public JsonObject BotUser(bool full = true)
    {
        var u = new JsonObject { ["id"] = BotId, ["is_bot"] = true, ["first_name"] = D.Names.GetValueOrDefault("") ?? BotName, ["username"] = BotUsername };
        if (full) (u["can_join_groups"], u["can_read_all_group_messages"], u["supports_inline_queries"]) = (true, true, true);
        return u;
    }

    public JsonObject? User(long id) => id == BotId && BotId != 0 ? BotUser(false) : (JsonObject?)D.Users.GetValueOrDefault(id)?.DeepClone();
    public JsonObject UserOrFail(long id) => User(id) ?? throw ApiError.Bad("user not found");

    /// <summary>A chat by id; the private chat with a known user comes into being on first use.</summary>
    public Chat? FindChat(long id) => D.Chats.GetValueOrDefault(id)
        ?? (id > 0 && D.Users.ContainsKey(id) ? D.Chats[id] = new Chat { Id = id, Type = "private" } : null);

    public Chat ChatOrFail(Req r)
    {
        var raw = r.Str("chat_id") ?? throw ApiError.Bad("chat_id is empty");
        return (raw.StartsWith('@') ? D.Chats.Values.FirstOrDefault(x => string.Equals("@" + x.Username, raw, StringComparison.OrdinalIgnoreCase))
            : long.TryParse(raw, out var id) ? FindChat(id) : null) ?? throw ApiError.Bad("chat not found");
    }

    /// <summary>The chat the bot may post to, with the errors Telegram gives when it may not.</summary>
    public Chat SendTarget(Req r)
    {
        var c = ChatOrFail(r);
        if (c.MigratedTo is long to) throw new ApiError(400, "Bad Request: group chat was upgraded to a supergroup chat", new() { ["migrate_to_chat_id"] = to });
        if (!c.IsGroup)
            return c.Blocked ? throw new ApiError(403, "Forbidden: bot was blocked by the user")
                : c.Started ? c : throw new ApiError(403, "Forbidden: bot can't initiate conversation with a user");
        if (c.Bot?.Status == "kicked") throw new ApiError(403, $"Forbidden: bot was kicked from the {c.Type} chat");
        if (!InChat(c.Bot)) throw new ApiError(403, $"Forbidden: bot is not a member of the {c.Type} chat");
        if (c.Bot!.Status == "restricted" && !True(c.Bot.Permissions?["can_send_messages"])) throw ApiError.Bad("not enough rights to send text messages to the chat");
        return c;
    }

    public JsonObject ChatJson(Chat c)
    {
        var o = new JsonObject { ["id"] = c.Id, ["type"] = c.Type };
        if (c.IsGroup) o["title"] = c.Title ?? "";
        else foreach (var k in new[] { "first_name", "last_name", "username" }) if (D.Users.GetValueOrDefault(c.Id)?[k] is { } v) o[k] = v.DeepClone();
        if (c.IsGroup && c.Username != null) o["username"] = c.Username;
        return o;
    }

    public JsonObject ChatFullInfo(Chat c)
    {
        var o = ChatJson(c);
        (o["accent_color_id"], o["max_reaction_count"]) = ((int)(Math.Abs(c.Id) % 7), 11);
        o["accepted_gift_types"] = Flags(["unlimited_gifts", "limited_gifts", "unique_gifts", "premium_subscription"], false);
        if (c.IsGroup) o["permissions"] = c.Permissions.DeepClone();
        if (c.Description != null) o["description"] = c.Description;
        return o;
    }

    public Member? MemberOf(Chat c, long userId) => userId == BotId && BotId != 0 ? c.Bot : c.Members.GetValueOrDefault(userId);
    public void SetMemberOf(Chat c, long userId, Member m) { if (userId == BotId && BotId != 0) c.Bot = m; else c.Members[userId] = m; }
    public IEnumerable<KeyValuePair<long, Member>> AllMembers(Chat c) => BotId != 0 && c.Bot != null ? c.Members.Append(new(BotId, c.Bot)) : c.Members;
    public static bool InChat(Member? m) => m?.Status is "creator" or "administrator" or "member" or "restricted";
    public bool BotIsAdminWith(Chat c, string right) => c.Bot?.Status == "creator" || c.Bot?.Status == "administrator" && True(c.Bot.Rights[right]);

    public JsonObject MemberJson(Member? m, long userId)
    {
        var o = new JsonObject { ["status"] = m?.Status ?? "left", ["user"] = User(userId) ?? new JsonObject { ["id"] = userId, ["is_bot"] = false, ["first_name"] = "" } };
        if (m?.Status == "administrator") o["can_be_edited"] = m.Editable;
        if (m?.Status is "creator" or "administrator")
        {
            foreach (var k in m.Status == "creator" ? AdminKeys[..1] : AdminKeys) o[k] = True(m.Rights[k]);
            if (m.Title != null) o["custom_title"] = m.Title;
        }
        if (m?.Status == "restricted")
        {
            o["is_member"] = true;
            foreach (var k in PermissionKeys) o[k] = True(m.Permissions?[k]);
        }
        if (m?.Status is "restricted" or "kicked") o["until_date"] = 0;
        return o;
    }

    // ---- messages ----

    /// <summary>Stores a new message in the chat: message_id, from, chat, date, then the given fields.</summary>
    public Msg AddMessage(Chat c, long fromId, JsonObject fields)
    {
        var m = new JsonObject { ["message_id"] = c.NextMessageId++, ["from"] = User(fromId), ["chat"] = ChatJson(c), ["date"] = Now };
        foreach (var (k, v) in fields.ToList()) { fields.Remove(k); m[k] = v; }
        var msg = new Msg { M = m, FromId = fromId, ByBot = fromId == BotId };
        c.Messages.Add(msg);
        return msg;
    }

    public static Msg? FindMessage(Chat c, long id) => c.Messages.FirstOrDefault(x => (int)x.M["message_id"]! == id && !x.Deleted);

    /// <summary>A copy of the message fit for reply_to_message (Telegram does not nest replies).</summary>
    public static JsonObject ReplyCopy(Msg m) => ((JsonObject)m.M.DeepClone()).Also(o => o.Remove("reply_to_message"));

    // ---- files and profile photos ----

    public FileRec AddFile(byte[] data, string folder, string ext)
    {
        var n = NextFileId++;
        bool png = data.Length >= 24 && data[1] == 'P' && data[2] == 'N';
        int Int(int at) => png ? (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3] : 0;
        var id = "AgAD" + Convert.ToBase64String(BitConverter.GetBytes(n * 7919 + 17)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "local" + n;
        return D.Files[id] = new FileRec(id, "AQAD" + n, $"{folder}/file_{n}.{ext}", data, Int(16), Int(20));
    }

    /// <summary>A square PNG of two colours split on the diagonal, the colours derived from the seed.</summary>
    public static byte[] MakePng(long seed, int size)
    {
        var a = new byte[3];
        new Random((int)(seed ^ (seed >> 32))).NextBytes(a);
        byte[] b = [(byte)~a[0], (byte)~a[1], (byte)~a[2]];
        int row = size * 3 + 1;
        var raw = new byte[size * row];   // each row: filter byte 0, then RGB pixels
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) (x > y ? a : b).CopyTo(raw, y * row + 1 + x * 3);
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk("IHDR", [.. BigEndian(size), .. BigEndian(size), 8, 2, 0, 0, 0]);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();

        static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
        void Chunk(string type, byte[] data)
        {
            byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
            uint crc = 0xFFFFFFFF;
            foreach (var x in body)
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            png.Write([.. BigEndian(data.Length), .. body, .. BigEndian((int)~crc)]);
        }
    }
}

static class Extensions
{
    public static T Also<T>(this T value, Action<T> act) { act(value); return value; }
}
