/*
 * Loads an RTTF tournament into an ExternalTournament. LoadAsync turns any accepted link into a
 * tournament id, fetches the canonical tournament page through AbstractRttfProvider, and reads the
 * name and date from its header. Only when the results tab is active does it mark the tournament
 * completed, fetch the separate games page for that id, and read the games and per-player ratings;
 * otherwise it returns NotFinished with no games. Scraping rests on fixed CSS selectors and column
 * positions, and every rating read from the site goes through IRatingConverter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Microsoft.Extensions.Logging;
using ALDENO.Exceptions;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Types;

namespace ALDENO.ExternalRatings
{
    public class RttfTournaments : IExternalTournamentProvider
    {
        private readonly ILogger<RttfTournaments> _logger;
        private readonly IRatingConverter         _ratingConverter;
        private readonly AbstractRttfProvider  _rttfProvider;

        public RttfTournaments(ILogger<RttfTournaments> _logger, IRatingConverter _ratingConverter, AbstractRttfProvider _rttfProvider)
        {
            this._logger = _logger;
            this._ratingConverter = _ratingConverter;
            this._rttfProvider = _rttfProvider;
        }

        public async Task<ExternalTournament> LoadAsync(Uri uri, CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Loading tournament {uri}");

            // An unrecognised link throws ArgumentException before any request. The page is
            // fetched from a URI rebuilt from the id, so every accepted link form reaches the same
            // address, which is also what the result stores.
            int tournamentId = GetTournamentId(uri);
            Uri tournamentUri = CreateTournamentUri(tournamentId);

            IHtmlDocument document;
            try
            {
                document = await _rttfProvider.GetAuthenticatedPageAsync(tournamentUri, cancellationToken);
            }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                // The site answers 404 for a tournament id that does not exist.
                throw new TournamentNotFoundException(tournamentId);
            }

            // The date is read first because LoadGamesAsync uses it as the fallback for games
            // whose own date cell doesn't parse.
            DateTime date = ExtractDate(document);

            var tournament = new ExternalTournament
             {
                 Uri = tournamentUri,
                 Name = ExtractName(document),
                 Date = date,
             };

            if (!IsTournamentFinished(document))
            {
                tournament.Status = TournamentStatus.NotFinished;
                return tournament;
            }

            tournament.Status = TournamentStatus.Completed;
            tournament.Games = await LoadGamesAsync(tournamentId, date, cancellationToken);
            tournament.PlayerRatings = ExtractPlayers(document);

            return tournament;
        }

        /// <summary>
        /// A tournament counts as finished only when the tab with data-tab 'tour-results' carries
        /// the 'act' class; a missing tab counts as not finished.
        /// </summary>
        private static bool IsTournamentFinished(IHtmlDocument document)
        {
            return document.QuerySelector("#tabs > li.act[data-tab='tour-results']") != null;
        }

        /// <summary>
        /// Maps each user id in the results table to its converted rating. The hand type in the
        /// link is ignored here, and Dictionary.Add throws ArgumentException if two rows yield the
        /// same id.
        /// </summary>
        private Dictionary<int, int> ExtractPlayers(IHtmlDocument document)
        {
            IHtmlCollection<IElement> nodes = document.QuerySelectorAll("body > div.wrapper > main > section.tour-results > table > tbody > tr");
            var dictionary = new Dictionary<int, int>(nodes.Length);

            foreach (IElement node in nodes)
            {
                int rttfId = ExtractRttfUserId(node);
                int rating = ExtractRating(node);

                dictionary.Add(rttfId, _ratingConverter.Convert(rating));
            }

            return dictionary;
        }

        private static int ExtractRating(IElement node)
        {
            // A missing cell throws NullReferenceException through the null-forgiving access, and
            // non-numeric text makes int.Parse throw FormatException.
            return int.Parse(node.QuerySelector("td:nth-child(4) > dfn")!.TextContent);
        }

        private static int ExtractRttfUserId(IElement node)
        {
            IElement userLinkElement = node.QuerySelector("td:nth-child(2) > a")!;
            string userLink = userLinkElement.GetAttribute("href")!;
            (int userId, _) = ParseUserLink(userLink);

            return userId;
        }

        /// <summary>
        /// Метод возвращает id пользователя из ссылки на него.
        /// Возвращаемым значением является кортеж из двух элементов:
        /// 1. int Id
        /// 2. HandType
        /// </summary>
        internal static (int, HandType) ParseUserLink(string link)
        {
            HandType handType = HandType.Main;
            // The weak-hand form must be tried first, because 'players/42?type=h' does not end in
            // digits and only this pattern can match it; it yields (42, Weak).
            var      leftHandPlayerRegex = new Regex(@"players/(\d+)\?type=(h)$");
            Match    playerMatch = leftHandPlayerRegex.Match(link);

            if (playerMatch.Success)
            {
                if (playerMatch.Groups[2].Value == "h")
                {
                    handType = HandType.Weak;
                }
            }
            else
            {
                // The plain form 'players/42' yields (42, Main); any other ending, such as
                // '?type=x', throws ArgumentException.
                var mainHandPlayerRegex = new Regex(@"players/(\d+)$");
                playerMatch = mainHandPlayerRegex.Match(link);

                if (!playerMatch.Success)
                {
                    throw new ArgumentException($"User link {link} does not match the expected format.");
                }
            }

            // Group 1 holds only digits, but int.Parse still throws OverflowException for an id
            // above int.MaxValue.
            int userId = int.Parse(playerMatch.Groups[1].Value);

            return (userId, handType);
        }

        private async Task<IEnumerable<RttfGame>> LoadGamesAsync(int tournamentId, DateTime tournamentDate, CancellationToken cancellationToken)
        {
            Uri         uri      = CreateGamesUri(tournamentId);
            IHtmlDocument   document = await _rttfProvider.GetAuthenticatedPageAsync(uri, cancellationToken);
            IHtmlCollection<IElement> nodes    = document.QuerySelectorAll("body > div.wrapper > main > section > table > tbody > tr");

            // The first table row is never read as a game, hence a capacity one below the row
            // count, guarded so an empty table gives 0 rather than -1.
            var games = new List<RttfGame>(nodes.Length == 0 ? 0 : nodes.Length - 1);

            foreach (IElement node in nodes.Skip(1))
            {
                int player1OriginalRating = ExtractPlayer1Rating(node);
                int player2OriginalRating = ExtractPlayer2Rating(node);

                // Each game keeps the rating as read and the converted one; a cell rating of 600
                // is stored as 600 and 1850.
                games.Add(new RttfGame
                          {
                              Date = ExtractGameDate(node, tournamentDate),
                              Comment = ExtractGameComment(node),
                              Player1Link = ExtractPlayer1Link(node),
                              Player1Name = ExtractPlayer1Name(node),
                              Player1OriginalRating = player1OriginalRating,
                              Player1Rating = _ratingConverter.Convert(player1OriginalRating),
                              Score = ExtractGameScore(node),
                              Player2Link = ExtractPlayer2Link(node),
                              Player2Name = ExtractPlayer2Name(node),
                              Player2OriginalRating = player2OriginalRating,
                              Player2Rating = _ratingConverter.Convert(player2OriginalRating),
                          });
            }

            // Games come back in reverse page order, so the last row on the page comes first.
            return games.AsEnumerable().Reverse();
        }

        /// <summary>
        /// Player 1 occupies the fourth column and player 2 the eighth; each cell holds a link,
        /// whose text is the name and whose href is the link, plus a dfn with the rating.
        /// </summary>
        private static int ExtractPlayer1Rating(IElement node)
        {
            return int.Parse(node.QuerySelector("td:nth-child(4) > dfn")!.TextContent);
        }

        private static int ExtractPlayer2Rating(IElement node)
        {
            return int.Parse(node.QuerySelector("td:nth-child(8) > dfn")!.TextContent);
        }

        private static string ExtractGameScore(IElement node)
        {
            return node.QuerySelector("td:nth-child(6)")!.TextContent;
        }

        private static string ExtractPlayer1Name(IElement node)
        {
            return RemoveHandDecorator(node.QuerySelector("TD:nth-child(4) > a")!.TextContent);
        }

        /// <summary>
        /// Only a ' (лев.)' suffix at the very end, preceded by one whitespace character, is
        /// removed, so 'Name (лев.)' becomes 'Name'.
        /// </summary>
        private static string RemoveHandDecorator(string name)
        {
            var regex = new Regex(@"\s\(лев\.\)$");

            return regex.Replace(name, "");
        }

        private static string ExtractPlayer1Link(IElement node)
        {
            return node.QuerySelector("td:nth-child(4) > a")!.GetAttribute("href")!;
        }

        private static string ExtractPlayer2Link(IElement node)
        {
            return node.QuerySelector("td:nth-child(8) > a")!.GetAttribute("href")!;
        }

        private static string ExtractPlayer2Name(IElement node)
        {
            return RemoveHandDecorator(node.QuerySelector("td:nth-child(8) > a")!.TextContent);
        }

        private static string ExtractGameComment(IElement node)
        {
            return node.QuerySelector("td:nth-child(3)")!.TextContent;
        }

        /// <summary>
        /// A date cell that doesn't parse under ru-RU rules falls back to the tournament date
        /// rather than failing the load.
        /// </summary>
        private static DateTime ExtractGameDate(IElement node, DateTime tournamentDate)
        {
            return DateTime.TryParse(node.QuerySelector("td:nth-child(1)")!.TextContent, new CultureInfo("ru-RU"), DateTimeStyles.None, out DateTime result)
                ? result
                : tournamentDate;
        }

        private static DateTime ExtractDate(IHtmlDocument document)
        {
            // The inner HTML is split on literal '<br>' and parts 0 and 2 are joined with a space,
            // so 'A<br>B<br>C' parses as 'A C'. Fewer than three parts throws
            // IndexOutOfRangeException, and unparsable text yields default(DateTime).
            string[] dateContent = document.QuerySelector("body > div.wrapper > main > section.tour-header > time")!.InnerHtml
                                           .Split("<br>");

            return DateTime.TryParse(dateContent[0] + " " + dateContent[2], new CultureInfo("ru-RU"), DateTimeStyles.None, out DateTime date)
                ? date
                : default;
        }

        private static string ExtractName(IHtmlDocument document)
        {
            IElement headerNode   = document.QuerySelector("body > div.wrapper > main > section.tour-header > h1")!;
            IElement dateNode     = headerNode.QuerySelector("var")!;

            // Removing the var element from the parsed header keeps its text out of the name and
            // changes the document itself. With var text 'X' and remaining text ' Cup', the result
            // is 'X: Cup'.
            headerNode.RemoveChild(dateNode);

            string   name         = headerNode.TextContent;

            return $"{dateNode.TextContent}:{name}";
        }


        /// <summary>
        /// Метод возвращает идентификатор турнира.
        /// Допустимые форматы ссылок на турнир:
        /// * https://rttf.ru/tournaments/2553
        /// * https://m.rttf.ru/tournaments/2553
        /// * https://rttf.ru/games/?tourID=1934
        /// and the same paths on the configured site (AbstractRttfProvider.BaseUri).
        /// </summary>
        internal static int GetTournamentId(Uri uri)
        {
            // The path pattern is matched against the URI without query or fragment, so
            // '.../tournaments/7/?ref=1' gives 7.
            var tourRegex = new Regex($@"{AbstractRttfProvider.SiteRootPattern}/tournaments/(\d+)/?$");
            Match tourMatch = tourRegex.Match(uri.GetLeftPart(UriPartial.Path));

            if (!tourMatch.Success)
            {
                // The games form is matched against the full URI, so tourID must end it:
                // '...?tourID=7' gives 7, while '...?tourID=7&x=1' throws ArgumentException.
                var gamesRegex = new Regex($@"{AbstractRttfProvider.SiteRootPattern}/games/\?tourID=(\d+)$");
                tourMatch = gamesRegex.Match(uri.AbsoluteUri);

                if (!tourMatch.Success)
                {
                    throw new ArgumentException($"Tournament link \"{uri}\" does not match the expected format.");
                }
            }

            return int.Parse(tourMatch.Groups[1].Value);
        }

        private static Uri CreateTournamentUri(int tournamentId)
        {
            // The id resolves as a relative reference, replacing whatever follows the last slash
            // of TournamentsUri.
            return new Uri(AbstractRttfProvider.TournamentsUri, $"{tournamentId}");
        }

        private static Uri CreateGamesUri(int tournamentId)
        {
            // A query-only reference keeps the GamesUri path and replaces its query, so id 7 gives
            // '?tourID=7'.
            return new Uri(AbstractRttfProvider.GamesUri, $"?tourID={tournamentId}");
        }
    }
}
