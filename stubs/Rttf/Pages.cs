// Local stand-in for the RTTF web site (rttf.ru): the HTML pages. The markup is exactly what the
// bot's parsers (src/ExternalRatings: RttfProvider, RttfProfiles, RttfTournaments) select, and
// little more; it is not a copy of the real site.
using System.Globalization;
using System.Text;
using static System.Net.WebUtility;

namespace Rttf;

public static class Pages
{
    private static readonly NumberFormatInfo Apostrophes = new() { NumberGroupSeparator = "'", NumberGroupSizes = [3] };
    private static readonly CultureInfo Ru = new("ru-RU");

    private static string Num(int n) => n.ToString("#,0", Apostrophes);
    private static string Day(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    private static string Stamp(DateTime d) => d.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>A profile link as the site writes it: relative, "?type=h" for the weak (left) hand.</summary>
    private static string PlayerHref(int id, bool weak) => weak ? $"players/{id}?type=h" : $"players/{id}";

    private static string PlayerName(Data data, int id, bool weak) =>
        HtmlEncode(data.FindPlayer(id)?.Name ?? $"Игрок {id}") + (weak ? " (лев.)" : "");

    private static int RatingOf(Data data, int id, bool weak) => data.FindPlayer(id)?.HandOf(weak)?.Rating ?? 0;

    /// <summary>Every page: the header holds div.user only for a logged-in session (RttfProvider checks it).</summary>
    public static string Layout(string title, string? user, string main) => $"""
        <!DOCTYPE html>
        <html lang="ru"><head><meta charset="utf-8"><title>{HtmlEncode(title)} (local RTTF stand-in)</title></head>
        <body>
        <header><div class="top-line"><a class="logo" href="/">RTTF</a>{(user is null ? "<a class=\"login\" href=\"/\">Вход</a>" : $"<div class=\"user\">{HtmlEncode(user)}</div>")}</div></header>
        <div class="wrapper"><main>
        {main}
        </main></div>
        </body></html>
        """;

    public static string Home(Data data) =>
        "<section class=\"home\"><h1>Рейтинг настольного тенниса (локальная копия)</h1><ul>" +
        string.Concat(data.TournamentList.OrderByDescending(t => t.When)
            .Select(t => $"<li><a href=\"tournaments/{t.Id}\">{Stamp(t.When)} {HtmlEncode(t.Name)}</a></li>")) +
        "</ul></section>";

    public static string NotFound(string what) => $"<section class=\"error\"><h1>404</h1><p>{HtmlEncode(what)} не найден</p></section>";

    /// <summary>
    /// RttfProfiles reads: section.player-info > h1; #tabs > li[data-tab=rat_s|rat_h] > dfn (the rating);
    /// section.rat_s|rat_h > section.player-stats > table > tbody > tr 2 and 3, cell 2 (tournaments,
    /// "games (wins-losses)"); section.rat_s|rat_h > section.player-results > a[href^='tournaments/']
    /// (the first is the latest tournament, its text starting with the date).
    /// </summary>
    public static string Profile(Data data, Player player)
    {
        var tabs = new StringBuilder();
        var sections = new StringBuilder();
        foreach (var (weak, code, label) in new[] { (false, "rat_s", "Рейтинг"), (true, "rat_h", "Левой рукой") })
        {
            var hand = player.HandOf(weak);
            if (hand is null) continue;

            var games = data.GamesOf(player.Id, weak).ToList();
            var played = games.Select(g => data.FindTournament(g.Game.Tournament)).OfType<Tournament>()
                              .DistinctBy(t => t.Id).OrderByDescending(t => t.When).ToList();
            int count = hand.Games ?? games.Count;
            int wins = hand.Wins ?? games.Count(g => Data.FirstWins(g.Game.Score) == g.First);

            tabs.Append($"<li data-tab=\"{code}\"{(weak ? "" : " class=\"act\"")}>{label} <dfn>{hand.Rating}</dfn></li>");
            sections.Append($"""
                <section class="{code}">
                <section class="player-stats"><table><tbody>
                <tr><td>Рейтинг</td><td>{hand.Rating}</td></tr>
                <tr><td>Турниров</td><td>{hand.Tournaments ?? played.Count}</td></tr>
                <tr><td>Игр (побед-поражений)</td><td>{Num(count)} ({Num(wins)}-{Num(count - wins)})</td></tr>
                </tbody></table></section>
                <section class="player-results">
                """);
            foreach (var t in played)
                sections.Append($"<a href=\"tournaments/{t.Id}\">{Stamp(t.When)} {HtmlEncode(t.Name)}</a>\n");
            if (played.Count == 0 && hand.LastTournament is DateTime last)
                sections.Append($"<a href=\"tournaments/\">{Stamp(last)}</a>\n");
            sections.Append("</section>\n</section>\n");
        }

        return $"""
            <section class="player-info"><h1>{HtmlEncode(player.Name)}</h1><p>ID {player.Id}</p></section>
            <ul id="tabs">{tabs}</ul>
            {sections}
            """;
    }

    /// <summary>
    /// RttfTournaments reads: section.tour-header > h1 (a var with the date, then the name) and
    /// > time ("date&lt;br&gt;weekday&lt;br&gt;time"); #tabs > li.act[data-tab='tour-results'] only when
    /// finished; section.tour-results > table > tbody > tr: cell 2 a profile link, cell 4 > dfn the rating.
    /// </summary>
    public static string Tournament(Data data, Tournament t)
    {
        var members = data.GameList.Where(g => g.Tournament == t.Id)
            .SelectMany(g => new[] { (Id: g.Player1, Weak: g.Weak1), (Id: g.Player2, Weak: g.Weak2) })
            .DistinctBy(m => m.Id)
            .OrderByDescending(m => RatingOf(data, m.Id, m.Weak))
            .ToList();

        var body = new StringBuilder($"""
            <section class="tour-header"><h1><var>{Day(t.When)}</var> {HtmlEncode(t.Name)}</h1><time>{Day(t.When)}<br>{t.When.ToString("dddd", Ru)}<br>{t.When:HH:mm}</time></section>

            """);
        if (t.Finished)
        {
            body.Append($"""<ul id="tabs"><li data-tab="tour-results" class="act">Результаты</li><li data-tab="tour-games"><a href="/games/?tourID={t.Id}">Игры</a></li></ul>""");
            body.Append("\n<section class=\"tour-results\"><table><tbody>\n");
            int place = 1;
            foreach (var m in members)
            {
                int games = data.GameList.Count(g => g.Tournament == t.Id && (g.Player1 == m.Id || g.Player2 == m.Id));
                body.Append($"<tr><td>{place++}</td><td><a href=\"{PlayerHref(m.Id, m.Weak)}\">{PlayerName(data, m.Id, m.Weak)}</a></td><td>{games}</td><td><dfn>{RatingOf(data, m.Id, m.Weak)}</dfn></td></tr>\n");
            }
            body.Append("</tbody></table></section>");
        }
        else
        {
            body.Append($"""<ul id="tabs"><li data-tab="tour-members" class="act">Участники</li><li data-tab="tour-games"><a href="/games/?tourID={t.Id}">Игры</a></li></ul>""");
            body.Append("\n<section class=\"tour-members\"><ul>\n");
            foreach (var m in members)
                body.Append($"<li><a href=\"{PlayerHref(m.Id, m.Weak)}\">{PlayerName(data, m.Id, m.Weak)}</a></li>\n");
            body.Append("</ul></section>");
        }
        return body.ToString();
    }

    /// <summary>
    /// RttfTournaments reads section > table > tbody > tr, skipping the first row, in reverse page
    /// order (so the page lists the data file's games last first): cell 1 the date, 3 the comment,
    /// 4 and 8 a profile link ("Name (лев.)" for the weak hand) and > dfn the rating, 6 the score.
    /// </summary>
    public static string Games(Data data, Tournament t)
    {
        var rows = new StringBuilder("<tr><th>Дата</th><th>Турнир</th><th>Комментарий</th><th>Игрок 1</th><th></th><th>Счёт</th><th></th><th>Игрок 2</th></tr>\n");
        foreach (var g in data.GameList.Where(g => g.Tournament == t.Id).Reverse())
        {
            bool first = Data.FirstWins(g.Score);
            rows.Append($"<tr><td>{Stamp(g.Date ?? t.When)}</td><td><a href=\"tournaments/{t.Id}\">{t.Id}</a></td><td>{HtmlEncode(g.Comment)}</td>" +
                        $"<td><a href=\"{PlayerHref(g.Player1, g.Weak1)}\">{PlayerName(data, g.Player1, g.Weak1)}</a> <dfn>{g.Rating1 ?? RatingOf(data, g.Player1, g.Weak1)}</dfn></td>" +
                        $"<td>{(first ? "W" : "L")}</td><td>{HtmlEncode(g.Score)}</td><td>{(first ? "L" : "W")}</td>" +
                        $"<td><a href=\"{PlayerHref(g.Player2, g.Weak2)}\">{PlayerName(data, g.Player2, g.Weak2)}</a> <dfn>{g.Rating2 ?? RatingOf(data, g.Player2, g.Weak2)}</dfn></td></tr>\n");
        }
        return $"<section class=\"games\"><h1>Игры: {HtmlEncode(t.Name)}</h1><table><tbody>\n{rows}</tbody></table></section>";
    }

    /// <summary>
    /// RttfProfiles reads #messages > div.last.new, an unread conversation whose onclick is
    /// "location='/messages/?userID=N';".
    /// </summary>
    public static string Conversations(Data data, Store store)
    {
        var rows = new StringBuilder();
        foreach (var user in data.MessageList.Select(m => m.User).Distinct())
        {
            var mine = data.MessageList.Select((m, i) => (m, i)).Where(x => x.m.User == user).ToList();
            bool unread = mine.Any(x => !store.IsRead(x.i, x.m));
            rows.Append($"<div class=\"last{(unread ? " new" : "")}\" onclick=\"location='/messages/?userID={user}';\"><div class=\"ava\">{PlayerName(data, user, false)}</div><div class=\"text\"><p>{HtmlEncode(mine[^1].m.Text)}</p></div></div>\n");
        }
        return $"<section class=\"messages\"><h1>Сообщения</h1><div id=\"messages\">\n{rows}</div></section>";
    }

    /// <summary>
    /// RttfProfiles reads #messages > div:not(.out), the text in div:nth-child(2) > div > p.
    /// </summary>
    public static string Conversation(Data data, int user) =>
        $"<section class=\"messages\"><h1>{PlayerName(data, user, false)}</h1><div id=\"messages\">\n" +
        string.Concat(data.MessageList.Where(m => m.User == user).Select(m =>
            $"<div class=\"msg{(m.Out ? " out" : "")}\"><div class=\"ava\">{(m.Out ? "Я" : PlayerName(data, user, false))}</div><div class=\"body\"><div><p>{HtmlEncode(m.Text)}</p></div></div></div>\n")) +
        "</div></section>";
}
