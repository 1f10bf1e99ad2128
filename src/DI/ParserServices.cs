/*
 * Registers the RTTF rating providers, HTML parser and rating converter, then binds the "RTTF"
 * configuration section and sets up two named HTTP clients, one of them routed through a
 * configured proxy. Startup fails if the section or its Proxy entry is missing.
 */
using AngleSharp.Html.Parser;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net;
using System.Net.Http;
using ALDENO.Configuration;
using ALDENO.ExternalRatings;
using ALDENO.ExternalRatings.Abstractions;

namespace ALDENO.DI
{
    public static class ParserServices
    {
        public static IServiceCollection AddParsers(
            this IServiceCollection services,
            IConfiguration configuration)
        {
            // External rating providers
            services.AddScoped<IExternalProfileProvider, RttfProfiles>();
            services.AddScoped<IExternalTournamentProvider, RttfTournaments>();
            services.AddSingleton<IHtmlParser, HtmlParser>();
            services.AddSingleton<IRatingConverter, RttfRatingConverter>();
            services.AddSingleton<AbstractRttfProvider, RttfProvider>();

            // Bind RTTF configuration
            var rttfSection = configuration.GetSection("RTTF");
            services.Configure<RttfConfiguration>(rttfSection);
            var rttfConfiguration = rttfSection.Get<RttfConfiguration>()
                ?? throw new InvalidOperationException("Configuration section 'RTTF' is missing or invalid.");
            // BaseUri is static, so this single assignment applies process-wide; it reads
            // RTTF:BaseUrl straight from configuration and falls back to DefaultBaseUrl when that
            // key is absent.
            AbstractRttfProvider.BaseUri = new Uri(configuration["RTTF:BaseUrl"] ?? AbstractRttfProvider.DefaultBaseUrl);
            services.AddSingleton(rttfConfiguration);
            // Checked here so a missing Proxy fails at startup rather than when the proxied
            // handler is first built.
            ArgumentNullException.ThrowIfNull(rttfConfiguration.Proxy);


            services.AddHttpClient("RTTF_Proxy")
                    .ConfigurePrimaryHttpMessageHandler(() =>
                    {
                        // Runs whenever a handler is created and uses the configuration captured
                        // at startup; the Uri constructor throws if Address is not a valid
                        // absolute URI.
                        var webProxy = new WebProxy
                        {
                            Address = new Uri(rttfConfiguration.Proxy.Address),
                            BypassProxyOnLocal = false,
                            Credentials = new NetworkCredential(rttfConfiguration.Proxy.Username, rttfConfiguration.Proxy.Password)
                        };
                        return new HttpClientHandler
                        {
                            Proxy = webProxy,
                            UseProxy = true
                        };
                    });

            // Same RTTF name without the proxy handler, so direct requests use default settings.
            services.AddHttpClient("RTTF");

            return services;
        }
    }
}
