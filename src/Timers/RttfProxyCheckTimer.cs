/*
 * At start-up and then every 10 hours, checks whether the RTTF site answers a GET on the "RTTF"
 * named client. On a timeout or socket failure, it sets the static RttfConfiguration.UseProxy flag
 * and retries through the "RTTF_Proxy" client, throwing if that also fails. On a direct success it
 * clears a previously set flag. The flag is static, so its value is shared by every reader of
 * RttfConfiguration.UseProxy in the process.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ALDENO.Configuration;
using ALDENO.ExternalRatings.Abstractions;
using ALDENO.Timers.Core;

namespace ALDENO.Timers;

public class RttfProxyCheckTimer(IServiceScopeFactory serviceScopeFactory) : TimersBase(serviceScopeFactory)
{
    public override int Interval => 60 * 10; // [min] Every 10 hours.
    public override bool RunOnStart => true;

    internal override async Task InvokeInternalAsync(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        var logger = serviceProvider.GetRequiredService<ILogger<RttfProxyCheckTimer>>();
        var configuration = serviceProvider.GetRequiredService<RttfConfiguration>();
        var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();

        var httpClient = GetHttpClient(httpClientFactory, configuration, "RTTF");

        try
        {
            // An HttpClient timeout surfaces with an inner TimeoutException, which the filter
            // checks. Other errors propagate to TimersBase without touching the flag. A
            // non-success status code does not throw from GetAsync, so it counts as reachable.
            await httpClient.GetAsync(AbstractRttfProvider.BaseUri, cancellationToken);
        }
        catch (Exception ex) when (ex.InnerException is TimeoutException or System.Net.Sockets.SocketException)
        {
            // RTTF service is inaccessible - try RU proxy. 
            logger.LogWarning("RTTF site is not accessible, enabling RU proxy.");
            // Set before the proxy is tried, so it stays set even when the proxy check fails too.
            RttfConfiguration.UseProxy = true;
            httpClient = GetHttpClient(httpClientFactory, configuration, "RTTF_Proxy");

            try
            {
                await httpClient.GetAsync(AbstractRttfProvider.BaseUri, cancellationToken);
            }
            catch (Exception exc)
            {
                logger.LogCritical("Neither RTTF nor RTTF_Proxy is available! Error: {error}", exc.Message);
                throw new TimeoutException("Neither RTTF nor RTTF_Proxy is available! \nError: " + exc.Message);
            }

            return;
        }

        if (RttfConfiguration.UseProxy)
        {
            logger.LogInformation("RTTF site is now accessible, disabling the proxy.");
            RttfConfiguration.UseProxy = false;
        }
    }

    private static HttpClient GetHttpClient(IHttpClientFactory httpClientFactory, RttfConfiguration configuration, string name)
    {
        var httpClient = httpClientFactory.CreateClient(name);
        httpClient.Timeout = configuration.Timeout;
        return httpClient;
    }
}
