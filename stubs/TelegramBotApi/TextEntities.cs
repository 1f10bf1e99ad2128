// Local stand-in for the Telegram Bot API: message entities as Telegram computes them — the HTML
// parse mode for the bot's texts and the automatic bot_command / mention / url entities.
// Offsets and lengths are in UTF-16 code units, as C# strings are.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TelegramBotApi;

static partial class TextEntities
{
    /// <summary>
    /// Only bot commands, mentions and links are found automatically in this stub; Telegram also
    /// marks hashtags, cashtags, e-mail addresses and phone numbers by itself.
    /// </summary>
    [GeneratedRegex(@"(?<!\S)/[A-Za-z0-9_]{1,64}(?:@[A-Za-z][A-Za-z0-9_]{2,31})?(?![A-Za-z0-9_@])")] private static partial Regex Command();
    [GeneratedRegex(@"(?<![\w@/])@[A-Za-z][A-Za-z0-9_]{3,31}(?![A-Za-z0-9_])")] private static partial Regex Mention();
    [GeneratedRegex(@"(?<!\S)https?://[^\s<>""]+")] private static partial Regex Url();
    [GeneratedRegex(@"\G&(lt|gt|amp|quot|#[0-9]{1,7}|#x[0-9a-fA-F]{1,6});")] private static partial Regex CharRef();
    [GeneratedRegex(@"^([A-Za-z][\w-]*)(.*)$", RegexOptions.Singleline)] private static partial Regex StartTag();
    [GeneratedRegex(@"([\w-]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""']+)))?")] private static partial Regex Attribute();

    static int Off(JsonObject e) => (int)e["offset"]!;
    static int Len(JsonObject e) => (int)e["length"]!;

    /// <summary>The entities Telegram finds by itself: bot commands at a word start, @mentions, links.</summary>
    public static List<JsonObject> Auto(string text) =>
        [.. new[] { ("bot_command", Command()), ("mention", Mention()), ("url", Url()) }.SelectMany(p => p.Item2.Matches(text)
            .Select(m => new JsonObject { ["type"] = p.Item1, ["offset"] = m.Index, ["length"] = m.Length }))];

    public static JsonArray? Sorted(IEnumerable<JsonObject> entities) =>
        new JsonArray([.. entities.OrderBy(Off).ThenByDescending(Len)]) is { Count: > 0 } a ? a : null;

    /// <summary>
    /// Text and entities of a bot's text after parse_mode, as Telegram stores them: the HTML tags
    /// become entities, the text is trimmed, and the automatic entities are added.
    /// </summary>
    public static (string Text, JsonArray? Entities) Format(string raw, string? parseMode, JsonArray? given, Func<long, JsonObject?> user)
    {
        // Only HTML is parsed here: Markdown and MarkdownV2, which the Bot API accepts as parse
        // modes, get a 400 error in this stub.
        var (text, ents) = parseMode?.ToLowerInvariant() switch
        {
            null or "" => (raw, given?.Select(e => (JsonObject)e!.DeepClone()).ToList() ?? []),
            "html" => Html(raw, user),
            _ => throw ApiError.Bad($"unsupported parse_mode \"{parseMode}\" (this local stand-in parses only HTML)")
        };
        // Telegram drops leading and trailing white space and moves the entities with the text.
        int lead = text.Length - text.TrimStart().Length;
        text = text.Trim();
        var kept = new List<JsonObject>();
        foreach (var e in ents)
        {
            int start = Math.Max(0, Off(e) - lead), end = Math.Min(text.Length, Off(e) - lead + Len(e));
            if (end > start) kept.Add(e.Also(x => (x["offset"], x["length"]) = (start, end - start)));
        }
        // Automatic entities are not added inside code, pre or links.
        var opaque = kept.Where(e => (string)e["type"]! is "code" or "pre" or "text_link" or "text_mention").ToList();
        kept.AddRange(Auto(text).Where(a => !opaque.Any(o => Off(a) < Off(o) + Len(o) && Off(o) < Off(a) + Len(a))));
        return (text, Sorted(kept));
    }

    /// <summary>Telegram's HTML parse mode: its tags, the four named character references and numeric ones.</summary>
    public static (string, List<JsonObject>) Html(string html, Func<long, JsonObject?> user)
    {
        var sb = new StringBuilder();
        var open = new Stack<(string Tag, int Start, JsonObject? Entity)>();
        var result = new List<JsonObject>();
        string At(int pos) => $"at byte offset {Encoding.UTF8.GetByteCount(html.AsSpan(0, pos))}";
        ApiError Fail(string what) => ApiError.Bad("can't parse entities: " + what);
        for (int i = 0; i < html.Length;)
        {
            if (html[i] == '&' && CharRef().Match(html, i) is { Success: true } cr)
            {
                var name = cr.Groups[1].Value;
                sb.Append(name switch
                {
                    "lt" => "<", "gt" => ">", "amp" => "&", "quot" => "\"",
                    _ => char.ConvertFromUtf32(name[1] == 'x' ? Convert.ToInt32(name[2..], 16) : int.Parse(name[1..]))
                });
                i += cr.Length;
                continue;
            }
            if (html[i] != '<') { sb.Append(html[i++]); continue; }
            int end = html.IndexOf('>', i);
            if (end < 0) throw Fail($"Unclosed start tag {At(i)}");
            var inner = html[(i + 1)..end];
            if (inner.StartsWith('/'))
            {
                var name = inner[1..].Trim().ToLowerInvariant();
                if (!open.TryPop(out var o)) throw Fail($"Unexpected end tag {At(i)}");
                if (o.Tag != name) throw Fail($"Unmatched end tag {At(i)}, expected \"</{o.Tag}>\", found \"</{name}>\"");
                if (o.Entity != null && sb.Length > o.Start) result.Add(o.Entity.Also(e => (e["offset"], e["length"]) = (o.Start, sb.Length - o.Start)));
            }
            else
            {
                var tm = StartTag().Match(inner);
                var tag = tm.Success ? tm.Groups[1].Value.ToLowerInvariant() : throw Fail($"Unsupported start tag \"{inner}\" {At(i)}");
                var attrs = new Dictionary<string, string>();
                foreach (Match a in Attribute().Matches(tm.Groups[2].Value))
                    attrs[a.Groups[1].Value.ToLowerInvariant()] = a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value;
                var cls = attrs.GetValueOrDefault("class") ?? "";
                JsonObject T(string type) => new() { ["type"] = type };
                JsonObject? entity = null;
                // <pre><code class="language-x"> gives the pre entity its language.
                if (tag == "code" && open.TryPeek(out var pre) && pre.Tag == "pre" && cls.StartsWith("language-")) pre.Entity!["language"] = cls[9..];
                else entity = tag switch
                {
                    "b" or "strong" => T("bold"),
                    "i" or "em" => T("italic"),
                    "u" or "ins" => T("underline"),
                    "s" or "strike" or "del" => T("strikethrough"),
                    "tg-spoiler" => T("spoiler"),
                    "span" when cls == "tg-spoiler" => T("spoiler"),
                    "pre" => T("pre"),
                    "code" => T("code"),
                    "blockquote" => T(attrs.ContainsKey("expandable") ? "expandable_blockquote" : "blockquote"),
                    "tg-emoji" when attrs.TryGetValue("emoji-id", out var emoji) => new JsonObject { ["type"] = "custom_emoji", ["custom_emoji_id"] = emoji },
                    "a" when string.IsNullOrEmpty(attrs.GetValueOrDefault("href")) => null,
                    "a" when Regex.Match(attrs["href"], @"^tg://user\?id=(\d+)$") is { Success: true } mm && user(long.Parse(mm.Groups[1].Value)) is { } u
                        => new JsonObject { ["type"] = "text_mention", ["user"] = u },
                    "a" => new JsonObject { ["type"] = "text_link", ["url"] = attrs["href"] },
                    _ => throw Fail($"Unsupported start tag \"{tag}\" {At(i)}")
                };
                open.Push((tag, sb.Length, entity));
            }
            i = end + 1;
        }
        return open.Count > 0 ? throw Fail($"Can't find end tag corresponding to start tag \"{open.Peek().Tag}\"") : (sb.ToString(), result);
    }
}
