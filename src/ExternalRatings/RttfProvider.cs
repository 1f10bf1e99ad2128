/*
 * Fetches RTTF pages as a logged-in user and parses them into HTML documents. The public method
 * picks a direct or proxy client from the static RttfConfiguration.UseProxy flag. After a timeout
 * on the direct client it retries once through the proxy and switches the flag on for later calls.
 * The private overload reuses login cookies held in a static field shared by all instances and
 * checks the parsed page for the logged-in user block. Only when that block is missing does it
 * post the configured credentials to AuthUri and fetch the page again.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Exceptions;

namespace ALDENO.ExternalRatings
{
    public class RttfProvider : AbstractRttfProvider
    {
        /// <summary>
        /// Cookies from the last login that returned Set-Cookie. The field is static, so every
        /// instance and client reuses them; while it is empty, the first request goes straight to
        /// login.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> _cookies = [];
        private readonly ILogger<RttfProvider> _logger;
        private readonly RttfConfiguration     _configuration;
        private readonly IHttpClientFactory    _httpClientFactory;
        private readonly IHtmlParser           _htmlParser;

        public RttfProvider(ILogger<RttfProvider> _logger, RttfConfiguration _configuration, IHttpClientFactory _httpClientFactory, IHtmlParser _htmlParser)
        {
            this._logger = _logger;
            this._configuration = _configuration;
            this._httpClientFactory = _httpClientFactory;
            this._htmlParser = _htmlParser;
        }

        public override async Task<IHtmlDocument> GetAuthenticatedPageAsync(Uri uri, CancellationToken cancellationToken = default)
        {
            HttpClient httpClient = RttfConfiguration.UseProxy
                ? _httpClientFactory.CreateClient("RTTF_Proxy")
                : _httpClientFactory.CreateClient("RTTF");

            // The configured timeout decides how long a request may hang before it becomes the
            // TournamentTimeoutException that drives the proxy fallback below.
            httpClient.Timeout = _configuration.Timeout;

            try
            {
                return await GetAuthenticatedPageAsync(httpClient, uri, cancellationToken);
            }
            catch (TournamentTimeoutException)
            {
                // Only a timeout on the direct client is retried, with a single attempt through
                // the proxy. The shared flag is set only after that attempt succeeds, so a failing
                // proxy attempt propagates its own exception and leaves later calls on the direct
                // client; a timeout while the proxy is already in use is rethrown.
                if (!RttfConfiguration.UseProxy)
                {
                    httpClient = _httpClientFactory.CreateClient("RTTF_Proxy");
                    httpClient.Timeout = _configuration.Timeout;
                    IHtmlDocument htmlDocument = await GetAuthenticatedPageAsync(httpClient, uri, cancellationToken);
                    RttfConfiguration.UseProxy = true;
                    return htmlDocument;
                }

                throw;
            }
        }

        private async Task<IHtmlDocument> GetAuthenticatedPageAsync(HttpClient httpClient, Uri uri, CancellationToken cancellationToken)
        {
            // With cookies cached, the page is tried once before any login and returned only if it
            // carries the logged-in marker; otherwise control falls through to a fresh login.
            if (_cookies.Any())
            {
                // Both headers go on the client's defaults, so they also apply to the login POST
                // and the second GET below.
                httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

                httpClient.DefaultRequestHeaders.Add("cookie", _cookies);

                string page;

                try
                {
                    page = await httpClient.GetStringAsync(uri, cancellationToken);
                }
                catch (Exception e) when (e.InnerException is TimeoutException or System.Net.Sockets.SocketException)
                {
                    throw new TournamentTimeoutException(uri);
                }

                IHtmlDocument document = _htmlParser.ParseDocument(page);

                if (IsAuthenticated(document))
                {
                    return document;
                }
            }

            _logger.LogWarning("RTTF user not logged. Trying to login.");

            var formContent = new FormUrlEncodedContent([
                new System.Collections.Generic.KeyValuePair<string, string>("login", _configuration.Login),
                new System.Collections.Generic.KeyValuePair<string, string>("pass", _configuration.Password),
            ]);

            HttpResponseMessage response;

            try
            {
                response = await httpClient.PostAsync(AuthUri, formContent, cancellationToken);
            }
            catch (Exception e) when (e.InnerException is TimeoutException or System.Net.Sockets.SocketException)
            {
                throw new TournamentTimeoutException(AuthUri);
            }

            // A non-success status ends the call with AuthenticationException; there is no second
            // login attempt.
            if (response.IsSuccessStatusCode)
            {
                // A successful login without Set-Cookie keeps the previous cookies. New cookies
                // replace the ones the site no longer accepts, on the client too.
                if (response.Headers.TryGetValues("Set-Cookie", out System.Collections.Generic.IEnumerable<string>? cookies))
                {
                    _cookies = cookies;
                    httpClient.DefaultRequestHeaders.Remove("cookie");
                    httpClient.DefaultRequestHeaders.Add("cookie", _cookies);
                }
            }
            else
            {
                _logger.LogError("Unable to login to RTTF site.");
                throw new AuthenticationException("Unable to login to RTTF site.");
            }

            string pageAfterLogin;

            try
            {
                pageAfterLogin = await httpClient.GetStringAsync(uri, cancellationToken);
            }
            catch (Exception e) when (e.InnerException is TimeoutException or System.Net.Sockets.SocketException)
            {
                throw new TournamentTimeoutException(uri);
            }

            IHtmlDocument documentAfterLogin = _htmlParser.ParseDocument(pageAfterLogin);

            // If the page still lacks the marker after login, the error is only logged and the
            // page is returned anyway.
            if (!IsAuthenticated(documentAfterLogin))
            {
                _logger.LogError("Not authorized!");
            }

            return documentAfterLogin;
        }

        /// <summary>
        /// A page counts as logged-in only if it has a user block inside the header's top line.
        /// </summary>
        private static bool IsAuthenticated(IHtmlDocument document)
        {
            return document.QuerySelector("body > header > div.top-line > div.user") != null;
        }
    }
}
