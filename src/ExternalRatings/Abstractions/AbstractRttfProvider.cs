using System;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Html.Dom;

namespace ALDENO.ExternalRatings.Abstractions;

public abstract class AbstractRttfProvider
{
    /// <summary>
    /// A new Uri is built on every access; the paths below resolve against this root.
    /// </summary>
    public static Uri BaseUri => new("https://rttf.ru");
    public static Uri ProfilesUri => new(BaseUri, "/players/");
    public static Uri MessagesUri => new(BaseUri, "/messages/");
    public static Uri TournamentsUri => new(BaseUri, "/tournaments/");
    public static Uri GamesUri => new(BaseUri, "/games/");
    protected static Uri AuthUri => new(BaseUri, "/?ajax");

    /// <summary>
    /// Returns the page already parsed by AngleSharp.
    /// </summary>
    public abstract Task<IHtmlDocument> GetAuthenticatedPageAsync(Uri uri, CancellationToken cancellationToken = default);
}
