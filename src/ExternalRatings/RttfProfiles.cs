/*
 * Loads player profiles from the RTTF rating site and confirms that a local player owns an RTTF
 * account. A profile id or link is turned into a profile URI and fetched as an authenticated HTML
 * page through the injected provider. The page is then read with CSS selectors into a name and
 * per-hand rating figures, and fetch or scrape failures come back as a LoadProfileError value
 * instead of an exception. Confirmation reads private message threads: first the player's own
 * thread when an RTTF user id is known, then each thread matched by the new-message selector. Each
 * incoming message text goes to the repository, and a match loads the profile and imports ratings
 * for the confirmed player's hands.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Extensions.Logging;
using ALDENO.DataProviders.Abstractions;
using ALDENO.DataProviders.Models;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.ExternalRatings.Models;
using ALDENO.Extensions;
using ALDENO.Types;

namespace ALDENO.ExternalRatings
{
    public partial class RttfProfiles : IExternalProfileProvider
    {
        private ILogger<RttfProfiles> _logger;
        private IDbService _database;
        private IRttfRepository _rttfRepository;
        private IRatingConverter _ratingConverter;
        /// <summary>
        /// All page requests go through this instance, while links are built from the static URIs
        /// on AbstractRttfProvider.
        /// </summary>
        private AbstractRttfProvider _rttfProvider;

        public RttfProfiles(ILogger<RttfProfiles> _logger, IDbService _database, IRttfRepository _rttfRepository, IRatingConverter _ratingConverter, AbstractRttfProvider _rttfProvider)
        {
            this._logger = _logger;
            this._database = _database;
            this._rttfRepository = _rttfRepository;
            this._ratingConverter = _ratingConverter;
            this._rttfProvider = _rttfProvider;
        }

        /// <summary>
        /// The same name is passed as the rating source when ratings are imported in
        /// CheckConfirmationFromMessagesAsync.
        /// </summary>
        public string RatingSystemName => "RTTF";

        /// <summary>
        /// The link target comes from CreateProfileUri, so it matches the URI that
        /// TryLoadProfileAsync fetches for the same id.
        /// </summary>
        public string CreateProfileLink(int profileId, string name)
        {
            var uri = CreateProfileUri(profileId);
            return $"<a href=\"{uri}\">{name}</a>";
        }

        public async Task<(ExternalProfile? profile, LoadProfileError code)> TryLoadProfileAsync(int profileId, CancellationToken cancellationToken)
        {
            // The numeric id is turned into a full profile URL and sent through the string
            // overload, so both entry points share parsing, fetching and error mapping.
            var href = CreateProfileUri(profileId).AbsoluteUri;
            return await TryLoadProfileAsync(href, cancellationToken);
        }

        /// <summary>
        /// Accepts a bare number, a full profile link or a mobile-site link. An input that cannot
        /// be parsed gives IncorrectUri, a 404 gives IncorrectId, any other fetch failure gives
        /// UnavailableUri, and an exception while scraping gives ParsingError. The profile in the
        /// returned tuple is non-null only when the error is None.
        /// </summary>
        public async Task<(ExternalProfile? profile, LoadProfileError code)> TryLoadProfileAsync(string linkId, CancellationToken cancellationToken)
        {
            LoadProfileError error = LoadProfileError.None;
            ExternalProfile? profile = null;
            if (!TryParseProfileId(linkId, out var profileId))
            {
                error = LoadProfileError.IncorrectUri;
                return (profile, error);
            }

            var uri = CreateProfileUri(profileId);

            IHtmlDocument document;
            try
            {
                // The site answers 404 for an id that does not exist (HttpClient throws it as an
                // HttpRequestException), which is kept apart from a page that could not be reached.
                document = await _rttfProvider.GetAuthenticatedPageAsync(uri, cancellationToken);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Unable to locate RTTF profile id {id}", profileId);
                error = LoadProfileError.IncorrectId;
                return (profile, error);
            }
            catch (AggregateException aex)
            {
                // Flatten folds nested AggregateExceptions into one before its message is logged.
                _logger.LogWarning("Unable to get {url}: {error}", uri, aex.Flatten().Message);
                error = LoadProfileError.UnavailableUri;
                return (profile, error);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to get {url}: {error}", uri, ex.Message);
                error = LoadProfileError.UnavailableUri;
                return (profile, error);
            }

            // ParseProfileName throws when no name heading exists, and TryGetHandRating throws
            // when a rating tab is present but its statistics are not. Both cases end up here as
            // ParsingError.
            try
            {
                profile = new ExternalProfile
                {
                    Id = profileId,
                    Name = ParseProfileName(document),
                    RatingInfo = ParseRatingInfo(document),
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to get {url}: {error}", uri, ex.Message);
                error = LoadProfileError.ParsingError;
                // The document is disposed on both the failure path and the success path below.
                document.Dispose();
                return (profile, error);
            }

            document.Dispose();

            return (profile, error);
        }

        /// <summary>
        /// Only a confirmation found in the player's own thread changes the returned value. Threads
        /// with new messages are checked too, and their repository confirmations and rating imports
        /// take effect, but their results are discarded. Without any confirmation the input player
        /// is returned unchanged.
        /// </summary>
        public async Task<PlayerModel?> CheckConfirmationAsync(PlayerModel player, CancellationToken cancellationToken)
        {
            PlayerModel? updatedPlayer = null;

            if (player.RttfUserId != null)
            {
                // The cast is safe because of the null check above.
                var pmUri = CreateUserPmLink((int)player.RttfUserId);
                updatedPlayer = await CheckConfirmationFromMessagesAsync(pmUri, player, cancellationToken);
            }

            using var newMessagesDocument = await _rttfProvider.GetAuthenticatedPageAsync(AbstractRttfProvider.MessagesUri, cancellationToken);
            // Picks the thread entries that carry both the last and new classes, and each one is
            // opened through its onclick target.
            var newMessages = newMessagesDocument.QuerySelectorAll(@"#messages > div.last.new");
            foreach (var newMessage in newMessages)
            {
                var uri = ExtractUri(newMessage);
                if (uri == null)
                {
                    _logger.LogError("'onclick' attribute does not contain a valid relative URL. " +
                        $"HTML content: {newMessage.OuterHtml}.");
                    continue;
                }

                await CheckConfirmationFromMessagesAsync(uri, player, cancellationToken);
            }

            return updatedPlayer ?? player;
        }

        /// <summary>
        /// The RTTF user id is read back from the thread URI, and the thread's entries without the
        /// out class are checked in order. Each text is passed to the repository, and the first
        /// non-null confirmation ends the loop. The confirmed player is returned only when it is
        /// the same player that was passed in; otherwise null is returned.
        /// </summary>
        private async Task<PlayerModel?> CheckConfirmationFromMessagesAsync(Uri uri, PlayerModel player, CancellationToken cancellationToken)
        {
            PlayerModel? updatedPlayer = null;

            var rttfUserId = ExtractRttfUserId(uri);

            using var chatDocument = await _rttfProvider.GetAuthenticatedPageAsync(uri, cancellationToken);
            var messages = chatDocument.QuerySelectorAll(@"#messages > div:not(.out)");
                        
            foreach (var message in messages)
            {
                var messageParagraph = message.QuerySelector(@"div:nth-child(2) > div > p");
                if (messageParagraph is null)
                {
                    _logger.LogError($"Unable to load RTTF profile for {rttfUserId}: message not found.");
                    continue;
                }

                // Only word characters and spaces are kept, and the result is trimmed. For
                // example, "Code: ab-12!" becomes "Code ab12".
                string messageText = messageParagraph.Text();
                //Для простоты работы удаляем все символы, кроме букв, цифр, пробелов
                messageText = ExceptCharactersRegex().Replace(messageText, "")
                                   .Trim();
                
                // A non-null result is the player this text confirms, and it may differ from the
                // player passed in.
                var confirmedPlayer = await _rttfRepository.ConfirmRttfProfileAsync(rttfUserId, messageText, cancellationToken);
                if (confirmedPlayer != null)
                {
                    //Подтверждение есть, проставляем информацию об RTTF-рейтинге игрокам
                    (var rttfProfile, var rttfProfileLoadError) = await TryLoadProfileAsync(rttfUserId.ToString(), cancellationToken);
                    // A failed profile load is logged, and the loop moves on to the next message.
                    if (rttfProfile is null)
                    {
                        _logger.LogError($"Unable to load RTTF profile for {rttfUserId}: {rttfProfileLoadError}");
                        continue;
                    }

                    foreach (var handRttf in rttfProfile.RatingInfo)
                    {
                        var hand = await _database.GetOrCreatePlayerHandAsync(confirmedPlayer.Id, handRttf.Key, cancellationToken);
                        // A rating is imported only into a hand that is not yet qualified and only
                        // when the profile shows more than 5 tournaments. So 5 tournaments are
                        // skipped and 6 are imported. The converted rating, the games count, the
                        // raw RTTF rating and the profile URL are all stored.
                        if (hand.IsNotQualified() && handRttf.Value.Tournaments > 5)
                        {
                            await _database.ImportRatingAsync(hand.Id, _ratingConverter.Convert(handRttf.Value.Rating), handRttf.Value.Games, RatingSystemName, handRttf.Value.Rating, CreateProfileUri(rttfUserId).ToString());
                        }
                    }

                    // When the confirmation belongs to another player the loop still stops, but
                    // updatedPlayer stays null.
                    if (confirmedPlayer.Id != player.Id)
                        break;

                    updatedPlayer = confirmedPlayer;
                    break;
                }
            }
            return updatedPlayer;
        }

        /// <summary>
        /// The dictionary holds Main and/or Weak only for tabs that show a rating, and it is empty
        /// when neither tab does.
        /// </summary>
        private static Dictionary<HandType, ExternalRatingInfo> ParseRatingInfo(IHtmlDocument document)
        {
            var ratingInfo = new Dictionary<HandType, ExternalRatingInfo>();
            if (TryGetHandRating(document, HandType.Main, out var mainHand))
            {
                ratingInfo.Add(HandType.Main, mainHand);
            }
            if (TryGetHandRating(document, HandType.Weak, out var weakHand))
            {
                ratingInfo.Add(HandType.Weak, weakHand);
            }
            
            return ratingInfo;
        }

        [SuppressMessage("Reliability", "CA1031:Не перехватывать исключения общих типов", Justification = "Нет точек входа без аргументов :( [Workaround]")]
        private static bool TryGetHandRating(IHtmlDocument document, HandType handType, out ExternalRatingInfo? ratingInfo)
        {
            // The code selects both the rating tab and the statistics section class. Only Main and
            // Weak are mapped.
            var handCode = handType switch
            {
                HandType.Main => "rat_s",
                HandType.Weak => "rat_h",
                _ => throw new NotImplementedException(),
            };

            var ratingInfoNode = document.QuerySelector($@"#tabs > li[data-tab='{handCode}'] > dfn");
            // A missing or empty rating tab means the hand has no rating and is left out. Once a
            // rating exists, missing statistics below throw instead.
            if (string.IsNullOrEmpty(ratingInfoNode?.TextContent))
            {
                ratingInfo = null;
                return false;
            }
            // Text that is not an integer throws FormatException, which surfaces as ParsingError.
            var currentRating = int.Parse(ratingInfoNode.Text());

            // The tournament count is read from the second row and second cell of the stats table,
            // and the games text from the third row.
            var tournamentsInfoNode = document.QuerySelector($@"body > div.wrapper > main > section.{handCode} > section.player-stats > table > tbody > tr:nth-child(2) > td:nth-child(2)");
            if (tournamentsInfoNode is null || string.IsNullOrWhiteSpace(tournamentsInfoNode.TextContent))
            {
                throw new InvalidOperationException("Unable to find or parse tournaments information.");
            }
            var tournamentsCount = int.Parse(tournamentsInfoNode.Text());

            var gamesInfoNode = document.QuerySelector($@"body > div.wrapper > main > section.{handCode} > section.player-stats > table > tbody > tr:nth-child(3) > td:nth-child(2)");
            if (gamesInfoNode is null || string.IsNullOrWhiteSpace(gamesInfoNode.TextContent))
            {
                throw new InvalidOperationException("Unable to find or parse games information.");
            }

            // The games cell holds a total before '(' and wins after it up to '-'. For example,
            // with "1'234 (700-534)" the games count is 1234 and the wins are 700.
            var gamesPlayedCount = GetGamesCount(gamesInfoNode.Text());
            var gamesPlayedWonCount = GetWinsCount(gamesInfoNode.Text());
            // The text of the first link to tournaments/ in the results section is used, and the
            // page counts as unparseable when that link is absent.
            var latestTournamentDate = GetLatestTournamentDate((document.QuerySelector($@"body > div.wrapper > main > section.{handCode} > section.player-results > a[href^='tournaments/']") ?? throw new InvalidOperationException("Unable to find the latest tournament information.")).Text());

            ratingInfo = new ExternalRatingInfo
            {
                Rating = currentRating,
                Games = gamesPlayedCount,
                Wins = gamesPlayedWonCount,
                Tournaments = tournamentsCount,
                LatestTournamentDate = latestTournamentDate
            };

            return true;
        }

        /// <summary>
        /// Tries the first two space-separated tokens together under ru-RU, for example a date
        /// followed by a time. It then tries the first token alone. When neither parses,
        /// default(DateTime) is returned, which is DateTime.MinValue.
        /// </summary>
        private static DateTime GetLatestTournamentDate(string latestTournamentInfo)
        {
            var parts = latestTournamentInfo.Split(' ');
            if (DateTime.TryParse(string.Join(' ', parts.Take(2)), new System.Globalization.CultureInfo("ru-RU"), out var result))
            {
                return result;
            }
            else
            {
                var date = parts[0];
                if (DateTime.TryParse(date, new System.Globalization.CultureInfo("ru-RU"), out result))
                {
                    return result;
                }
            }
            return default;
        }

        /// <summary>
        /// Text after the first '(' is cut at the first '-' and the apostrophe group separators are
        /// removed. Without a '(' the index 1 is out of range and an exception is thrown.
        /// </summary>
        internal static int GetWinsCount(string gamesInfo)
        {
            return int.Parse(gamesInfo.Split('(')[1].Split("-")[0].Replace("'", ""));
        }

        /// <summary>
        /// Everything before the first '(' is parsed after the apostrophes are removed, and
        /// int.Parse accepts the trailing space left by the split.
        /// </summary>
        internal static int GetGamesCount(string gamesInfo)
        {
            return int.Parse(gamesInfo.Split('(')[0].Replace("'", ""));
        }

        /// <summary>
        /// Takes the text between the first and second '=', such as the id in the userID query that
        /// CreateUserPmLink builds.
        /// </summary>
        private static int ExtractRttfUserId(Uri uri)
        {
            return int.Parse(uri.AbsoluteUri.Split('=')[1]);
        }

        /// <summary>
        /// Expects onclick text like location='/path'; and resolves the quoted path against
        /// BaseUri. Returns null when the attribute is blank or the pattern is absent.
        /// </summary>
        private Uri? ExtractUri(IElement node)
        {
            var location = node.GetAttribute("onclick");
            if (string.IsNullOrWhiteSpace(location))
            {
                return null;
            }

            var regex = new Regex(@"location='([^']*)';");
            var match = regex.Match(location);

            if (match.Success)
            {
                var path = match.Groups[1].Value;
                return new Uri(AbstractRttfProvider.BaseUri, path);
            }

            return null;
        }

        /// <summary>
        /// Tries a plain integer first. Next it tries the ProfilesUri text followed by digits,
        /// which is not anchored, so trailing text is allowed. Last it tries the mobile pattern,
        /// which must end at the id.
        /// </summary>
        private static bool TryParseProfileId(string link, out int profileId)
        {
            if (!int.TryParse(link, out profileId))
            {
                var match = Regex.Match(link, $@"{AbstractRttfProvider.ProfilesUri}(\d+)");
                if (match.Success)
                {
                    // full link
                    profileId = int.Parse(match.Groups[1].Value);
                    return true;
                }
                match = MobileVersionRegex().Match(link);
                if (match.Success)
                {
                    // mobile version link
                    profileId = int.Parse(match.Groups[2].Value);
                    return true;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// The h3 heading is used when the h1 heading is missing or blank. The text is returned
        /// untrimmed.
        /// </summary>
        private static string ParseProfileName(IHtmlDocument document)
        {
            var nameElement = document.QuerySelector(@"body > div.wrapper > main > section.player-info > h1");
            if (string.IsNullOrWhiteSpace(nameElement?.TextContent))
            {
                nameElement = document.QuerySelector(@"body > div.wrapper > main > section.player-info > h3");
            }

            return nameElement is null ? throw new InvalidOperationException("Unable to parse player name.") : nameElement.TextContent;
        }

        /// <summary>
        /// The decimal id is resolved as a relative reference against ProfilesUri.
        /// </summary>
        private static Uri CreateProfileUri(int profileId)
        {
            return new Uri(AbstractRttfProvider.ProfilesUri, $"{profileId}");
        }

        /// <summary>
        /// The userID query added here is the one that ExtractRttfUserId reads back by splitting at
        /// '='.
        /// </summary>
        private static Uri CreateUserPmLink(int profileId)
        {
            return new Uri(AbstractRttfProvider.MessagesUri, $"?userID={profileId}");
        }

        /// <summary>
        /// Group 1 is the optional "m." prefix and group 2 is the numeric id, and the link must end
        /// right after the id.
        /// </summary>
        [GeneratedRegex("https://(m.)*rttf.ru/players/(\\d+)$")]
        private static partial Regex MobileVersionRegex();

        /// <summary>
        /// Matches each character that is neither a word character nor a space.
        /// </summary>
        [GeneratedRegex("[^\\w ]")]
        private static partial Regex ExceptCharactersRegex();
    }
}
