using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Html.Dom;

namespace ALDENO.ExternalRatings.Abstractions;

public abstract class AbstractRttfProvider
{
    /// <summary>
    /// The public site. Links that users paste in this form (or the m.rttf.ru one) are always
    /// recognised, whatever BaseUri is.
    /// </summary>
    public const string DefaultBaseUrl = "https://rttf.ru";

    /// <summary>
    /// The site the pages are fetched from, setting "RTTF:BaseUrl" (default https://rttf.ru), set
    /// once at start-up; the paths below resolve against its root.
    /// </summary>
    public static Uri BaseUri { get; set; } = new(DefaultBaseUrl);
    public static Uri ProfilesUri => new(BaseUri, "/players/");
    public static Uri MessagesUri => new(BaseUri, "/messages/");
    public static Uri TournamentsUri => new(BaseUri, "/tournaments/");
    public static Uri GamesUri => new(BaseUri, "/games/");
    protected static Uri AuthUri => new(BaseUri, "/?ajax");

    /// <summary>
    /// A pattern for the start of a site link: the configured site or rttf.ru / m.rttf.ru, so a
    /// pasted https://rttf.ru/... link maps to the configured site by its path.
    /// </summary>
    internal static string SiteRootPattern =>
        $@"^(?:{Regex.Escape(BaseUri.GetLeftPart(UriPartial.Authority))}|https?://(?:m\.)?rttf\.ru)";

    /// <summary>
    /// Returns the page already parsed by AngleSharp.
    /// </summary>
    public abstract Task<IHtmlDocument> GetAuthenticatedPageAsync(Uri uri, CancellationToken cancellationToken = default);
}
