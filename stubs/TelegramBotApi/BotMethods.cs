// Local stand-in for the Telegram Bot API: the Bot API methods, each working on the in-memory
// state and answering with the objects and error descriptions the real Bot API uses.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApi;

sealed class BotMethods(State s)
{
    /// <summary>The methods, run under the state lock (getUpdates waits, so Program.cs serves it).</summary>
    public Dictionary<string, Func<Req, JsonNode?>> Table() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["getMe"] = _ => s.BotUser(),
        ["logOut"] = _ => true,
        ["close"] = _ => true,
        ["deleteWebhook"] = r => { if (r.Bool("drop_pending_updates")) s.D.Updates.Clear(); return true; },
        ["getWebhookInfo"] = _ => new JsonObject { ["url"] = "", ["has_custom_certificate"] = false, ["pending_update_count"] = s.D.Updates.Count },
        ["sendMessage"] = SendMessage,
        ["sendPhoto"] = SendPhoto,
        ["sendLocation"] = SendLocation,
        ["editMessageText"] = EditMessageText,
        ["deleteMessage"] = DeleteMessage,
        ["sendChatAction"] = r => { s.SendTarget(r); return true; },
        ["answerCallbackQuery"] = r => Answer(s.D.Callbacks, r, "callback_query_id", ["text", "show_alert", "url", "cache_time"]),
        ["answerInlineQuery"] = AnswerInlineQuery,
        ["getChat"] = r => s.ChatFullInfo(s.ChatOrFail(r)),
        ["getChatAdministrators"] = r => new JsonArray([.. s.AllMembers(Group(r)).Where(kv => kv.Value.Status is "creator" or "administrator")
            .OrderBy(kv => kv.Value.Status == "creator" ? 0 : 1).Select(kv => s.MemberJson(kv.Value, kv.Key))]),
        ["getChatMember"] = r =>
        {
            var (c, userId) = (s.ChatOrFail(r), r.Need("user_id"));
            s.UserOrFail(userId);
            return s.MemberJson(c.IsGroup ? s.MemberOf(c, userId) : userId == c.Id || userId == s.BotId ? new Member() : null, userId);
        },
        ["getChatMemberCount"] = r => s.ChatOrFail(r) is { IsGroup: true } c ? s.AllMembers(c).Count(kv => State.InChat(kv.Value)) : 2,
        ["promoteChatMember"] = PromoteChatMember,
        ["restrictChatMember"] = RestrictChatMember,
        ["setChatAdministratorCustomTitle"] = SetCustomTitle,
        ["getUserProfilePhotos"] = GetUserProfilePhotos,
        ["getFile"] = r => s.D.Files.GetValueOrDefault(r.Str("file_id") ?? "") is { } f
            ? new JsonObject { ["file_id"] = f.Id, ["file_unique_id"] = f.UniqueId, ["file_size"] = f.Data.Length, ["file_path"] = f.Path }
            : throw ApiError.Bad("invalid file_id"),
        ["setMyCommands"] = SetMyCommands,
        ["getMyCommands"] = r => s.D.Commands.GetValueOrDefault(CommandsKey(r))?["commands"]?.DeepClone() ?? new JsonArray(),
        ["deleteMyCommands"] = r => s.D.Commands.Remove(CommandsKey(r)) || true,
        ["setMyName"] = r => SetText(s.D.Names, r, "name", 64),
        ["getMyName"] = r => new JsonObject { ["name"] = Localized(s.D.Names, r) ?? s.BotName },
        ["setMyDescription"] = r => SetText(s.D.Descriptions, r, "description", 512),
        ["getMyDescription"] = r => new JsonObject { ["description"] = Localized(s.D.Descriptions, r) ?? "" },
        ["setMyShortDescription"] = r => SetText(s.D.ShortDescriptions, r, "short_description", 120),
        ["getMyShortDescription"] = r => new JsonObject { ["short_description"] = Localized(s.D.ShortDescriptions, r) ?? "" },
        ["setMyDefaultAdministratorRights"] = r => { s.D.DefaultAdminRights[r.Bool("for_channels") ? 1 : 0] = (JsonObject?)r.Obj("rights")?.DeepClone(); return true; },
        ["getMyDefaultAdministratorRights"] = r => s.D.DefaultAdminRights[r.Bool("for_channels") ? 1 : 0]?.DeepClone() ?? State.Flags(State.AdminKeys, false),
    };

    // ---- sending and editing ----

    /// <summary>Stores and logs a message of the bot: the content plus thread, reply and keyboard from the request.</summary>
    JsonObject Send(string method, Chat c, Req r, JsonObject content)
    {
        if (r.Long("message_thread_id") is long thread) content["message_thread_id"] = thread;
        var rp = r.Obj("reply_parameters");
        if ((rp?["message_id"] is { } id ? (long)id : r.Long("reply_to_message_id")) is long replyId)
        {
            if (State.FindMessage(c, replyId) is { } target) content["reply_to_message"] = State.ReplyCopy(target);
            else if (!State.True(rp?["allow_sending_without_reply"]) && !r.Bool("allow_sending_without_reply")) throw ApiError.Bad("message to be replied not found");
        }
        // Telegram returns only inline keyboards in Message.reply_markup.
        if (r.Obj("reply_markup") is { } markup && markup.ContainsKey("inline_keyboard")) content["reply_markup"] = markup.DeepClone();
        if (r.Bool("protect_content")) content["has_protected_content"] = true;
        var msg = s.AddMessage(c, s.BotId, content);
        msg.Markup = r.Obj("reply_markup")?.DeepClone();
        s.Log(method, c.Id, msg.M);
        return (JsonObject)msg.M.DeepClone();
    }

    /// <summary>Text (or caption) and its entities into the content, as Telegram stores them.</summary>
    void Text(JsonObject content, Req r, string key, string entitiesKey, int max, string tooLong)
    {
        var (text, entities) = TextEntities.Format(r.Str(key) ?? "", r.Str("parse_mode"), r.Arr(entitiesKey), s.User);
        if (text.Length == 0) throw ApiError.Bad("message text is empty");
        if (text.Length > max) throw ApiError.Bad(tooLong);
        content[key] = text;
        if (entities != null) content[entitiesKey] = entities;
    }

    JsonNode SendMessage(Req r)
    {
        var (c, content) = (s.SendTarget(r), new JsonObject());
        Text(content, r, "text", "entities", 4096, "message is too long");
        return Send("sendMessage", c, r, content);
    }

    JsonNode SendPhoto(Req r)
    {
        var c = s.SendTarget(r);
        // An upload (a part named by "attach://<name>", or a part named photo), a known file_id, or a URL.
        var photo = r.Str("photo") ?? (r.Files.ContainsKey("photo") ? "attach://photo" : throw ApiError.Bad("there is no photo in the request"));
        FileRec file;
        if (photo.StartsWith("attach://") && r.Files.GetValueOrDefault(photo[9..]) is { Length: > 0 } upload)
        {
            using var ms = new MemoryStream();
            upload.CopyTo(ms);
            // Uploaded bytes are kept as given under a png path, whereas Telegram re-encodes
            // photos as JPEG.
            file = s.AddFile(ms.ToArray(), "photos", "png");
        }
        else if (s.D.Files.GetValueOrDefault(photo) is { } known) file = known;
        else if (Uri.TryCreate(photo, UriKind.Absolute, out var url) && url.Scheme is "http" or "https") file = s.AddFile([], "photos", "jpg");   // not fetched
        else throw ApiError.Bad("wrong file identifier/HTTP URL specified");
        // Always one size here; Telegram gives larger photos in several sizes.
        var content = new JsonObject { ["photo"] = new JsonArray(file.PhotoSize()) };
        if (!string.IsNullOrEmpty(r.Str("caption"))) Text(content, r, "caption", "caption_entities", 1024, "message caption is too long");
        return Send("sendPhoto", c, r, content).Also(_ => s.D.Sent[^1]["photo"] = photo.StartsWith("attach://") ? file.Id : photo);
    }

    JsonNode SendLocation(Req r)
    {
        var c = s.SendTarget(r);
        double lat = r.Dbl("latitude") ?? throw ApiError.Bad("latitude is empty"), lon = r.Dbl("longitude") ?? throw ApiError.Bad("longitude is empty");
        if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) throw ApiError.Bad("wrong latitude or longitude");
        var location = new JsonObject { ["latitude"] = lat, ["longitude"] = lon };
        if (r.Dbl("horizontal_accuracy") is double acc) location["horizontal_accuracy"] = Math.Min(acc, 1500);
        return Send("sendLocation", c, r, new JsonObject { ["location"] = location });
    }

    JsonNode EditMessageText(Req r)
    {
        if (r.Str("inline_message_id") != null) throw ApiError.Bad("inline messages are not kept by this local stand-in");
        var c = s.ChatOrFail(r);
        var msg = State.FindMessage(c, r.Need("message_id")) ?? throw ApiError.Bad("message to edit not found");
        if (!msg.ByBot) throw ApiError.Bad("message can't be edited");
        if (msg.M["text"] == null) throw ApiError.Bad("there is no text in the message to edit");
        var content = new JsonObject();
        Text(content, r, "text", "entities", 4096, "message is too long");
        // Telegram removes the inline keyboard when an edit does not repeat it.
        if (r.Obj("reply_markup") is { } m && m.ContainsKey("inline_keyboard")) content["reply_markup"] = m.DeepClone();
        if (new[] { "text", "entities", "reply_markup" }.All(k => JsonNode.DeepEquals(msg.M[k], content[k])))
            throw ApiError.Bad("message is not modified: specified new message content and reply markup are exactly the same as a current content and reply markup of the message");
        msg.History.Add((JsonObject)msg.M.DeepClone());
        foreach (var k in new[] { "text", "entities", "reply_markup" }) if (content[k] is { } v) msg.M[k] = v.DeepClone(); else msg.M.Remove(k);
        (msg.M["edit_date"], msg.Edited, msg.Markup) = (State.Now, true, r.Obj("reply_markup")?.DeepClone());
        s.Log("editMessageText", c.Id, msg.M);
        return msg.M.DeepClone();
    }

    JsonNode DeleteMessage(Req r)
    {
        var c = s.ChatOrFail(r);
        var msg = State.FindMessage(c, r.Need("message_id")) ?? throw ApiError.Bad("message to delete not found");
        if (c.IsGroup && !msg.ByBot && !s.BotIsAdminWith(c, "can_delete_messages")) throw ApiError.Bad("message can't be deleted");
        // No age limit here; Telegram refuses to delete messages older than 48 hours.
        msg.Deleted = true;
        s.Log("deleteMessage", c.Id, null, (int)msg.M["message_id"]!);
        return true;
    }

    // ---- callback and inline queries ----

    static JsonNode Answer(Dictionary<string, JsonObject> store, Req r, string idKey, string[] keep)
    {
        var rec = store.GetValueOrDefault(r.Str(idKey) ?? "");
        // Only a repeated answer is refused here; Telegram also refuses an answer that comes after
        // the query's timeout.
        if (rec == null || State.True(rec["answered"])) throw ApiError.Bad("query is too old and response timeout expired or query ID is invalid");
        var answer = new JsonObject();
        foreach (var k in keep) if (r.P[k] is { } v) answer[k] = v.DeepClone();
        (rec["answered"], rec["answer"]) = (true, answer);
        return true;
    }

    JsonNode AnswerInlineQuery(Req r)
    {
        var results = r.Arr("results") ?? throw ApiError.Bad("results is empty");
        if (results.Count > 50) throw ApiError.Bad("RESULTS_TOO_MUCH");
        var ids = new HashSet<string>();
        foreach (var item in results)
        {
            var id = item?["id"]?.ToString();
            if (item?["type"] == null || string.IsNullOrEmpty(id) || id.Length > 64) throw ApiError.Bad("RESULT_ID_INVALID");
            if (!ids.Add(id)) throw ApiError.Bad("RESULT_ID_DUPLICATE");
        }
        if (r.Str("next_offset") is { Length: > 64 }) throw ApiError.Bad("NEXT_OFFSET_INVALID");
        return Answer(s.D.Inline, r, "inline_query_id", ["results", "next_offset", "button", "cache_time", "is_personal"]);
    }

    // ---- chats and members ----

    Chat Group(Req r, bool supergroupOnly = false)
    {
        var c = s.ChatOrFail(r);
        if (!c.IsGroup) throw ApiError.Bad("there are no administrators in the private chat");
        return supergroupOnly && c.Type != "supergroup" ? throw ApiError.Bad("method is available only for supergroups") : c;
    }

    /// <summary>The member the bot changes, when the bot holds the right and the member is not out of its reach.</summary>
    (Member, long) Target(Chat c, Req r, string right, string notEnough)
    {
        if (!s.BotIsAdminWith(c, right)) throw ApiError.Bad(notEnough);
        var userId = r.Need("user_id");
        s.UserOrFail(userId);
        var m = s.MemberOf(c, userId) ?? new Member { Status = "left" };
        if (m.Status == "creator") throw ApiError.Bad("can't remove chat owner");
        if (m.Status == "administrator" && !m.Editable) throw ApiError.Bad("user is an administrator of the chat");
        return (m, userId);
    }

    JsonNode PromoteChatMember(Req r)
    {
        var c = Group(r);
        var (m, userId) = Target(c, r, "can_promote_members", "not enough rights");
        if (!State.InChat(m)) throw ApiError.Bad("USER_NOT_PARTICIPANT");
        var rights = new JsonObject(State.AdminKeys.Select(k => KeyValuePair.Create(k, (JsonNode?)r.Bool(k))));
        if (State.AdminKeys.Any(r.Bool) && m.Status != "administrator" && s.AllMembers(c).Count(x => x.Value.Status == "administrator") >= c.MaxAdmins)
            throw ApiError.Bad("ADMINS_TOO_MUCH");
        // Any requested right is granted here, whereas Telegram lets a bot grant only rights it
        // holds itself.
        s.SetMemberOf(c, userId, State.AdminKeys.Any(r.Bool)   // all rights false demotes
            ? new Member { Status = "administrator", Rights = rights, Editable = true, Title = m.Title }
            : new Member());
        return true;
    }

    JsonNode RestrictChatMember(Req r)
    {
        var c = Group(r, supergroupOnly: true);
        var (m, userId) = Target(c, r, "can_restrict_members", "not enough rights to restrict/unrestrict chat member");
        var given = r.Obj("permissions") ?? throw ApiError.Bad("permissions is empty");
        var perms = new JsonObject(State.PermissionKeys.Select(k => KeyValuePair.Create(k, (JsonNode?)State.True(given[k]))));
        // As permissive as the chat's defaults: an ordinary member again (an administrator loses the rights).
        bool full = State.PermissionKeys.All(k => !State.True(c.Permissions[k]) || State.True(perms[k]));
        s.SetMemberOf(c, userId, new Member { Status = full ? (State.InChat(m) ? "member" : "left") : "restricted", Permissions = full ? null : perms });
        return true;
    }

    JsonNode SetCustomTitle(Req r)
    {
        var c = Group(r, supergroupOnly: true);
        var userId = r.Need("user_id");
        s.UserOrFail(userId);
        var title = r.Str("custom_title") ?? "";
        if (title.Length > 16) throw ApiError.Bad("ADMIN_RANK_INVALID");
        var m = s.MemberOf(c, userId);
        if (m?.Status != "administrator") throw ApiError.Bad("user is not an administrator");
        if (!s.BotIsAdminWith(c, "can_promote_members") || !m.Editable) throw ApiError.Bad("not enough rights to change custom title of the user");
        m.Title = title.Length == 0 ? null : title;
        return true;
    }

    JsonNode GetUserProfilePhotos(Req r)
    {
        var userId = r.Need("user_id");
        s.UserOrFail(userId);
        var photos = s.D.ProfilePhotos.GetValueOrDefault(userId) ?? [];
        var page = photos.Skip((int)Math.Max(0, r.Long("offset") ?? 0)).Take((int)Math.Clamp(r.Long("limit") ?? 100, 1, 100));
        return new JsonObject
        {
            ["total_count"] = photos.Count,
            ["photos"] = new JsonArray([.. page.Select(sizes => new JsonArray([.. sizes.Select(id => s.D.Files[id].PhotoSize())]))])
        };
    }

    // ---- the bot's own settings ----

    static string CommandsKey(Req r) => (r.Obj("scope")?.ToJsonString() ?? "{\"type\":\"default\"}") + "|" + r.Str("language_code");

    JsonNode SetMyCommands(Req r)
    {
        var commands = r.Arr("commands") ?? throw ApiError.Bad("commands is empty");
        if (commands.Count > 100) throw ApiError.Bad("BOT_COMMANDS_TOO_MUCH");
        if (commands.Any(cmd => !Regex.IsMatch(cmd?["command"]?.ToString() ?? "", "^[a-z0-9_]{1,32}$"))) throw ApiError.Bad("BOT_COMMAND_INVALID");
        if (commands.Any(cmd => cmd?["description"]?.ToString() is not { Length: >= 1 and <= 256 })) throw ApiError.Bad("BOT_COMMAND_DESCRIPTION_INVALID");
        s.D.Commands[CommandsKey(r)] = new JsonObject
        {
            ["scope"] = r.Obj("scope")?.DeepClone() ?? new JsonObject { ["type"] = "default" },
            ["language_code"] = r.Str("language_code") ?? "", ["commands"] = commands.DeepClone()
        };
        return true;
    }

    static JsonNode SetText(Dictionary<string, string> store, Req r, string key, int max)
    {
        var (text, lang) = (r.Str(key), r.Str("language_code") ?? "");
        if (text?.Length > max) throw ApiError.Bad($"{key} is too long");
        if (string.IsNullOrEmpty(text)) store.Remove(lang); else store[lang] = text;
        return true;
    }

    static string? Localized(Dictionary<string, string> store, Req r) => store.GetValueOrDefault(r.Str("language_code") ?? "") ?? store.GetValueOrDefault("");
}
